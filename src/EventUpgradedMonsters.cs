using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using static On.RoR2.CombatDirector.DirectorMoneyWave;
using static On.RoR2.DeathRewards;
using static On.RoR2.Projectile.ProjectileManager;

namespace RandomEvents
{
    // Every monster arrives upgraded by DLC3's Alloyed Collective drone upgrade, yet there are
    // far fewer of them, and each is worth twice the gold.
    public class EventUpgradedMonsters : AbstractEvent
    {
        // The share of monsters that still spawn.
        const float SpawnRate = 0.5f;

        // How much more damage an upgraded monster deals in the end.
        const float DamageMultiplier = 1.25f;

        // How much gold each monster is worth, multiplying the vanilla bounty.
        const float GoldMultiplier = 2f;

        // The damage multiplier the drone upgrade gives on its own.
        const float UpgradeDamage = 2f;

        // Shots fired farther than this from their owner's body get no extra copies.
        const float MaxFiringDistance = 10f;

        // How many degrees each extra projectile is turned away from the original shot.
        const float SpreadAngle = 5f;

        // How many extra shots follow each projectile, so each is fired three times in all.
        const int ExtraProjectiles = 2;

        // The time between the extra shots.
        const float ExtraDelay = 0.5f;

        /// <summary>
        /// True only while a queued copy is being fired, so the hook below does not queue copies of
        /// copies; without it every copy would add two more.
        /// </summary>
        bool firingSecond;


        public override EventTags Tags => EventTags.OnlyAffectsMonsters;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // The upgrade comes from the Alloyed Collective, which needs its DLC.
            if (DLC3Content.DLC3 == null || Run.instance == null || !Run.instance.IsExpansionEnabled(DLC3Content.DLC3)) return false;

            return !Helper.IsBossFight();
        }

        public override string GetEventConfigName() => "UpgradedMonsters";

        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_UPGRADED_MONSTERS");

        public override string GetDescription() => "All monsters get the drone upgrade: three times the health, a quarter more damage and shorter cooldowns, and fire every projectile three times. Half as many monsters spawn, and each gives twice the gold.";

        public override string GetPopupDescription() => "The monsters are upgraded, but fewer spawn.";

        public override string GetConditionDescription() => "Alloyed Collective is enabled. Not during a boss fight.";

        protected override void AddConfig(ConfigFile config)
        {

        }


        public override void Preload()
        {

        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            // Fewer monsters spawn.
            Update += DirectorMoneyWave_Update;
            // Adds spread-out copies of the monsters' projectiles.
            FireProjectileServer += ProjectileManager_FireProjectileServer;
            // Monsters drop twice the gold.
            OnKilledServer += DeathRewards_OnKilledServer;
            // Fires the spread-out projectiles shortly after they were spawned.
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }


        // Extra shots waiting to be fired, with their owner's core position when they were queued.
        readonly List<(float fireAt, FireProjectileInfo info, CharacterBody owner, Vector3 core)> pending = new List<(float, FireProjectileInfo, CharacterBody, Vector3)>();
        // The Simulacrum wave whose credits Start scaled, so Stop can scale them back.
        InfiniteTowerWaveController scaledWave;

        private void DeathRewards_OnKilledServer(On.RoR2.DeathRewards.orig_OnKilledServer orig, DeathRewards self, DamageReport damageReport)
        {
            // Raises what an upgraded monster is worth for this kill only.
            if (!NetworkServer.active || !IsUpgraded(self.gameObject, out _)) { orig(self, damageReport); return; }
            // The bounty is raised only for the call to orig and restored in finally, even if orig
            // throws, so the raise never piles up across kills. For example, 30 gold pays 60.
            var goldReward = self.goldReward;
            // Max(0) keeps the product non-negative before the cast to uint.
            self.goldReward = (uint)Mathf.RoundToInt(goldReward * Mathf.Max(0, GoldMultiplier));
            try { orig(self, damageReport); }
            finally { self.goldReward = goldReward; }
        }

