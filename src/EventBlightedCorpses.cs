/*
 * Turns dead enemy monsters into lingering acid corpses that blight nearby players, after limiting
 * the stage's monster spawns to kinds that leave a corpse. When an enemy dies on the server, its
 * corpse is recorded together with a purely visual acid pool spawned on the ground beneath it. The
 * death-state hook then skips destroying that body so it stays in the world. Once a second, each
 * living player near a corpse receives Blight stacks. When more than forty corpses exist, the
 * oldest are evicted; an evicted corpse's pool is destroyed and its body is added to `released`,
 * which lets later destruction of that body proceed.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    public class EventBlightedCorpses : AbstractEvent
    {
        /// <summary>
        /// Holds a snapshot taken at death, so a corpse can still blight players with the monster's
        /// damage after the body itself is gone.
        /// </summary>
        private class Corpse
        {
            public CharacterBody body;
            public Vector3 position;
            public float radius;
            public float damage;
            public GameObject pool;
        }

        private const float TickInterval = 1f;
        private const float BlightDuration = 5f;
        /// <summary>
        /// Used by Condition: the event is only eligible if the weighted share of corpse-leaving
        /// monsters is at least one third.
        /// </summary>
        private const float MinCorpseShare = 1f / 3f;
        /// <summary>
        /// Added to each corpse's own radius; with a body radius of 2, the blight reaches players
        /// whose feet are within 8 units of the pool.
        /// </summary>
        private const float Radius = 6f;
        /// <summary>
        /// With a one-second tick, this caps each player at three new Blight applications per
        /// second, however many corpses overlap.
        /// </summary>
        private const int MaxStacksPerSecond = 3;
        private const int MaxCorpses = 40;
        private const float DamageMultiplier = 0.2f;

        /// <summary>
        /// Loaded in Preload and awaited in SpawnPool, so Preload must run before the first corpse
        /// is recorded.
        /// </summary>
        private AsyncOperationHandle<GameObject> AcidPool;

        private readonly List<Corpse> corpses = new List<Corpse>();
        /// <summary>
        /// Bodies whose corpse was evicted; the destroy hook lets these be destroyed normally.
        /// Destroyed entries are pruned every tick.
        /// </summary>
        private readonly HashSet<CharacterBody> released = new HashSet<CharacterBody>();
        /// <summary>
        /// Counts down in fixed-update time; reaching zero or less triggers a tick and resets it to
        /// TickInterval.
        /// </summary>
        private float tickTimer;

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns;

        public override EventTags ExcludedTags => EventTags.ChangesMonsterSpawns;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return MonsterTraits.WeightShare(MonsterPool.GetChoices(), MonsterTraits.LeavesCorpse) >= MinCorpseShare;
        }

        public override string GetEventConfigName()
        {
            return "BlightedCorpses";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_BLIGHTED_CORPSES");
        }

        public override string GetDescription()
        {
            return "Only monsters that leave a corpse spawn. "
                + "Their corpses lie in pools of acid, and being near them blights players.";
        }

        public override string GetPopupDescription()
        {
            return "Monster corpses lie in pools of acid. Keep away from them!";
        }

        public override string GetConditionDescription()
        {
            return "At least a third of the stage's monsters leave a corpse.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            AcidPool = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/BeetleQueen/BeetleQueenAcid.prefab");
        }

        public override void Hook()
        {
            GlobalEventManager.onCharacterDeathGlobal += GlobalEventManager_onCharacterDeathGlobal;
            On.EntityStates.GenericCharacterDeath.DestroyBodyAsapServer += GenericCharacterDeath_DestroyBodyAsapServer;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void GlobalEventManager_onCharacterDeathGlobal(DamageReport report)
        {
            var body = report.victimBody;

            // Only server-side deaths of non-player, non-neutral bodies count, and each body is
            // recorded at most once. The downward raycast must hit world geometry within 20 units
            // of the body's core, so a monster that dies high in the air or over a pit leaves no
            // corpse.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || body == null
                || body.teamComponent.teamIndex == TeamIndex.Player || body.teamComponent.teamIndex == TeamIndex.Neutral
                || corpses.Any(corpse => corpse.body == body)
                || !Physics.Raycast(body.corePosition, Vector3.down, out var hit, 20, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                return;
            }

            // Position comes from the ground hit rather than the body, so the blight area stays
            // put even if the body keeps moving.
            corpses.Add(new Corpse
            {
                body = body,
                position = hit.point,
                radius = body.radius,
                damage = body.damage,
                pool = SpawnPool(hit, body.teamComponent.teamIndex)
            });

            // Evicts the oldest corpses first. Remove runs before RemoveAt so the evicted corpse's
            // pool is destroyed and its body is released.
            while (corpses.Count > Mathf.Max(0, MaxCorpses))
            {
                Remove(corpses[0]);
                corpses.RemoveAt(0);
            }
        }

        private GameObject SpawnPool(RaycastHit hit, TeamIndex teamIndex)
        {
            // Points the pool's up axis along the surface normal, so it lies flat on slopes; the
            // forward direction is Vector3.forward projected onto that surface.
            var rotation = Util.QuaternionSafeLookRotation(Vector3.ProjectOnPlane(Vector3.forward, hit.normal), hit.normal);
            var pool = UnityEngine.Object.Instantiate(AcidPool.WaitForCompletion(), hit.point, rotation);

            // Disabling the damage zone and zeroing damage leave the prefab as a visual only; all
            // harm comes from Blight in the tick.
            if (pool.TryGetComponent<ProjectileDotZone>(out var dotZone))
            {
                dotZone.enabled = false;
            }

            if (pool.TryGetComponent<ProjectileDamage>(out var damage))
            {
                damage.damage = 0;
            }

            if (pool.TryGetComponent<TeamFilter>(out var teamFilter))
            {
                teamFilter.teamIndex = teamIndex;
            }

            // Spawned over the network so clients see the pool; destroying it on the server later
            // removes it for them too.
            NetworkServer.Spawn(pool);

            return pool;
        }

        /// <summary>
        /// Does not take the corpse out of the list; the caller does that.
        /// </summary>
        private void Remove(Corpse corpse)
        {
            if (corpse.body != null)
            {
                released.Add(corpse.body);
            }

            if (corpse.pool != null)
            {
                UnityEngine.Object.Destroy(corpse.pool);
            }
        }

        /// <summary>
        /// Calling orig is what destroys the dying body. Skipping it keeps a corpse in the world,
        /// but only for a body that already has a recorded corpse and has not been released.
        /// </summary>
        private void GenericCharacterDeath_DestroyBodyAsapServer(On.EntityStates.GenericCharacterDeath.orig_DestroyBodyAsapServer orig, EntityStates.GenericCharacterDeath self)
        {
            var body = self.characterBody;

            // Player and void deaths, bodies whose model is destroyed on death or missing, and
            // bodies that fell for the maximum fall time are always destroyed normally.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || body == null
                || self.isPlayerDeath || self.isVoidDeath
                || self.destroyModelOnDeath || self.cachedModelTransform == null
                || self.fallingStopwatch >= EntityStates.GenericCharacterDeath.maxFallDuration
                || released.Contains(body)
                || !corpses.Any(corpse => corpse.body == body))
            {
                orig(self);
            }
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive())
            {
                return;
            }

            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0)
            {
                return;
            }

            tickTimer = TickInterval;
            // Unity reports destroyed bodies as null, so this drops released bodies that no longer
            // exist.
            released.RemoveWhere(body => body == null);

            var radius = Mathf.Max(0, Radius);

            foreach (var player in Helper.GetLivingPlayerBodies())
            {
                // Compares squared distances to avoid a square root. ToList materializes the at
                // most three nearest-in-list-order matches before any Blight is applied.
                foreach (var corpse in corpses
                    .Where(corpse => (corpse.position - player.footPosition).sqrMagnitude <= (radius + corpse.radius) * (radius + corpse.radius))
                    .Take(Mathf.Max(0, MaxStacksPerSecond))
                    .ToList())
                {
                    Blight(player, corpse);
                }
            }
        }

        private void Blight(CharacterBody player, Corpse corpse)
        {
            var damageMultiplier = Mathf.Max(0, DamageMultiplier);
            // If the corpse's body has been destroyed, the player becomes the nominal attacker.
            var attacker = corpse.body != null ? corpse.body.gameObject : player.gameObject;

            if (corpse.body == null)
            {
                // Blight's damage scales with the attacker's damage, so with the player as
                // attacker the multiplier is rescaled to the corpse's saved damage. For example,
                // corpse damage 12 and player damage 24 give 0.2 × 0.5 = 0.1. Max(1, …) avoids a
                // division by zero.
                damageMultiplier *= corpse.damage / Mathf.Max(1, player.damage);
            }

            DotController.InflictDot(player.gameObject, attacker, DotController.DotIndex.Blight, BlightDuration, damageMultiplier);
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Clears leftovers from a previous run, and the first tick waits one full interval.
            corpses.Clear();
            released.Clear();
            tickTimer = TickInterval;

            MonsterPool.Filter(this, choice => MonsterTraits.LeavesCorpse(choice.value));
        }

        public override void Stop()
        {
            // Restores the monster pool and destroys every remaining acid pool. The bodies
            // themselves are only forgotten, not destroyed.
            MonsterPool.Restore(this);

            foreach (var corpse in corpses)
            {
                if (corpse.pool != null)
                {
                    UnityEngine.Object.Destroy(corpse.pool);
                }
            }

            corpses.Clear();
            released.Clear();
        }
    }
}
