// Stand-in for the game's spawning beside the director: a summoner's spawn slots, and the rewards
// a body gives its killer (its gold goes to the killer's master when it dies).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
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
        // A placeholder bounty, the stand-in's own.
        public uint goldReward = 10;
        public uint expReward;

        public void OnKilledServer(DamageReport damageReport) => On.RoR2.DeathRewards.onKilledServer.Chain<On.RoR2.DeathRewards.orig_OnKilledServer>((self, report) =>
        {
            if (report.attackerMaster)
            {
                report.attackerMaster.money += self.goldReward;
            }
        }, (hook, next) => (self, report) => hook(next, self, report))(this, damageReport);
    }
}