        private void ProjectileManager_FireProjectileServer(On.RoR2.Projectile.ProjectileManager.orig_FireProjectileServer orig, ProjectileManager self, FireProjectileInfo fireProjectileInfo, NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime)
        {
            // The original shot always goes out first; the checks below only decide whether copies
            // follow.
            orig(self, fireProjectileInfo, clientAuthorityOwner, predictionId, fastForwardTime);

            // Queues slightly spread copies of a shot fired close to an upgraded monster.
            if (firingSecond || !IsActive() || !IsUpgraded(fireProjectileInfo.owner, out var owner) || (fireProjectileInfo.position - owner.corePosition).sqrMagnitude > (owner.radius + MaxFiringDistance) * (owner.radius + MaxFiringDistance)) return;

            // Both copies turn away from the original rotation, kept here before
            // fireProjectileInfo.rotation is overwritten. So each copy is 5 degrees off the shot,
            // not 5 and then 10.
            var direction = fireProjectileInfo.rotation * Vector3.forward;
            var rotation = fireProjectileInfo.rotation;
            // Counting from 1 makes the delays 0.5 s and 1.0 s after the original shot, never 0.
            for (int i = 1; i <= ExtraProjectiles; i++)
            {
                // A random axis at a right angle to the shot's direction.
                var axis = Quaternion.AngleAxis(RoR2Application.rng.RangeFloat(0f, 360f), direction) * Vector3.Cross(direction, Vector3.up == direction ? Vector3.right : Vector3.up).normalized;
                fireProjectileInfo.rotation = Quaternion.AngleAxis(SpreadAngle, axis) * rotation;
                // The core position is stored so the copy can later be moved by however far its
                // owner has moved since.
                pending.Add((Time.fixedTime + Mathf.Max(0, ExtraDelay) * i, fireProjectileInfo, owner, owner.corePosition));
            }
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (pending.Count == 0 || !NetworkServer.active || ProjectileManager.instance == null) return;

            var now = Time.fixedTime;
            // Due shots are copied out and removed before any is fired, so the list is never
            // changed while it is being walked.
            var due = pending.FindAll(second => second.fireAt <= now);
            pending.RemoveAll(second => second.fireAt <= now);

            foreach (var second in due)
            {
                var info = second.info;
                var owner = second.owner;
                // Only if the monster is still alive, in case it died before its shots went out.
                if (owner == null || owner.healthComponent == null || !owner.healthComponent.alive) continue;

                // Follows the monster if it moved.
                info.position += owner.corePosition - second.core;

                // The finally clears the flag even if firing throws; otherwise every later shot
                // would be skipped.
                firingSecond = true;
                try { ProjectileManager.instance.FireProjectile(info); }
                finally { firingSecond = false; }
            }
        }


        // A monster counts as upgraded while it holds the hidden drone upgrade item.
        private static bool IsUpgraded(GameObject owner, out CharacterBody body)
        {
            body = owner != null ? owner.GetComponent<CharacterBody>() : null;
            return body != null && body.inventory != null && body.teamComponent != null && !Helper.IsPlayersSide(body) && body.inventory.GetItemCountChanneled(DLC3Content.Items.DroneUpgradeHidden) > 0;
        }

        private float DirectorMoneyWave_Update(On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update orig, CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient)
        {
            var credits = orig(self, deltaTime, difficultyCoefficient);
            if (!NetworkServer.active || !IsActive()) return credits;

            // With 0.5 the director earns half its credits. Max(0) keeps the credits from going
            // negative.
            return credits * Mathf.Max(0, SpawnRate);
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Items are only given on the server.
            if (NetworkServer.active && IsActive()) Upgrade(body);
        }

        private void Upgrade(CharacterBody body)
        {
            // Neutral bodies and anything on the players' side are left alone.
            if (body == null || body.inventory == null || body.teamComponent == null || body.teamComponent.teamIndex == TeamIndex.Neutral || body.teamComponent.teamIndex == TeamIndex.None || Helper.IsPlayersSide(body)) return;

            var inventory = EventLoot.GetInventory(this, body);
            // A body can reach this twice, from the start-up loop and from the spawn hook, so a
            // held upgrade means it is already done.
            if (inventory.temporaryItems.ContainsKey(DLC3Content.Items.DroneUpgradeHidden.itemIndex)) return;

            inventory.GiveTemporaryItem(DLC3Content.Items.DroneUpgradeHidden.itemIndex, 1);

            // Brings the upgrade's own damage bonus down to DamageMultiplier.
            int reduceDamagePercent = Mathf.RoundToInt((1f - Mathf.Clamp(DamageMultiplier / UpgradeDamage, 0, 1)) * 100f);
            // (1 - 1.25 / 2) × 100 = 37.5, rounded to 38 stacks. The clamp keeps the stack count
            // between 0 and 100.
            inventory.GiveTemporaryItem(DLC4Content.Items.ReduceDamage.itemIndex, reduceDamagePercent);
        }
        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // In a Simulacrum the wave's credits are cut by the same amount.
            if (Run.instance is InfiniteTowerRun && (Run.instance as InfiniteTowerRun).waveController != null)
            {
                // Start runs this cut once, on the wave that is already running.
                var factor = Mathf.Max(0, SpawnRate);
                (Run.instance as InfiniteTowerRun).waveController.totalWaveCredits *= factor;
                (Run.instance as InfiniteTowerRun).waveController.creditsPerSecond *= factor;
                scaledWave = (Run.instance as InfiniteTowerRun).waveController;
            }

            // Bodies alive before the event started get no start hook, so they are upgraded here.
            foreach (var body in CharacterBody.readOnlyInstancesList) Upgrade(body);
        }

        public override void Stop()
        {
            // Cleared so queued copies do not fire after the event ends, since the fixed update
            // does not check IsActive.
            pending.Clear();
            EventLoot.Clear(this);
            Helper.RestoreWaveCredits(ref scaledWave, SpawnRate);
        }
    }
}
