/*
 * While the event is active on the server, qualifying hits pull the victim toward the attacker
 * instead of knocking it back. The TakeDamage hook filters out self-hits, damage over time,
 * blasts, linked-soul sharing and hits that friendly fire would block. It then runs the original
 * damage with the force zeroed and afterwards throws the victim to a spot beside the attacker. The
 * strength of the discarded knockback decides whether the throw covers the full distance or at
 * most PullDistance. Two per-victim timestamp maps throttle tether effects and player pulls, and
 * both are cleared on Start and Stop.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

namespace RandomEvents
{
    public class EventHuggingTime : AbstractEvent
    {
        public override EventTags ExcludedTags { get { return EventTags.AffectsPlayerMovement; } }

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
            return "HuggingTime";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_HUGGING_TIME");
        }

        public override string GetDescription()
        {
            return "Hits pull whoever is hit to the attacker. Players are pulled at most every half a second.";
        }

        public override string GetPopupDescription()
        {
            return "Knockback pulls whoever is hit to the attacker!";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// Knockback speed (force over mass, see KnockbackSpeedOf) at or above which a pull may
        /// cover the whole distance instead of being capped at PullDistance.
        /// </summary>
        const float KnockbackSpeed = 3f;
        const float FlightSpeed = 25f;
        /// <summary>
        /// Lower and upper flight times handed to Throw.ToPoint together with FlightSpeed.
        /// </summary>
        const float MinFlightTime = 0.3f;
        const float MaxFlightTime = 1f;
        /// <summary>
        /// Extra spacing added on top of both bodies' radii when placing the landing spot.
        /// </summary>
        const float Gap = 0.5f;
        /// <summary>
        /// Minimum seconds between two tether effects on the same victim.
        /// </summary>
        const float TetherInterval = 0.25f;
        const float TetherTravelTime = 0.1f;
        const float PullDistance = 3f;
        const float PlayerPullCooldown = 0.5f;

        /// <summary>
        /// Keyed by victim, valued with the Time.fixedTime of its last tether; entries are only
        /// dropped by the Clear calls in Start and Stop.
        /// </summary>
        readonly Dictionary<HealthComponent, float> lastTethers = new Dictionary<HealthComponent, float>();
        readonly Dictionary<HealthComponent, float> lastPlayerPulls = new Dictionary<HealthComponent, float>();

        /// <summary>
        /// Started in Preload and waited on in ShowTether.
        /// </summary>
        AsyncOperationHandle<GameObject> TetherEffect;

        public override void Preload()
        {
            TetherEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/ChainLightningVoid/VoidLightningOrbEffect.prefab");
        }

        public override void Hook()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Any condition here passes the hit through untouched. The TryGetComponent call also
            // fills `attacker`, which the rest of the method uses.
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()
                || damageInfo == null || damageInfo.attacker == null || self.body == null
                || self.gameObject == damageInfo.attacker
                || !damageInfo.attacker.TryGetComponent(out CharacterBody attacker) || attacker.teamComponent == null
                || IsDamageOverTime(damageInfo) || EventLinkedSouls.Sharing || IsBlast(damageInfo)
                || !FriendlyFireManager.ShouldDirectHitProceed(self, attacker.teamComponent.teamIndex))
            {
                orig(self, damageInfo);
                return;
            }

            // Pull without knocking the target back.
            Vector3 force = damageInfo.force;
            // The force is zeroed only for the original call and then restored, so the hit deals
            // its damage without knockback while the original force is still available to measure
            // how strong the pull may be.
            damageInfo.force = Vector3.zero;
            orig(self, damageInfo);
            damageInfo.force = force;

            // The cooldown check comes last, and it records the time when it passes. Because of
            // short-circuiting, a rejected hit or a dead victim never uses up a player's cooldown.
            // `attacker` is checked again because the damage may have destroyed it.
            if (damageInfo.rejected || !self.alive || attacker == null || IsPlayerOnCooldown(self))
            {
                return;
            }

            ShowTether(self, attacker);
            // Example: a force of 3000 on a mass of 300 gives 10, which is at least 3, so the
            // victim is pulled all the way to the attacker.
            Pull(self, attacker, KnockbackSpeedOf(self, force, damageInfo.physForceFlags) >= KnockbackSpeed);
        }

        /// <summary>
        /// Only player bodies have a cooldown. A false result stamps the current time, so a call
        /// that passes commits the victim to its next pull. Example: with a pull at 1.0 s, a hit at
        /// 1.3 s is refused (0.3 &lt; 0.5) and a hit at 1.6 s is allowed.
        /// </summary>
        private bool IsPlayerOnCooldown(HealthComponent victim)
        {
            if (!victim.body.isPlayerControlled)
            {
                return false;
            }

            float time = Time.fixedTime;

            if (lastPlayerPulls.TryGetValue(victim, out float lastTime) && time - lastTime < PlayerPullCooldown)
            {
                return true;
            }

            lastPlayerPulls[victim] = time;
            return false;
        }

        private static bool IsDamageOverTime(DamageInfo damageInfo)
        {
            // Either a DoT index or the DoT damage-type bit marks the hit as damage over time.
            return damageInfo.dotIndex != DotController.DotIndex.None
                || (damageInfo.damageType.damageType & DamageType.DoT) != 0;
        }

        private static bool IsBlast(DamageInfo damageInfo)
        {
            GameObject inflictor = damageInfo.inflictor;
            // A blast is a hit whose inflictor carries a Hot Potato mini nuke, or runs a state
            // machine that is in the volatile battery countdown state.
            return inflictor != null && (inflictor.GetComponent<EventHotPotato.MiniNuke>() != null
                || (inflictor.TryGetComponent(out EntityStateMachine stateMachine) && stateMachine.state is EntityStates.QuestVolatileBattery.CountDown));
        }

        private static float KnockbackSpeedOf(HealthComponent victim, Vector3 force, PhysForceFlags flags)
        {
            // With IgnoreMass the force magnitude is used as the speed directly.
            if ((flags & PhysForceFlags.IgnoreMass) != 0)
            {
                return force.magnitude;
            }

            // Mass comes from an IPhysMotor if there is one, otherwise from a Rigidbody, and is 0
            // when neither exists.
            float mass = victim.TryGetComponent(out IPhysMotor motor) ? motor.mass
                : victim.TryGetComponent(out Rigidbody rigidbody) ? rigidbody.mass
                : 0f;

            if ((flags & PhysForceFlags.SimplifiedMassCoefficient) != 0)
            {
                mass = PhysForceInfo.GetSimplifiedMassCoefficient(mass);
            }

            // A zero mass yields 0, so such victims always count as weak hits and are capped at
            // PullDistance. Example: a force of 900 on a mass of 100 gives 9.
            return mass > 0f ? force.magnitude / mass : 0f;
        }

        private void Pull(HealthComponent victim, CharacterBody attacker, bool knockback)
        {
            CharacterBody body = victim.body;
            Vector3 direction = body.footPosition - attacker.footPosition;
            // Only the horizontal offset picks the side of the attacker where the victim lands.
            Vector3 planar = new Vector3(direction.x, 0f, direction.z);
            // The victim counts as overhead when its horizontal offset is under 1 cm (a squared
            // length of 1e-4). It is then placed behind the attacker, because the offset has no
            // usable direction.
            bool overhead = planar.sqrMagnitude <= 1e-4f;
            planar = overhead ? -attacker.transform.forward : planar.normalized;
            // delta runs from the victim's feet to the landing spot and includes any height
            // difference. Example: with an attacker radius of 1, a victim radius of 0.5 and a Gap
            // of 0.5, the spot is 2 units out from the attacker's feet.
            Vector3 delta = attacker.footPosition + planar * (attacker.radius + body.radius + Gap) - body.footPosition;

            // A non-negative dot means the spot is not nearer the attacker, so moving there would
            // push the victim outward. A victim straight above or below is always moved to its
            // spot, which the dot would never allow.
            if (!overhead && Vector3.Dot(delta, planar) >= 0f)
            {
                // Already close to the attacker.
                return;
            }

            float distance = delta.magnitude;

            // A weak hit keeps the direction but shortens the move. Example: a 12-unit delta is
            // scaled by 3/12 down to 3 units. distance exceeds PullDistance here, so it is never
            // zero.
            if (!knockback && distance > PullDistance)
            {
                delta *= Mathf.Max(0f, PullDistance) / distance;
                distance = delta.magnitude;
            }

            // Moves under 1 cm are skipped.
            if (distance < 0.01f)
            {
                return;
            }

            Throw.ToPoint(victim, body.footPosition + delta, FlightSpeed, MinFlightTime, MaxFlightTime);
        }

        private void ShowTether(HealthComponent victim, CharacterBody attacker)
        {
            // Throttles per victim: a second tether within 0.25 s of the last one is dropped.
            float time = Time.fixedTime;

            if (lastTethers.TryGetValue(victim, out float last) && time - last < TetherInterval)
            {
                return;
            }

            lastTethers[victim] = time;

            EffectData effectData = new EffectData
            {
                origin = attacker.corePosition,
                genericFloat = TetherTravelTime
            };

            // Anchors the effect to the victim's main hurt box, or to its networked object when it
            // has none.
            if (victim.body.mainHurtBox != null)
            {
                effectData.SetHurtBoxReference(victim.body.mainHurtBox);
            }
            else
            {
                effectData.SetNetworkedObjectReference(victim.gameObject);
            }

            // WaitForCompletion blocks until the asset has loaded. The last argument sends the
            // effect to clients as well.
            EffectManager.SpawnEffect(TetherEffect.WaitForCompletion(), effectData, true);
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Starts each activation with no tether or pull history.
            lastTethers.Clear();
            lastPlayerPulls.Clear();
        }

        public override void Stop()
        {
            lastTethers.Clear();
            lastPlayerPulls.Clear();
        }
    }
}
