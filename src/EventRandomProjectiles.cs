/*
 * Swaps monster projectiles and monster bullet attacks for other projectiles on the server while
 * the event is active. Start builds a pool of known monster projectiles and groups it by motion,
 * splitting stationary ones further by lifetime. It then links each group into a random cycle, so
 * every prefab maps to another of its kind, and the projectile hook reads that map. Monster bullet
 * attacks instead fire one straight-moving projectile, picked once per body kind. Both paths share
 * one rate limiter, and the firingBullet flag stops the projectile hook from swapping the
 * projectile that replaces a bullet.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents {
    public class EventRandomProjectiles : AbstractEvent {
        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.SwapsMonsterProjectiles;
        public override EventTags ExcludedTags => EventTags.SwapsMonsterProjectiles;
        public override bool LoadCondition() {
            return true;
        }
        public override bool Condition(List<AbstractEvent> activeOtherEvents) {
            return true;
        }
        public override string GetEventConfigName() => "RandomProjectiles";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_RANDOM_PROJECTILES");
        public override string GetDescription() => "Each kind of monster projectile is swapped for another one that some monster fires. One that flies is swapped for one that flies the same way, straight, homing or in an arc, at its own speed. One that stays where it lands is swapped for one that lasts about as long. Monsters' bullets turn into a projectile that flies straight, one for each shot, also of several pellets. The damage stays that of the attack, and each kind spawns at most twice per second. The shots beyond that spawn nothing.";
        public override string GetPopupDescription() => "Every monster projectile turns into a different one!";
        public override string GetConditionDescription() => "";

        protected override void AddConfig(ConfigFile config) { }
        public override void Preload() { }
        public override void Hook() {
            // Stop removes neither hook; each handler checks ModConfig, the server flag and
            // IsActive itself.
            On.RoR2.Projectile.ProjectileManager.FireProjectileServer += ProjectileManager_FireProjectileServer;
            On.RoR2.BulletAttack.Fire_FireArgs += BulletAttack_Fire;
        }
        private void BulletAttack_Fire(On.RoR2.BulletAttack.orig_Fire_FireArgs orig, BulletAttack self, BulletAttack.FireArgs args) {
            // Any bullet that is not a monster's on an active server event, or any bullet when no
            // straight-moving projectile exists, goes through the original attack unchanged.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || !MonsterProjectiles.IsMonster(self.owner) || !self.owner.TryGetComponent(out CharacterBody attacker) || bulletReplacements.Count == 0) {
                orig.Invoke(self, args);
                return;
            }
            // The replacement is chosen once per body kind and kept until Stop or the next Start
            // clears bulletSwaps, so every monster of one kind fires the same projectile.
            if (!bulletSwaps.TryGetValue(attacker.bodyIndex, out GameObject projectile)) {
                projectile = bulletReplacements[RoR2Application.rng.RangeInt(0, bulletReplacements.Count)];
                bulletSwaps[attacker.bodyIndex] = projectile;
            }
            // When the limiter refuses, the bullet is dropped entirely: neither the original
            // attack nor a projectile fires.
            if (!rateLimit.CanSpawn(projectile, MaxPerSecond)) {
                return;
            }
            // Precollected raycasts, when present, set the pellet count instead of bulletCount;
            // the ternary yields an unsigned value, which is then cast to int.
            int pellets = (int)(args.precollectedRaycasts != null ? (uint)args.precollectedRaycasts.Count : self.bulletCount);
            // The projectile hook skips swapping while this flag is set, so the replacement is not
            // swapped again; finally resets the flag even if firing throws.
            firingBullet = true;
            try {
                FireBulletProjectile(self, projectile, pellets);
            } finally {
                firingBullet = false;
            }
        }
        /// <summary>
        /// All pellets collapse into one projectile carrying their summed damage: 3 pellets of 10
        /// give 30, and a count of 0 is raised to 1, giving 10.
        /// </summary>
        private static void FireBulletProjectile(BulletAttack self, GameObject projectile, int pellets) {
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
                projectilePrefab = projectile,
                owner = self.owner,
                position = self.origin,
                rotation = Util.QuaternionSafeLookRotation(self.aimVector),
                damage = self.damage * Mathf.Max(1, pellets),
                force = self.force,
                crit = self.isCrit,
                damageColorIndex = self.damageColorIndex,
                damageTypeOverride = self.damageType
            });
        }
        /// <summary>
        /// Projectiles fired while the flag is set, without a prefab, or by non-monsters pass
        /// through untouched.
        /// </summary>
        private void ProjectileManager_FireProjectileServer(On.RoR2.Projectile.ProjectileManager.orig_FireProjectileServer orig, ProjectileManager self, FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime) {
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && !firingBullet && fireProjectileInfo.projectilePrefab != null && MonsterProjectiles.IsMonster(fireProjectileInfo.owner)) {
                MonsterProjectiles.ReportIfUnknown(fireProjectileInfo.projectilePrefab, fireProjectileInfo.owner);
                // A mapped prefab is replaced, or dropped without calling orig when its
                // replacement is over the rate limit.
                if (swaps.TryGetValue(fireProjectileInfo.projectilePrefab, out GameObject projectile)) {
                    if (!rateLimit.CanSpawn(projectile, MaxPerSecond)) {
                        return;
                    }
                    MonsterProjectiles.Swap(ref fireProjectileInfo, projectile, keepSpeed: false);
                } else if (MonsterProjectiles.IsSuitable(fireProjectileInfo.projectilePrefab)) {
                    seen.Add(fireProjectileInfo.projectilePrefab);
                }
            }
            orig.Invoke(self, fireProjectileInfo, clientAuthorityOwner, predictionId, fastForwardTime);
        }
        public override void Prepare() => MonsterProjectiles.StartLoading();
        public override void Start(List<AbstractEvent> activeOtherEvents) {
            swaps.Clear();
            rateLimit.Clear();
            //The arsenals of prefabs the game has already fired plus the ones seen during the round, instead
            //of all loaded projectile prefabs, so the swapped ones are more likely to look and behave sensibly.
            List<GameObject> pool = MonsterProjectiles.GetArsenals().Values.SelectMany(arsenal => arsenal).Concat(seen).Distinct().ToList();
            // bulletSwaps is cleared here as well as in Stop, so picks from an earlier round are
            // dropped when bulletReplacements is rebuilt.
            bulletSwaps.Clear();
            // Only straight-moving prefabs can stand in for bullets; if there are none, the bullet
            // hook leaves bullets alone.
            bulletReplacements = pool.Where(projectile => MonsterProjectiles.GetMotion(projectile) == ProjectileMotion.Straight).ToList();
            // Each motion kind forms its own cycle, so a prefab is only ever replaced by one that
            // moves the same way.
            foreach (var group in pool.GroupBy(MonsterProjectiles.GetMotion)) {
                if (group.Key == ProjectileMotion.Stationary) {
                    foreach (var lifetimeGroup in GroupByLifetime(group)) {
                        SwapInLoop(lifetimeGroup);
                    }
                } else {
                    SwapInLoop(group.ToList());
                }
            }
        }
        /// <summary>
        /// Shuffles by random sort keys and maps each prefab to the next one, wrapping around:
        /// shuffled A, B, C gives A to B, B to C, C to A, so each is replaced by a different prefab
        /// and each serves once as a replacement. A group of one gets no mapping and keeps its own
        /// projectile.
        /// </summary>
        private void SwapInLoop(List<GameObject> projectiles) {
            List<GameObject> group = projectiles.OrderBy(_ => RoR2Application.rng.nextNormalizedFloat).ToList();
            for (int i = 0; i < group.Count && group.Count > 1; i++) {
                swaps[group[i]] = group[(i + 1) % group.Count];
            }
        }
        /// <summary>
        /// Sorts by lifetime and starts a new group whenever a prefab lasts more than LifetimeRatio
        /// times the group's first, shortest member: lifetimes 2, 4, 5, 6 give [2, 4, 5] and [6],
        /// because 5 is within 2 × 2.5 and 6 is not. Prefabs with a lifetime of zero or below are
        /// left out and so never swapped.
        /// </summary>
        private static List<List<GameObject>> GroupByLifetime(IEnumerable<GameObject> projectiles) {
            List<List<GameObject>> groups = new List<List<GameObject>>();
            foreach (GameObject projectile in projectiles.Where(projectile => MonsterProjectiles.GetLifetime(projectile) > 0f).OrderBy(MonsterProjectiles.GetLifetime)) {
                List<GameObject> last = groups.LastOrDefault();
                if (last != null && MonsterProjectiles.GetLifetime(projectile) <= MonsterProjectiles.GetLifetime(last[0]) * LifetimeRatio) {
                    last.Add(projectile);
                } else {
                    groups.Add(new List<GameObject> { projectile });
                }
            }
            //A projectile that no other one is close enough to loops with the group before it or,
            //when there is none, with the group after it.
            List<List<GameObject>> merged = new List<List<GameObject>>();
            // Continuing the example, the lone [6] is appended to [2, 4, 5], giving one group of
            // four.
            foreach (List<GameObject> group in groups) {
                if (group.Count == 1 && merged.Count > 0) {
                    merged[merged.Count - 1].AddRange(group);
                } else {
                    merged.Add(group);
                }
            }
            // A lone first group can only remain when the group after it has two or more members,
            // because a lone second group would already have been appended to it.
            if (merged.Count > 1 && merged[0].Count == 1) {
                merged[1].InsertRange(0, merged[0]);
                merged.RemoveAt(0);
            }
            return merged;
        }
        /// <summary>
        /// bulletReplacements and seen are kept, so prefabs spotted during this round join the next
        /// Start's pool.
        /// </summary>
        public override void Stop() {
            swaps.Clear();
            rateLimit.Clear();
            bulletSwaps.Clear();
        }
        /// <summary>
        /// Maps a fired prefab to its replacement; only SwapInLoop fills it.
        /// </summary>
        readonly Dictionary<GameObject, GameObject> swaps = new Dictionary<GameObject, GameObject>();
        readonly ProjectileRateLimit rateLimit = new ProjectileRateLimit();
        /// <summary>
        /// Suitable prefabs seen being fired without a mapping; nothing clears it, so it grows
        /// across rounds.
        /// </summary>
        readonly HashSet<GameObject> seen = new HashSet<GameObject>();
        List<GameObject> bulletReplacements = new List<GameObject>();
        readonly Dictionary<BodyIndex, GameObject> bulletSwaps = new Dictionary<BodyIndex, GameObject>();
        /// <summary>
        /// A prefab stays in a stationary lifetime group while its lifetime is at most this
        /// multiple of the group's shortest.
        /// </summary>
        const float LifetimeRatio = 2.5f;
        /// <summary>
        /// Passed to the rate limiter for both projectile swaps and bullet replacements, keyed by
        /// the replacement prefab.
        /// </summary>
        const float MaxPerSecond = 2f;
        bool firingBullet;
    }
}
