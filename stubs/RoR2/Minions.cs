// Stand-in for the game's minions and owned objects: MasterSummon makes a master with its body
// for a summoner, the drone catalogue lists the drone bodies, and the parts that say who owns an
// object that is not a character (a deployable, an attachment, a generic owner, a buff ward), and
// the banner a body with Warbanners plants as it levels up.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum DroneIndex
    {
        None = -1
    }

    public class DroneDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject masterPrefab;
    }

    public static class DroneCatalog
    {
        public static readonly List<DroneDef> allDroneDefs = new List<DroneDef>();

        public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex) => (DroneIndex)allDroneDefs.FindIndex(drone => drone.bodyPrefab.GetComponent<CharacterBody>().bodyIndex == bodyIndex);
    }

    // A broken drone that can be bought back.
    public class DroneRepairMaster : MonoBehaviour
    {
    }

    // Makes a master and its body; the summoner's master owns it, and it joins the summoner's team
    // unless another is given.
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;

        public CharacterMaster Perform()
        {
            CharacterBody summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? (summoner ? summoner.teamComponent.teamIndex : TeamIndex.Neutral);
            if (summoner && summoner.master)
            {
                master.minionOwnership.SetOwner(summoner.master);
            }
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    // A ward that gives its buff to its team around it; the giving is not rebuilt.
    public class BuffWard : MonoBehaviour
    {
        public BuffDef buffDef;
    }
}

namespace RoR2.Items
{
    // A body with Warbanners plants one where it levels up.
    public static class WardOnLevelManager
    {
        public static void OnCharacterLevelUp(CharacterBody characterBody) => On.RoR2.Items.WardOnLevelManager.onCharacterLevelUp.Chain<On.RoR2.Items.WardOnLevelManager.orig_OnCharacterLevelUp>(body =>
        {
            if (body.inventory && body.inventory.GetItemCountEffective(RoR2Content.Items.WardOnLevel) > 0)
            {
                var banner = new GameObject("WarbannerWard");
                banner.transform.position = body.transform.position;
                banner.AddComponent<BuffWard>().buffDef = RoR2Content.Buffs.Warbanner;
                banner.AddComponent<TeamFilter>().teamIndex = body.teamComponent.teamIndex;
            }
        }, (hook, next) => body => hook(next, body))(characterBody);
    }
}
