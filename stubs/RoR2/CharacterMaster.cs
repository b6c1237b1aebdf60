// Stand-in for the game's masters: a CharacterMaster owns a team, an inventory and the body it
// spawns from its body prefab; a player's master also has a PlayerCharacterMasterController with
// its client's connection. A monster's master goes when its body dies; a player's stays, and may
// be revived. TeamManager keeps each team's level, TeamFilter the team of an object that is not a
// character, and an inventory's items may be transformed (a Delicate Watch breaks).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = { new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>() };
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();

        // Set alone, it changes the team without moving the component between the member lists.
        public TeamIndex _teamIndex = TeamIndex.None;

        public CharacterBody body => GetComponent<CharacterBody>();

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                Leave();
                _teamIndex = value;
                if (isActiveAndEnabled)
                {
                    Join();
                }
            }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? members[(int)teamIndex].AsReadOnly() : noMembers;

        private void OnEnable() => Join();

        private void OnDisable() => Leave();

        private void Join()
        {
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count && !members[(int)_teamIndex].Contains(this))
            {
                members[(int)_teamIndex].Add(this);
            }
        }

        private void Leave()
        {
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count)
            {
                members[(int)_teamIndex].Remove(this);
            }
        }
    }

    // Every team starts at level 1; a team's bodies take its level.
    public class TeamManager : MonoBehaviour
    {
        private readonly uint[] levels = { 1, 1, 1, 1, 1 };

        public static TeamManager instance { get; private set; }

        private void Awake() => instance = this;

        public uint GetTeamLevel(TeamIndex teamIndex) => levels[(int)teamIndex];

        // A body that goes up a level is told so.
        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            levels[(int)teamIndex] = newLevel;
            foreach (CharacterBody body in TeamComponent.GetTeamMembers(teamIndex).Select(member => member.body).Where(body => body).ToList())
            {
                bool levelUp = newLevel > body.level;
                body.level = newLevel;
                body.MarkAllStatsDirty();
                if (levelUp)
                {
                    Items.WardOnLevelManager.OnCharacterLevelUp(body);
                }
            }
        }
    }

    public static class MasterCatalog
    {
        public enum MasterIndex
        {
            none = -1
        }

        internal static readonly List<GameObject> masterPrefabs = new List<GameObject>();

        public static GameObject GetMasterPrefab(MasterIndex index) => index >= 0 && (int)index < masterPrefabs.Count ? masterPrefabs[(int)index] : null;
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instances = new List<CharacterMaster>();

        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList { get; } = instances.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        // Set for the bosses of a boss fight.
        public bool isBoss;

        private CharacterBody body;
        private Vector3 deathPosition;

        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }
        public CharacterAI.BaseAI[] AiComponents => GetComponents<CharacterAI.BaseAI>();

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            minionOwnership = GetComponent<MinionOwnership>();
            inventory.onInventoryChanged += () =>
            {
                if (body)
                {
                    body.MarkAllStatsDirty();
                }
            };
        }

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            if (TeamManager.instance)
            {
                body.level = TeamManager.instance.GetTeamLevel(teamIndex);
            }
            return body;
        }

        // A revive leaves the master; otherwise a monster's goes.
        internal void OnBodyDeath(CharacterBody deadBody)
        {
            deathPosition = deadBody.footPosition;
            if (!TryReviveOnBodyDeath(deadBody) && !playerCharacterMasterController)
            {
                Destroy(gameObject);
            }
        }

        // The game's own ways back (extra lives and the like) are not rebuilt, so only a hook revives.
        public bool TryReviveOnBodyDeath(CharacterBody deadBody) => On.RoR2.CharacterMaster.tryReviveOnBodyDeath.Chain<On.RoR2.CharacterMaster.orig_TryReviveOnBodyDeath>((self, b) => false, (hook, next) => (self, b) => hook(next, self, b))(this, deadBody);

        public bool IsDeadAndOutOfLivesServer() => !(body && body.healthComponent.alive);

        // Brings the body back where it died.
        public void RespawnExtraLifeShrine() => SpawnBody(deathPosition, Quaternion.identity);
    }

    // The master that owns a minion (a drone, a turret), or null for a master of its own.
    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;

        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }

    // Marks a master that an item or skill placed (a turret, a ward).
    public class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        public string userName;

        public bool isConnected => connectionToClient != null;

        public string GetDisplayName() => userName;

        private static readonly List<PlayerCharacterMasterController> all = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = all.AsReadOnly();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void OnEnable() => all.Add(this);

        private void OnDisable() => all.Remove(this);
    }

    // The host's own player, the one whose connection is local.
    public static class LocalUserManager
    {
        public static LocalUser GetFirstLocalUser()
        {
            PlayerCharacterMasterController player = PlayerCharacterMasterController.instances.FirstOrDefault(p => p.connectionToClient != null && p.connectionToClient.isLocal);
            return player ? new LocalUser { cachedMasterController = player } : null;
        }
    }

    public class LocalUser
    {
        public PlayerCharacterMasterController cachedMasterController;
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        public int GetItemCountEffective(ItemIndex itemIndex) => permanentStacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public int GetItemCountPermanent(ItemIndex itemIndex) => GetItemCountEffective(itemIndex);

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex)
        {
            currentEquipmentIndex = newEquipmentIndex;
            onInventoryChanged?.Invoke();
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            permanentStacks[itemIndex] = Math.Max(0, GetItemCountEffective(itemIndex) - count);
            if (permanentStacks[itemIndex] == 0)
            {
                permanentStacks.Remove(itemIndex);
                itemAcquisitionOrder.Remove(itemIndex);
            }
            onInventoryChanged?.Invoke();
        }

        // Turns every stack of one item into the other.
        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex;
            public ItemIndex newItemIndex;

            public struct ItemStackValues
            {
                public int permanentStacks;
            }

            public struct ItemAndStackValues
            {
                public ItemIndex itemIndex;
                public ItemStackValues stackValues;
            }

            public struct TryTransformResult
            {
                public ItemAndStackValues takenItem;
                public ItemAndStackValues givenItem;
            }

            public bool TryTransform(Inventory inventory, out TryTransformResult result) => On.RoR2.Inventory.ItemTransformation.tryTransform.Chain<On.RoR2.Inventory.ItemTransformation.orig_TryTransform>(Transform, (hook, next) => (ref ItemTransformation self, Inventory inv, out TryTransformResult r) => hook(next, ref self, inv, out r))(ref this, inventory, out result);

            private static bool Transform(ref ItemTransformation self, Inventory inventory, out TryTransformResult result)
            {
                int count = inventory.GetItemCountPermanent(self.originalItemIndex);
                result = new TryTransformResult
                {
                    takenItem = new ItemAndStackValues { itemIndex = self.originalItemIndex, stackValues = new ItemStackValues { permanentStacks = count } },
                    givenItem = new ItemAndStackValues { itemIndex = self.newItemIndex, stackValues = new ItemStackValues { permanentStacks = count } }
                };
                if (count == 0)
                {
                    return false;
                }
                inventory.RemoveItemPermanent(self.originalItemIndex, count);
                inventory.GiveItemPermanent(self.newItemIndex, count);
                return true;
            }
        }

        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            permanentStacks[itemIndex] = GetItemCountEffective(itemIndex) + count;
            // An item whose count falls to nothing leaves the inventory.
            if (permanentStacks[itemIndex] <= 0)
            {
                permanentStacks.Remove(itemIndex);
                itemAcquisitionOrder.Remove(itemIndex);
            }
            onInventoryChanged?.Invoke();
        }

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, -Math.Min(count, GetItemCountEffective(itemDef)));
    }
}
