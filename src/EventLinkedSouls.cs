/*
 * Splits damage taken by a player on the server evenly between that player and every other living
 * player, while tethers between the living players are refreshed every 0.25 s. The TakeDamage hook
 * lowers the original hit to one share and then deals that same share to each other player. The
 * static Sharing flag is raised around those extra hits so they pass through the hook unsplit.
 * Hazard damage, self-inflicted damage, hits on invincible or dead players, and damage while
 * EventHotPotato.KillingCarrier is set are not shared.
 */
using BepInEx.Configuration;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventLinkedSouls : AbstractEvent
    {
        const float LinkUpdateInterval = 0.25f;

        /// <summary>
        /// Public and static so it can be read from outside; true only while the shares are being
        /// dealt.
        /// </summary>
        public static bool Sharing { get; private set; } = false;

        float linkTimer = 0;

        PlayerTethers tethers = new PlayerTethers();

        public override EventTags Tags => EventTags.ChangesPlayerDamage;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents) => Helper.GetLivingPlayerBodies().Count >= 2;

        public override string GetEventConfigName() => "LinkedSouls";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_LINKED_SOULS");
        public override string GetDescription() => "Damage a player takes is split among all living players.";
        public override string GetPopupDescription() => "Damage you take is split among all players.";
        public override string GetConditionDescription() => "At least two players are alive.";
        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            PlayerTethers.Preload();
        }

        public override void Hook()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive()) return;

            linkTimer -= Time.fixedDeltaTime;
            // linkTimer is 0 after Start, so tethers are built on the first fixed update.
            if (linkTimer <= 0)
            {
                linkTimer = LinkUpdateInterval;
                tethers.Update(Helper.GetLivingPlayerBodies());
            }
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            if (Sharing || EventHotPotato.KillingCarrier || !NetworkServer.active || damageInfo == null || damageInfo.damage <= 0 || !ModConfig.Enabled.Value || !IsActive() || Helper.IsHazard(damageInfo))
            {
                orig(self, damageInfo);
                return;
            }

            CharacterBody victim = self.body;
            if (victim == null || !victim.isPlayerControlled || !self.alive || damageInfo.attacker == victim.gameObject || IsInvincible(self))
            {
                orig(self, damageInfo);
                return;
            }

            List<CharacterBody> others = Helper.GetLivingPlayerBodies().Where(body => body != victim).ToList();
            // With no other living player, the full hit lands on the victim.
            if (others.Count == 0)
            {
                orig(self, damageInfo);
                return;
            }

            // Example: 90 damage with two other living players gives 90 / 3 = 30 to the victim and
            // 30 to each of the others.
            float share = damageInfo.damage / (others.Count + 1);
            damageInfo.damage = share;
            orig(self, damageInfo);

            // Raised before the extra TakeDamage calls so they hit the first check and go straight
            // to the original. The finally block lowers it even if one of those calls throws.
            Sharing = true;
            try
            {
                foreach (CharacterBody other in others)
                {
                    // A player who died since the list was built is skipped.
                    if (other == null || !other.healthComponent.alive) continue;
                    // The shares carry the attacker and crit flag, but use proc coefficient 0 and
                    // no force.
                    other.healthComponent.TakeDamage(new DamageInfo
                    {
                        damage = share,
                        attacker = damageInfo.attacker,
                        inflictor = damageInfo.inflictor,
                        position = other.corePosition,
                        crit = damageInfo.crit,
                        damageColorIndex = damageInfo.damageColorIndex,
                        procCoefficient = 0,
                        force = Vector3.zero
                    });
                }
            }
            finally
            {
                Sharing = false;
            }
        }

        /// <summary>
        /// An invincible victim takes the hit unchanged, so no share reaches the others.
        /// </summary>
        private static bool IsInvincible(HealthComponent healthComponent)
        {
            return healthComponent.godMode
                || healthComponent.body.HasBuff(RoR2Content.Buffs.Immune)
                || healthComponent.body.HasBuff(RoR2Content.Buffs.HiddenInvincibility);
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            tethers.Clear();
            linkTimer = 0;
        }

        public override void Stop()
        {
            tethers.Clear();
        }
    }
}
