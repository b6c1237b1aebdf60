/*
 * Spawns enlarged, AI-less Lunar Exploder chimeras at spots near players, freezes them as statues,
 * keeps them burning, and turns each chimera's death into a nuke. Preload starts async loads of
 * the master and body prefabs, and Condition and Spawn block on those loads through
 * WaitForCompletion, so Preload must run before either. The chimeras set is the shared state:
 * Spawn adds bodies, the death handler removes them, the RecalculateStats hook reads it, and Stop
 * destroys and clears it. Hook must be in place before a chimera dies, or no nuke follows.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using System;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

#pragma warning disable CS1591, CS0067
namespace RandomEvents
{
    public class EventGiantChimeras : AbstractEvent
    {
        /// <summary>
        /// Bodies spawned by this event that are still alive. Membership decides whether a death
        /// triggers a nuke and whether the armor penalty applies.
        /// </summary>
        private readonly HashSet<CharacterBody> chimeras = new HashSet<CharacterBody>();
        /// <summary>
        /// Bounds on how far from a player a spawn spot may be, passed to
        /// FindSpotsInZoneOrNearPlayers.
        /// </summary>
        private const float MinPlayerDistance = 5, MaxPlayerDistance = 25f;
        /// <summary>
        /// Health that each FlatHealth stack adds in Spawn's stack-count formula.
        /// </summary>
        private const float HealthPerSteak = 25f;
        /// <summary>
        /// Scale factor turned into BoostCharacterScale stacks in Spawn: (5 - 1) * 100 = 400
        /// stacks.
        /// </summary>
        private const float Size = 5f;
        /// <summary>
        /// Minimum spacing between chimeras, passed as the first distance to
        /// FindSpotsInZoneOrNearPlayers.
        /// </summary>
        private const float MinChimeraDistance = 20f;
        private AsyncOperationHandle<GameObject> ChimeraMaster;
        private AsyncOperationHandle<GameObject> ChimeraBody;
        /// <summary>
        /// Seconds the corpse stays after its nuke is fired.
        /// </summary>
        private const float CorpseLifetime = 0.1f;
        /// <summary>
        /// Target health is this multiple of an Imp's health at the monster team level.
        /// </summary>
        private const float HealthFactor = 3f;

        public override bool LoadCondition()
        {
            return true;
        }

        public override EventTags ExcludedTags
        {
            get
            {
                return EventTags.PlayerVersusPlayer;
            }
        }

        /// <summary>
        /// Needs at least one living player, and both prefabs must be spawnable on clients.
        /// WaitForCompletion stalls until the loads started in Preload finish.
        /// </summary>
        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return
                Helper.GetLivingPlayerBodies().Count > 0 &&
                Helper.CanSpawnOnClients(ChimeraMaster.WaitForCompletion()) &&
                Helper.CanSpawnOnClients(ChimeraBody.WaitForCompletion());
        }

        public override string GetEventConfigName()
        {
            return "GiantChimeras";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_GIANT_CHIMERAS");
        }

        public override string GetDescription()
        {
            return "A giant Lunar Chimera stands frozen and burning. It starts ticking when its health runs low, and once destroyed, it explodes like a mini nuke.";
        }

        public override string GetPopupDescription()
        {
            return "Shoot a giant Chimera to set off a mini nuke, from afar!";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// Also preloads the nuke and bomb-tick assets from EventHotPotato, which the death handler
        /// and Fuse use.
        /// </summary>
        public override void Preload()
        {
            ChimeraMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/LunarExploder/LunarExploderMaster.prefab");
            ChimeraBody = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/LunarExploder/LunarExploderBody.prefab");
            EventHotPotato.MiniNuke.Preload();
            EventHotPotato.PreloadBombTick();
        }

        /// <summary>
        /// Both handlers act only on bodies in the chimeras set, so every other body is unaffected.
        /// </summary>
        public override void Hook()
        {
            GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        }

        /// <summary>
        /// Stats are first computed normally. Then, on the server only, a tracked chimera with
        /// VoidSurvivorCorruptMode loses 100 armor. Spawn sets that buff as the statue's lookBuff
        /// when DLC1 is enabled.
        /// </summary>
        private void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            orig(self);

            if (NetworkServer.active && chimeras.Contains(self) && self.HasBuff(DLC1Content.Buffs.VoidSurvivorCorruptMode))
            {
                self.armor -= 100;
            }
        }

        public override void Prepare()
        {
            // Nothing to prepare.
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Drops entries whose objects Unity has already destroyed since an earlier run; the ==
            // null test catches destroyed objects.
            chimeras.RemoveWhere(chimera => chimera == null);

            // One chimera is spawned per spot found. HullMask.Golem requires spots that can fit a
            // large hull.
            foreach (Vector3 position in Helper.FindSpotsInZoneOrNearPlayers(MinChimeraDistance, MinPlayerDistance, MaxPlayerDistance, HullMask.Golem, null))
            {
                Spawn(position);
            }
        }

        public override void Stop()
        {
            // The master is read before the body is destroyed, so both objects are removed.
            // Clearing the set afterwards means no later death can trigger a nuke.
            foreach (var chimera in chimeras)
            {
                if (chimera != null)
                {
                    var master = chimera.master;
                    UnityEngine.Object.Destroy(chimera.gameObject);
                    if (master != null)
                    {
                        UnityEngine.Object.Destroy(master.gameObject);
                    }
                }
            }
            chimeras.Clear();
        }

        private void Spawn(Vector3 position)
        {
            // Mathf.Max keeps the stack count at zero if Size is ever below 1.
            int scaleStacks = Mathf.Max(0, Mathf.RoundToInt((Size - 1f) * 100f));
            // Extra FlatHealth stacks needed to reach three Imp healths. For example, an Imp
            // health of 400 gives 1200; with a base max health of 700 that is ceil(500 / 25) = 20
            // stacks. The count is 0 when ImpHealth returns 0 or the target is below base health.
            int steaks = Mathf.Max(0, Mathf.CeilToInt((ImpHealth() * HealthFactor - ChimeraBody.WaitForCompletion().GetComponent<CharacterBody>().baseMaxHealth) / HealthPerSteak));
            // Neutral team with a random yaw. The items are given inside the callback passed to
            // SpawnWithoutAI.
            CharacterMaster master = Helper.SpawnWithoutAI(ChimeraMaster.WaitForCompletion(),
                ChimeraBody.WaitForCompletion(),
                position, Quaternion.Euler(0, RoR2Application.rng.RangeFloat(0, 360), 0),
                TeamIndex.Neutral,
                delegate (CharacterMaster summoned)
                {
                    summoned.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, scaleStacks);
                    summoned.inventory.GiveItemPermanent(RoR2Content.Items.FlatHealth, steaks);
                },
                false
            );
            // If the spawn failed there is no body, so nothing is tracked or decorated.
            CharacterBody chimera = master != null ? master.GetBody() : null;
            if (chimera != null)
            {
                chimeras.Add(chimera);
                // Plain, non-gold statue that cannot be executed.
                FrozenStatue frozenStatue = chimera.gameObject.AddComponent<FrozenStatue>();
                frozenStatue.gold = false;
                frozenStatue.canBeExecuted = false;
                frozenStatue.lookBuff = DLC1Content.DLC1 && Run.instance.IsExpansionEnabled(DLC1Content.DLC1) ? DLC1Content.Buffs.VoidSurvivorCorruptMode : null;
                chimera.AddBuff(RoR2Content.Buffs.AttackSpeedOnCrit);
                // Fuse keeps the chimera burning and makes it tick once its health runs low.
                chimera.gameObject.AddComponent<Fuse>();
            }
        }

        /// <summary>
        /// Imp max health at the monster team level: base + levelMaxHealth * (level - 1), so level
        /// 1 gives just the base. The uint level is converted to float before the subtraction, so
        /// it cannot wrap. Returns 0 if the Imp prefab or TeamManager is missing.
        /// </summary>
        private static float ImpHealth()
        {
            var imp = BodyCatalog.FindBodyPrefab("ImpBody")?.GetComponent<CharacterBody>();
            if (imp == null || TeamManager.instance == null)
            {
                return 0;
            }
            uint level = TeamManager.instance.GetTeamLevel(TeamIndex.Monster);
            return imp.baseMaxHealth + imp.levelMaxHealth * (level - 1f);
        }

        /// <summary>
        /// Runs only on the server and only while the body is alive. It reapplies a zero-damage
        /// StrongerBurn, and once combined health is at or below 30% it plays bomb ticks that come
        /// faster as health falls.
        /// </summary>
        private class Fuse : MonoBehaviour
        {
            private const float BurnDuration = 5f;

            /// <summary>
            /// Renews the burn one second before the five-second burn lapses, so there is no gap.
            /// </summary>
            private const float BurnRenewInterval = BurnDuration - 1f;

            private const float TickingHealthShare = 0.3f;

            private const float SlowestTick = 1f, FastestTick = 0.1f;

            private CharacterBody body;

            /// <summary>
            /// Both start at 0, so the first burn fires on the first FixedUpdate and the first tick
            /// fires as soon as health crosses the threshold.
            /// </summary>
            private float burnTimer, tickTimer;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active || body == null || body.healthComponent == null || !body.healthComponent.alive)
                {
                    return;
                }

                burnTimer -= Time.fixedDeltaTime;
                if (burnTimer <= 0)
                {
                    burnTimer = BurnRenewInterval;
                    InflictDotInfo inflictDotInfo = new InflictDotInfo
                    {
                        victimObject = gameObject,
                        attackerObject = gameObject,
                        dotIndex = DotController.DotIndex.StrongerBurn,
                        duration = BurnDuration,
                        damageMultiplier = 0f,
                    };
                    DotController.InflictDot(ref inflictDotInfo);
                }

                float share = body.healthComponent.combinedHealthFraction;
                if (share > TickingHealthShare)
                {
                    return;
                }

                tickTimer -= Time.fixedDeltaTime;
                if (tickTimer <= 0)
                {
                    // Tick interval scales with health. A share of 0.3 gives 1 s, 0.15 gives 0.55
                    // s, and 0 gives 0.1 s.
                    tickTimer = Mathf.Lerp(FastestTick, SlowestTick, share / TickingHealthShare);
                    // The tick radius is twice the body's radius.
                    EventHotPotato.BombTick(body.corePosition, body.radius * 2f);
                }
            }
        }

        /// <summary>
        /// Remove returns false for any other body and for a repeated report, so each chimera fires
        /// at most one nuke.
        /// </summary>
        private void GlobalEventManager_onCharacterDeathServer(DamageReport damageReport)
        {
            CharacterBody victim = damageReport.victimBody;
            if (victim == null || !chimeras.Remove(victim))
            {
                return;
            }

            // Places the nuke on the world surface up to 50 units below the body's core. If
            // nothing is hit, it falls back to the foot position.
            Vector3 position = Physics.Raycast(
                victim.corePosition,
                Vector3.down,
                out RaycastHit raycastHit,
                50f,
                LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore
            )
                ? raycastHit.point
                : victim.footPosition;
            CharacterBody attacker = damageReport.attackerBody;
            // Credit goes only to a living player-side attacker; any other kill fires an ownerless
            // nuke.
            GameObject owner = attacker != null && attacker.healthComponent != null && attacker.healthComponent.alive && Helper.IsPlayersSide(attacker)
                ? attacker.gameObject
                : null;
            var nuke = EventHotPotato.Nuke(position, EventHotPotato.NukeRadius, EventHotPotato.PlayerDamage, owner, DamageSource.NoneSpecified);
            // Replaces the nuke's base damage with Commando damage at the player level when that
            // value is positive.
            float commandoDamage = Helper.CommandoDamageAtPlayerLevel();
            if (commandoDamage > 0)
            {
                nuke.baseDamageOverride = commandoDamage;
            }

            UnityEngine.Object.Destroy(victim.gameObject, CorpseLifetime);
        }
    }
}
