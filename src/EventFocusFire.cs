/*
 * Gives every non-player, non-neutral body twenty times its health and makes it take more and more
 * damage as players keep hitting it. The bonus wears off after a pause in damage. Start and the
 * body-start handler pass bodies to Toughen, which registers them in stacks and gives temporary
 * BoostHp items. Only registered bodies are changed by the damage hook, which turns each player
 * hit into stacks shown as PermanentDebuff buffs. The fixed-update handler removes stacks one at a
 * time once a body has gone unhurt long enough, and Stop takes back the buffs and clears all four
 * dictionaries.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using System.Linq;

namespace RandomEvents
{
    public class EventFocusFire : AbstractEvent
    {
        private const float HealthMultiplier = 20;
        private const float DamageTakenMultiplierPerStack = 1.1f; // exponential
        private const float DamagePerStack = 0.01f; // fraction of full health per stack
        private const float DecayDelay = 3;
        private const float DecayInterval = 1;

        /// <summary>
        /// Leftover fraction of full health, smaller than one stack, carried into the next hit so
        /// that small hits still add up.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> progress = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Run.instance.fixedTime of the last counted player hit; decay waits DecayDelay seconds
        /// past it.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> lastDamage = new Dictionary<CharacterBody, float>();
        private readonly Dictionary<CharacterBody, float> nextDecay = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Registered bodies and their current stack counts. Being a key here is what marks a body
        /// as toughened, and each stack is matched by one PermanentDebuff buff.
        /// </summary>
        private readonly Dictionary<CharacterBody, int> stacks = new Dictionary<CharacterBody, int>();

        public override EventTags Tags => EventTags.OnlyAffectsMonsters;

        public override bool LoadCondition() => true;
        public override bool Condition(List<AbstractEvent> activeOtherEvents) => true;

        public override string GetEventConfigName() => "FocusFire";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_FOCUS_FIRE");
        public override string GetDescription() => "Monsters have twenty times their health, but take more and more damage the more they are hurt. This wears off if they aren't hurt for 3 seconds.";
        public override string GetPopupDescription() => "Monsters are tough, but take more damage the more you hit them.";
        public override string GetConditionDescription() => "";
        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive() || Run.instance == null)
                return;

            float time = Run.instance.fixedTime;
            // The keys are copied so the loop can write stacks[body] while walking them. Destroyed
            // bodies stay as keys and are skipped by the null check.
            foreach (CharacterBody body in new List<CharacterBody>(stacks.Keys))
            {
                int stack = stacks[body];
                if (body == null || stack <= 0) continue;
                // With DecayDelay 3 and DecayInterval 1, a body last hit at 10.0 s loses its first
                // stack at 13.0 s and the next at 14.0 s, unless a new hit moves lastDamage
                // forward.
                if (time < lastDamage.GetValueOrDefault(body) + DecayDelay) continue;
                if (time < nextDecay.GetValueOrDefault(body)) continue;

                // The 0.05 s floor keeps a zero interval from removing a stack on every fixed
                // update.
                nextDecay[body] = time + Mathf.Max(0.05f, DecayInterval);
                stacks[body] = stack - 1;
                body.RemoveUnmanagedBuff(DLC1Content.Buffs.PermanentDebuff, 1);
            }
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (!NetworkServer.active || !IsActive())
                return;

            Toughen(body);
        }

        private static bool IsMonster(CharacterBody body)
            => body != null && body.teamComponent.teamIndex != TeamIndex.Player && body.teamComponent.teamIndex != TeamIndex.Neutral;

        private void Toughen(CharacterBody body)
        {
            // The ContainsKey check makes repeat calls from Start and onBodyStartGlobal harmless,
            // so a body never gets its BoostHp twice.
            if (!IsMonster(body) || body.inventory == null || stacks.ContainsKey(body))
                return;

            stacks[body] = 0;
            // Ten BoostHp stacks per extra multiple of health: (20 - 1) * 10 = 190.
            int boostHpStacks = Mathf.RoundToInt((HealthMultiplier - 1f) * 10f);
            if (boostHpStacks > 0)
                EventLoot.GetInventory(this, body).GiveTemporaryItem(RoR2Content.Items.BoostHp.itemIndex, boostHpStacks);
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            CharacterBody victim = self.body;
            if (!NetworkServer.active || !IsActive() || damageInfo == null || victim == null
                || !stacks.TryGetValue(victim, out int stack))
            {
                orig(self, damageInfo);
                return;
            }

            // The unscaled damage is kept so stacks are counted from the hit's base size, not from
            // the boosted amount.
            float damage = damageInfo.damage;
            // Each stack multiplies damage by 1.1, so 10 stacks give 1.1^10 ≈ 2.59 times damage.
            // The Max keeps the per-stack factor from ever shrinking damage.
            damageInfo.damage *= Mathf.Pow(Mathf.Max(1f, DamageTakenMultiplierPerStack), stack);
            orig(self, damageInfo);

            CharacterBody attacker = damageInfo.attacker != null ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            // Only hits from player-team bodies that the victim survives count toward stacks. The
            // zero check guards the division below.
            if (damageInfo.rejected || attacker == null || attacker.teamComponent.teamIndex != TeamIndex.Player
                || !self.alive || self.fullCombinedHealth <= 0)
                return;

            lastDamage[victim] = Run.instance.fixedTime;
            // Example: 250 damage against 10000 full combined health with nothing carried gives
            // 0.025, which is 2 stacks of 0.01, with 0.005 kept in progress for the next hit.
            float damageFraction = damage / self.fullCombinedHealth + progress.GetValueOrDefault(victim);
            float stackSize = Mathf.Max(0.0001f, DamagePerStack);
            int newStacks = Mathf.FloorToInt(damageFraction / stackSize);
            progress[victim] = damageFraction - newStacks * stackSize;
            if (newStacks > 0)
            {
                stacks[victim] = stack + newStacks;
                victim.AddUnmanagedBuff(DLC1Content.Buffs.PermanentDebuff, newStacks);
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            stacks.Clear();
            progress.Clear();
            lastDamage.Clear();
            nextDecay.Clear();

            // Bodies already alive when the event begins are registered here; later ones come
            // through onBodyStartGlobal.
            foreach (var body in CharacterBody.readOnlyInstancesList)
                Toughen(body);
        }

        public override void Stop()
        {
            foreach (var (body, stack) in stacks)
            {
                // Skips destroyed bodies and zero counts; every other body loses exactly the
                // PermanentDebuff stacks this event added.
                if (body != null && stack > 0)
                    body.RemoveUnmanagedBuff(DLC1Content.Buffs.PermanentDebuff, stack);
            }
            stacks.Clear();
            progress.Clear();
            lastDamage.Clear();
            nextDecay.Clear();

            // Counterpart to the EventLoot.GetInventory(this, ...) calls in Toughen that handed
            // out the temporary BoostHp items.
            EventLoot.Clear(this);
        }
    }
}
