/*
 * Cuts living players' maximum health to a tenth when the event starts. It then grows back along
 * an exponential curve, reaching normal at the midpoint and ten times normal at the end. Every
 * half second the fixed-update handler asks MaxHealthFactor for the current multiplier, and
 * SetMaxHealth turns it into PermanentCurse stacks below 1 and temporary BoostHp items above 1.
 * The curses dictionary remembers how many curse stacks this event added to each body, so later
 * updates and Stop change only that share. While the factor is below 1, the transform hook stops
 * players' FragileDamageBonus from being transformed.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using System.Linq;

namespace RandomEvents
{
    public class EventFromTheBrink : AbstractEvent
    {
        /// <summary>How often players are re-evaluated.</summary>
        private const float UpdateInterval = 0.5f;

        /// <summary>Maximum health multiplier at the start and at the end of the event.</summary>
        private const float StartMaxHealth = 0.1f;
        private const float EndMaxHealth = 10.0f;
        /// <summary>Fraction of the event at which players are back to their own maximum health.</summary>
        private const float FullHealthShare = 0.5f;
        /// <summary>Duration used in the Simulacrum instead of the event duration.</summary>
        private const float SimulacrumGrowDuration = 60f;

        /// <summary>
        /// Curse stacks this event has added to each body, as distinct from curses that came from
        /// other sources.
        /// </summary>
        private readonly Dictionary<CharacterBody, int> curses = new Dictionary<CharacterBody, int>();

        private float startTime;
        private float updateTimer;

        public override EventTags Tags => EventTags.DrainsPlayerHealth;
        public override EventTags ExcludedTags => EventTags.DrainsPlayerHealth;

        public override bool LoadCondition() => true;
        public override bool Condition(List<AbstractEvent> activeOtherEvents) => true;

        public override string GetEventConfigName() => "FromTheBrink";
        public override string GetAnnouncement() => Language.GetStringFormatted("ANNOUNCE_EVENT_FROM_THE_BRINK");
        public override string GetDescription() => "Everyone drops to 10% of their maximum health, which grows back to 100% halfway through the event and to 1000% by its end.";
        public override string GetPopupDescription() => "Almost no health, but your maximum health keeps growing.";
        public override string GetConditionDescription() => "";
        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
            On.RoR2.Inventory.ItemTransformation.TryTransform += ItemTransformation_TryTransform;
        }

        /// <summary>
        /// Below the midpoint the factor climbs from 0.1 to 1, and after it from 1 to 10; each half
        /// grows by the same ratio per unit of time. With a 100 s duration the factor is 0.1 at 0
        /// s, about 0.32 at 25 s, 1 at 50 s, about 3.16 at 75 s and 10 at 100 s.
        /// </summary>
        private float MaxHealthFactor()
        {
            float from = Mathf.Max(0.001f, StartMaxHealth);
            float to = Mathf.Max(0.001f, EndMaxHealth);
            // In Simulacrum runs the curve spans SimulacrumGrowDuration. Elsewhere it spans the
            // configured event duration, treated as at least one second.
            float duration = Run.instance is InfiniteTowerRun ? SimulacrumGrowDuration : ModConfig.EventDuration.Value;
            float share = Mathf.Clamp01((Time.fixedTime - startTime) / Mathf.Max(1f, duration));
            float half = Mathf.Clamp(FullHealthShare, 0.01f, 0.99f);
            if (share < half)
                return from * Mathf.Pow(1f / from, share / half);
            return Mathf.Pow(to, (share - half) / (1f - half));
        }

        private bool ItemTransformation_TryTransform(On.RoR2.Inventory.ItemTransformation.orig_TryTransform orig, ref Inventory.ItemTransformation self, Inventory inventory, out Inventory.ItemTransformation.TryTransformResult result)
        {
            if (NetworkServer.active && IsActive() && self.originalItemIndex == DLC1Content.Items.FragileDamageBonus.itemIndex
                && inventory != null && inventory.TryGetComponent(out CharacterMaster master) && master.playerCharacterMasterController != null
                && MaxHealthFactor() < 1f)
            {
                // Returning false with an empty result reports the transformation as not done.
                result = new Inventory.ItemTransformation.TryTransformResult();
                return false;
            }

            return orig(ref self, inventory, out result);
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive())
                return;

            // Counts down by fixed steps so that players are updated once per UpdateInterval
            // rather than on every fixed update.
            updateTimer -= Time.fixedDeltaTime;
            if (updateTimer > 0)
                return;
            updateTimer = UpdateInterval;

            float factor = MaxHealthFactor();
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies())
                SetMaxHealth(body, factor);
        }

        private void SetMaxHealth(CharacterBody body, float factor)
        {
            // Stacks added earlier are discounted, so that curses from other sources are kept.
            curses.TryGetValue(body, out int previous);
            // The body's current curse count minus what this event added; this can drop below zero
            // if other sources removed curses.
            int others = body.GetBuffCount(RoR2Content.Buffs.PermanentCurse) - previous;
            // Chosen so that 1 + 0.01 * (others + wanted) equals (1 + 0.01 * others) / factor,
            // scaling the curse term by exactly 1/factor over what other sources gave. Example: no
            // other curses and factor 0.1 give 900 stacks; 50 others and factor 0.5 give 150.
            int wanted = factor < 1f ? Mathf.RoundToInt((1f + others * 0.01f) * (1f / factor - 1f) / 0.01f) : 0;
            // Buff counts are rewritten only when the target changes, so most ticks leave them
            // alone.
            if (wanted != previous)
            {
                body.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, Math.Max(0, others + wanted));
                curses[body] = wanted;
            }

            // Temporary BoostHp from EventLoot carries the growth above normal health. Both
            // branches move the count to the target by the difference only.
            TemporaryInventory inventory = EventLoot.GetInventory(this, body);
            inventory.temporaryItems.TryGetValue(RoR2Content.Items.BoostHp.itemIndex, out int current);
            // Ten BoostHp per extra multiple of health: factor 2 gives 10 items and factor 10
            // gives 90.
            int wantedHealth = factor > 1f ? Mathf.RoundToInt((factor - 1f) * EndMaxHealth) : 0;
            if (wantedHealth > current)
                inventory.GiveTemporaryItem(RoR2Content.Items.BoostHp.itemIndex, wantedHealth - current);
            else if (wantedHealth < current)
                inventory.RemoveTemporaryItem(RoR2Content.Items.BoostHp.itemIndex, current - wantedHealth);
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            curses.Clear();
            // MaxHealthFactor measures elapsed time from this Time.fixedTime value.
            startTime = Time.fixedTime;
            updateTimer = UpdateInterval;

            // Applies the starting tenth at once instead of waiting for the first tick.
            float factor = MaxHealthFactor();
            foreach (CharacterBody body in Helper.GetLivingPlayerBodies())
                SetMaxHealth(body, factor);
        }

        public override void Stop()
        {
            foreach (var (body, wanted) in curses)
            {
                if (body != null)
                    body.SetBuffCount(RoR2Content.Buffs.PermanentCurse.buffIndex, Math.Max(0, body.GetBuffCount(RoR2Content.Buffs.PermanentCurse) - wanted));
            }
            curses.Clear();

            // Counterpart to the EventLoot.GetInventory(this, ...) calls in SetMaxHealth that gave
            // the BoostHp items.
            EventLoot.Clear(this);
        }
    }
}
