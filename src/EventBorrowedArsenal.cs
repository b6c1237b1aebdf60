/*
 * Replaces projectiles fired by monsters on the server with projectiles from another monster
 * kind's arsenal. Start shuffles all known kinds into a random cycle, so each kind borrows the
 * arsenal of the next one. The projectile hook then asks GetSwap for a replacement, which prefers
 * a projectile with the same motion and caches the choice per kind and projectile. Each
 * replacement prefab may spawn at most twice per second; extra shots are dropped entirely. Prepare
 * must start loading the arsenals before Start reads them.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventBorrowedArsenal : AbstractEvent
    {
        /// <summary>
        /// Passed to the rate limiter per replacement prefab, not per monster or per original
        /// projectile.
        /// </summary>
        private const float MaxPerSecond = 2;

        /// <summary>
        /// Reassigned in Start from the loaded arsenals, so it is not readonly.
        /// </summary>
        private Dictionary<BodyIndex, List<GameObject>> arsenals = new Dictionary<BodyIndex, List<GameObject>>();

        /// <summary>
        /// Maps a monster kind to the arsenal it borrows. A null value is cached when no other kind
        /// exists to borrow from.
        /// </summary>
        private readonly Dictionary<BodyIndex, List<GameObject>> borrowed = new Dictionary<BodyIndex, List<GameObject>>();
        /// <summary>
        /// Caches every result per kind and original projectile, including null, so each pairing
        /// stays fixed for the rest of the run.
        /// </summary>
        private readonly Dictionary<(BodyIndex, GameObject), GameObject> swaps = new Dictionary<(BodyIndex, GameObject), GameObject>();
        private readonly ProjectileRateLimit rateLimit = new ProjectileRateLimit();

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.SwapsMonsterProjectiles;

        public override EventTags ExcludedTags => EventTags.SwapsMonsterProjectiles;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return true;
        }

        public override string GetEventConfigName()
        {
            return "BorrowedArsenal";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_BORROWED_ARSENAL");
        }

        public override string GetDescription()
        {
            return "Each kind of monster fires the projectiles of another kind, picked from all monsters of the enabled expansions. "
                + "A flying projectile turns into one of theirs that flies the same way if they have one, at the same speed. The damage stays that of the attack, "
                + "and each kind of projectile spawns at most twice per second. The shots beyond that spawn nothing.";
        }

        public override string GetPopupDescription()
        {
            return "Every monster fights with another monster's projectiles!";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            On.RoR2.Projectile.ProjectileManager.FireProjectileServer += ProjectileManager_FireProjectileServer;
        }

        private void ProjectileManager_FireProjectileServer(On.RoR2.Projectile.ProjectileManager.orig_FireProjectileServer orig, ProjectileManager self, FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime)
        {
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && fireProjectileInfo.projectilePrefab != null
                && MonsterProjectiles.IsMonster(fireProjectileInfo.owner) && fireProjectileInfo.owner.TryGetComponent<CharacterBody>(out var owner)
                && MonsterProjectiles.IsSuitable(fireProjectileInfo.projectilePrefab))
            {
                MonsterProjectiles.ReportIfUnknown(fireProjectileInfo.projectilePrefab, fireProjectileInfo.owner);

                var swap = GetSwap(owner.bodyIndex, fireProjectileInfo.projectilePrefab);

                // A null swap means no replacement exists, and the original projectile is fired
                // unchanged.
                if (swap != null)
                {
                    if (!rateLimit.CanSpawn(swap, MaxPerSecond))
                    {
                        // Returning without calling orig is what makes a rate-limited shot spawn
                        // nothing.
                        return;
                    }

                    MonsterProjectiles.Swap(ref fireProjectileInfo, swap, true);
                }
            }

            orig(self, fireProjectileInfo, clientAuthorityOwner, predictionId, fastForwardTime);
        }

        private GameObject GetSwap(BodyIndex bodyIndex, GameObject projectile)
        {
            if (swaps.TryGetValue((bodyIndex, projectile), out var found))
            {
                return found;
            }

            // Kinds missing from the shuffled cycle borrow from a random other kind on first use.
            if (!borrowed.TryGetValue(bodyIndex, out var arsenal))
            {
                var choices = arsenals.Where(pair => pair.Key != bodyIndex).Select(pair => pair.Value).ToList();
                arsenal = choices.Count > 0 ? choices[RoR2Application.rng.RangeInt(0, choices.Count)] : null;
                borrowed[bodyIndex] = arsenal;
            }

            GameObject swap = null;

            if (arsenal != null && arsenal.Count > 0)
            {
                // Prefers projectiles from the arsenal with the same motion as the original, and
                // falls back to the whole arsenal if none match.
                var motion = MonsterProjectiles.GetMotion(projectile);
                var matching = arsenal.Where(other => MonsterProjectiles.GetMotion(other) == motion).ToList();
                var pool = matching.Count > 0 ? matching : arsenal;

                swap = pool[RoR2Application.rng.RangeInt(0, pool.Count)];
            }

            swaps[(bodyIndex, projectile)] = swap;

            return swap;
        }

        public override void Prepare()
        {
            MonsterProjectiles.StartLoading();
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            borrowed.Clear();
            swaps.Clear();
            rateLimit.Clear();

            arsenals = MonsterProjectiles.GetArsenals();

            // Shuffles by sorting on random keys. For the order [A, B, C], A borrows B, B borrows
            // C and C borrows A, so no kind uses its own arsenal and each arsenal is lent once.
            // With a single kind the loop is skipped.
            var order = arsenals.Keys.OrderBy(_ => RoR2Application.rng.nextNormalizedFloat).ToList();

            for (var i = 0; i < order.Count && order.Count > 1; i++)
            {
                borrowed[order[i]] = arsenals[order[(i + 1) % order.Count]];
            }
        }

        public override void Stop()
        {
            // Only per-run state is cleared; arsenals is kept until the next Start replaces it.
            borrowed.Clear();
            swaps.Clear();
            rateLimit.Clear();
        }
    }
}
