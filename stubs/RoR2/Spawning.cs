// Stand-in for the game's spawning: character spawn cards, MasterSummon that makes
// a master and its body at a spot, a summoner's spawn slots, and the rewards a body gives its
// killer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class CharacterSpawnCard : SpawnCard
    {
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;
        public Action<CharacterMaster> preSpawnSetupCallback;

        // The master, with its body at the position, or null when the prefab is no master or has no body.
        public CharacterMaster Perform()
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>())
            {
                return null;
            }
            CharacterMaster master = UnityEngine.Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? master.teamIndex;
            preSpawnSetupCallback?.Invoke(master);
            if (!master.bodyPrefab)
            {
                UnityEngine.Object.Destroy(master.gameObject);
                return null;
            }
            CharacterBody body = master.SpawnBody(position, rotation);
            if (useAmbientLevel && Run.instance)
            {
                body.level = Run.instance.ambientLevel;
            }
            return master;
        }
    }

    // The spawn slots of a summoner; each open slot spawns one of its summons.
    public class MasterSpawnSlotController : MonoBehaviour
    {
        public interface ISlot
        {
            bool IsOpen();

            void Spawn(GameObject summonerBodyObject, Xoroshiro128Plus rng, Action<ISlot, SpawnCard.SpawnResult> callback);
        }

        public List<ISlot> slots = new List<ISlot>();

        public void SpawnRandomOpen(int spawnCount, Xoroshiro128Plus rng, GameObject summonerBodyObject, Action<ISlot, SpawnCard.SpawnResult> callback) => On.RoR2.MasterSpawnSlotController.spawnRandomOpen.Chain<On.RoR2.MasterSpawnSlotController.orig_SpawnRandomOpen>(SpawnSomeOpen, (hook, next) => (self, c, r, s, cb) => hook(next, self, c, r, s, cb))(this, spawnCount, rng, summonerBodyObject, callback);

        public void SpawnAllOpen(GameObject summonerBodyObject, Xoroshiro128Plus rng, Action<ISlot, SpawnCard.SpawnResult> callback) => On.RoR2.MasterSpawnSlotController.spawnAllOpen.Chain<On.RoR2.MasterSpawnSlotController.orig_SpawnAllOpen>((self, s, r, cb) => SpawnSomeOpen(self, self.slots.Count, r, s, cb), (hook, next) => (self, s, r, cb) => hook(next, self, s, r, cb))(this, summonerBodyObject, rng, callback);

        private static void SpawnSomeOpen(MasterSpawnSlotController self, int spawnCount, Xoroshiro128Plus rng, GameObject summonerBodyObject, Action<ISlot, SpawnCard.SpawnResult> callback)
        {
            foreach (ISlot slot in self.slots.Where(slot => slot.IsOpen()).OrderBy(slot => rng.nextNormalizedFloat).Take(spawnCount).ToList())
            {
                slot.Spawn(summonerBodyObject, rng, callback);
            }
        }
    }

    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;
    }
}
