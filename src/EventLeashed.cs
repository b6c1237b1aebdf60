/*
 * Joins living players with a leash on the server. On every fixed update, the leash helper is
 * updated with a 20 m length and a 5 m landing distance. While the event runs, damage taken by
 * player-controlled bodies is halved. The event needs at least two living players, and its leash
 * state is cleared when it starts and when it stops.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventLeashed : AbstractEvent
    {
        const float LeashLength = 20;
        const float LandingDistance = 5;
        const float DamageTakenMultiplier = 0.5f;

        PlayerLeash leash = new PlayerLeash();

        public override EventTags Tags => EventTags.ChangesPlayerDamage | EventTags.AffectsPlayerMovement;
        public override EventTags ExcludedTags => EventTags.AffectsPlayerMovement;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents) => Helper.GetLivingPlayerBodies().Count >= 2;

        public override string GetEventConfigName() => "Leashed";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_LEASHED");
        public override string GetDescription() =>
            "Tethers link the players. " +
            $"A player who gets more than {LeashLength:0} m away from the others is thrown back to them, but the players take {100 - 100 * DamageTakenMultiplier:0}% less damage.";
        public override string GetPopupDescription() => "You're leashed together, but take less damage.";
        public override string GetConditionDescription() => "At least two players are alive.";

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            PlayerLeash.Preload();
        }

        public override void Hook()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        /// <summary>
        /// Scales the incoming damage in place before passing it on, so the original handler sees
        /// the reduced value; the original runs in every case.
        /// </summary>
        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive()
                && damageInfo != null
                && self.body != null && self.body.isPlayerControlled)
            {
                // Clamped at 0, so the multiplier can never make the damage negative.
                damageInfo.damage *= Mathf.Max(0, DamageTakenMultiplier);
            }

            orig(self, damageInfo);
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive()) return;

            // Runs on every fixed update, with no interval timer.
            leash.Update(LeashLength, LandingDistance);
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            leash.Clear();
        }

        public override void Stop()
        {
            leash.Clear();
        }
    }
}
