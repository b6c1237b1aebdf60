// Stand-in for the game's spawning: spawn cards name the master they make (a character's card may
// give a setup callback for the master, through its hook), the director core
// spawns a card's master and body at a spot its placement rule picks on the floor, and MasterSummon
// makes a minion with a copy of its summoner's items, or a master of a given team. RoR2.Navigation
// holds the node flags (the node graphs are in Navigation.cs).
using System;
using UnityEngine;

namespace RoR2
{
    public enum HullMask
    {
        None = 0,
        Human = 1,
        Golem = 2,
        BeetleQueen = 4
    }

    // A card for a character; the setup callback (none here) prepares its master before the body
    // spawns.
    public class CharacterSpawnCard : SpawnCard
    {
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public Navigation.NodeFlags forbiddenFlags;

        public Action<CharacterMaster> GetPreSpawnSetupCallback() => On.RoR2.CharacterSpawnCard.getPreSpawnSetupCallback.Chain<On.RoR2.CharacterSpawnCard.orig_GetPreSpawnSetupCallback>(self => null, (hook, next) => self => hook(next, self))(this);
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode
        {
            Direct,
            Approximate
        }

        public PlacementMode placementMode;
        public float minDistance;
        public float maxDistance;
        public Vector3 position;

        // A spot on the floor between the least and the most distance from the position.
        internal Vector3 PickSpot()
        {
            if (placementMode == PlacementMode.Direct)
            {
                return position;
            }
            Vector3 offset = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), Vector3.up) * Vector3.forward * UnityEngine.Random.Range(minDistance, maxDistance);
            return new Vector3(position.x + offset.x, 0f, position.z + offset.z);
        }
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public bool ignoreTeamMemberLimit;
        public TeamIndex? teamIndexOverride;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public enum MonsterSpawnDistance
        {
            Standard
        }

        public static DirectorCore instance { get; private set; }

        private void Awake() => instance = this;

        // Makes the card's master and its body, and tells the request how it went.
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            GameObject prefab = request.spawnCard ? request.spawnCard.prefab : null;
            var master = prefab ? Instantiate(prefab).GetComponent<CharacterMaster>() : null;
            if (master)
            {
                master.teamIndex = request.teamIndexOverride ?? master.teamIndex;
                master.SpawnBody(request.placementRule.PickSpot(), Quaternion.identity);
            }
            request.onSpawnedServer?.Invoke(new SpawnCard.SpawnResult { success = master, spawnedInstance = master ? master.gameObject : null });
            return master ? master.gameObject : null;
        }
    }

    // A minion of the summoner's team, owned by its master, with a copy of the items given; or,
    // with a team given instead, a master of that team on its own. The setup callback sees the
    // master before its body comes.
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public Inventory inventoryToCopy;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public bool enablePrintController;
        public TeamIndex? teamIndexOverride;
        public Action<CharacterMaster> preSpawnSetupCallback;

        public CharacterMaster Perform()
        {
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (!masterPrefab || (!summoner && teamIndexOverride == null))
            {
                return null;
            }
            var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? summoner.teamComponent.teamIndex;
            if (summoner)
            {
                master.minionOwnership.ownerMaster = summoner.master;
            }
            if (inventoryToCopy)
            {
                master.inventory.AddItemsFrom(inventoryToCopy);
            }
            preSpawnSetupCallback?.Invoke(master);
            CharacterBody body = master.SpawnBody(position, rotation);
            if (useAmbientLevel && Run.instance)
            {
                body.level = Run.instance.ambientLevel;
            }
            return master;
        }
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags
    {
        None = 0,
        NoCharacterSpawn = 1
    }
}
