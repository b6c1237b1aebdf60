using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // Players heal by a share of the damage they deal, but lose health while a monster is near them.
    public class EventVampires : AbstractEvent
    {
        // How often the drain is applied.
        const float UpdateInterval = 0.25f;

        // How often the bleeding is shown.
        const float BleedInterval = 1f;

        // The speed the blood orb travels at.
        const float BloodOrbSpeed = 30f;

        /// <summary>
        /// Both effects load in Preload and are only waited on when an effect is shown.
        /// </summary>
        static AsyncOperationHandle<GameObject> BloodOrb;

        static AsyncOperationHandle<GameObject> BloodSpurt;


        // A fifth of the damage a player deals is given back as health.
        const float Lifesteal = 0.2f;

        // The drain nearby monsters cause, as a fraction of the maximum health per second.
        const float HealthLossPerSecond = 0.15f;

        // How close a monster must be to drain a player.
        const float EnemyRadius = 30f;


        float updateTimer;
        float bleedTimer;

        public override EventTags Tags => EventTags.DrainsPlayerHealth;

        public override EventTags ExcludedTags => EventTags.DrainsPlayerHealth;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents) => true;

        public override string GetEventConfigName() => "Vampires";

        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_VAMPIRES");

        public override string GetDescription() => "Players heal by a fifth of the damage they deal, but lose health while monsters are near.";

        public override string GetPopupDescription() => $"Monsters within {EnemyRadius:0} m drain your health. Hurt them to heal.";

        public override string GetConditionDescription() => "";

        protected override void AddConfig(ConfigFile config)
        {

        }


        public override void Preload()
        {
            BloodOrb = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Infusion/InfusionOrbEffect.prefab");
            BloodSpurt = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/SpurtGenericBlood.prefab");
        }

        public override void Hook()
        {
            GlobalEventManager.onServerDamageDealt += GlobalEventManager_onServerDamageDealt;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void GlobalEventManager_onServerDamageDealt(DamageReport report)
        {
            // A player who hurts someone of another team heals by a share of the damage.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && report.attackerBody != null && report.attackerBody.isPlayerControlled && report.attackerTeamIndex != report.victimTeamIndex && report.attackerBody.healthComponent != null)
            {
                // For example, 100 damage heals 20. Only hits on another team count, so hurting
                // yourself or an ally heals nothing.
                report.attackerBody.healthComponent.Heal(report.damageDealt * Mathf.Max(0, Lifesteal), report.damageInfo.procChainMask, true);
            }
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()) return;

            // The drain runs every 0.25 s rather than on every physics step.
            updateTimer -= Time.fixedDeltaTime;
            if (updateTimer > 0) return;
            updateTimer = UpdateInterval;

            // The bleed timer counts down in drain intervals, so bleeding shows on every fourth
            // drain.
            bleedTimer -= UpdateInterval;
            bool bleedNow = bleedTimer <= 0;
            if (bleedNow) bleedTimer = BleedInterval;

            // Compared against squared distances between cores.
            var radiusSqr = EnemyRadius * EnemyRadius;

            foreach (var player in Helper.GetLivingPlayerBodies())
            {
                var health = player.healthComponent;

                // A player at 1 health or less is not drained further.
                var enemy = health != null && health.health > 1 ? FindNearestEnemy(player, radiusSqr) : null;

                if (enemy == null) continue;

                // One tick removes fullHealth × 0.15 × 0.25. At 400 health that is 15 per tick, or
                // 60 per second.
                var loss = health.fullHealth * Mathf.Max(0, HealthLossPerSecond) * UpdateInterval;
                // Health is set directly and held at 1, so the drain alone never kills a player.
                health.Networkhealth = Mathf.Max(1, health.health - loss);

                // Shown once per bleed interval.
                if (bleedNow) ShowBleeding(player, enemy);
            }
        }


        private static void ShowBleeding(CharacterBody body, CharacterBody enemy)
        {
            // The direction to the monster, so the orb and the spurt of blood both point at it.
            var direction = enemy.corePosition - body.corePosition;

            // A spurt of blood from the player's chest.
            EffectManager.SpawnEffect(BloodSpurt.WaitForCompletion(), new EffectData
            {
                origin = body.corePosition,
                rotation = Util.QuaternionSafeLookRotation(direction)
            }, true);

            // The orb needs a hurt box to fly to; the spurt is shown either way.
            if (enemy.mainHurtBox == null) return;

            // An orb that flies from the player to the monster, taking the distance over BloodOrbSpeed.
            var data = new EffectData
            {
                origin = body.corePosition,
                genericFloat = direction.magnitude / BloodOrbSpeed
            };
            data.SetHurtBoxReference(enemy.mainHurtBox);
            EffectManager.SpawnEffect(BloodOrb.WaitForCompletion(), data, true);
        }

        // The living body nearest to the player within the radius, from any other team.
        private static CharacterBody FindNearestEnemy(CharacterBody body, float radiusSqr)
        {
            CharacterBody result = null;
            // Starting at radiusSqr admits only bodies inside the radius; the <= also counts one
            // exactly on the edge.
            var best = radiusSqr;

            // Team indexes from Player up to 5 are walked, so any index below Player is never
            // checked.
            for (var team = TeamIndex.Player; (int)team < 6; team++)
            {
                if (team == body.teamComponent.teamIndex) continue;

                foreach (var member in TeamComponent.GetTeamMembers(team))
                {
                    if (member.body == null || member.body.healthComponent == null || !member.body.healthComponent.alive) continue;

                    var distanceSqr = (member.body.corePosition - body.corePosition).sqrMagnitude;
                    if (distanceSqr <= best)
                    {
                        result = member.body;
                        best = distanceSqr;
                    }
                }
            }

            return result;
        }

        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // At zero the first fixed update drains and bleeds at once.
            updateTimer = 0;
            bleedTimer = 0;
        }

        public override void Stop()
        {

        }
    }
}
