/*
 * A random event that, while active on the server, turns non-player monsters into elites with one
 * to three random aspects, scales monster spawn credits by SpawnRate, and gives each player a
 * temporary Wake of Vultures. Start builds the weighted aspect pool that MakeElite and PickAspect
 * draw from, then equips living players, converts monsters already alive and scales the current
 * Simulacrum wave. The hooks handle bodies spawned later and director credit income. Stop nulls
 * the pool, which makes MakeElite return early, and undoes the loot and wave scaling.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents {
    public class EventEliteSurge : AbstractEvent {
        /// <summary>
        /// Multiplies both the director's credit income and a Simulacrum wave's credits, so 0.75
        /// leaves three quarters of the usual spawn budget.
        /// </summary>
        private const float SpawnRate = 0.75f;
        private const float EliteChance = 1f;
        private static readonly float[] GainedEliteWeights = {
            1f, // 1 extra elite aspect
            0.25f, // 2 extra elite aspects
            0.05f, // 3 extra elite aspects
        };

        /// <summary>
        /// Built by Start and set to null by Stop; while it is null or empty, MakeElite changes
        /// nothing.
        /// </summary>
        private WeightedSelection<EquipmentDef> aspects;
        // The Simulacrum wave whose credits Start scaled, so Stop can scale them back.
        private InfiniteTowerWaveController scaledWave;

        public override EventTags Tags {
            get {
                return EventTags.OnlyAffectsMonsters | EventTags.MakesMonstersElite;
            }
        }

        public override bool LoadCondition() {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents) {
            // The event can only be chosen when at least one elite aspect is currently available.
            return GetAspects().Count > 0;
        }

        public override string GetEventConfigName() {
            return "EliteSurge";
        }

        public override string GetAnnouncement() {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_ELITE_SURGE");
        }

        public override string GetDescription() {
            return "Every monster gets one or more random elite types, without an elite's extra health and damage. " +
                "A quarter fewer monsters spawn, and every player gets a Wake of Vultures."
                ;
        }

        public override string GetPopupDescription() {
            return "Every monster is an elite. You get a Wake of Vultures.";
        }

        public override string GetConditionDescription() {
            return "";
        }

        protected override void AddConfig(ConfigFile config) {}

        public override void Preload() {}

        public override void Hook() {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            // The first hook handles bodies that spawn after Start, and the second scales the
            // credits the director earns.
            On.RoR2.CombatDirector.DirectorMoneyWave.Update += DirectorMoneyWave_Update;
        }

        /// <summary>
        /// Each aspect is weighted by the inverse of its tier's cost multiplier, so cheaper elites
        /// come up more often: an aspect whose tier costs 6 is six times as likely as one whose
        /// tier costs 36.
        /// </summary>
        private static WeightedSelection<EquipmentDef> GetAspects() {
            Dictionary<EquipmentDef, float> aspects = new();
            foreach (CombatDirector.EliteTierDef tier in CombatDirector.eliteTiers) {
                // Only tiers with a multiplier above 1 count, and an aspect listed in several
                // tiers keeps its highest multiplier.
                if (tier != null && tier.eliteTypes != null && tier.costMultiplier > 1) {
                    foreach (EliteDef eliteDef in tier.eliteTypes) {
                        if (eliteDef != null && eliteDef.eliteEquipmentDef != null && eliteDef.IsAvailable()) {
                            aspects[eliteDef.eliteEquipmentDef] = Mathf.Max(aspects.GetValueOrDefault(eliteDef.eliteEquipmentDef), tier.costMultiplier);
                        }
                    }
                }
            }
            // Void and Lunar aspects get a fixed cost that replaces any value taken from the
            // tiers.
            foreach (EliteDef eliteDef in new EliteDef[] { DLC1Content.Elites.Void, RoR2Content.Elites.Lunar }) {
                if (eliteDef != null && eliteDef.eliteEquipmentDef != null && eliteDef.IsAvailable()) {
                    aspects[eliteDef.eliteEquipmentDef] = CombatDirector.baseEliteCostMultiplier * 6;
                }
            }

            WeightedSelection<EquipmentDef> selection = new(8);
            foreach (var (aspect, cost) in aspects) {
                selection.AddChoice(aspect, 1 / cost);
            }
            return selection;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body) {
            // Player bodies get the item only on the server while the event is active; every other
            // body goes to MakeElite, which repeats those checks itself.
            if (NetworkServer.active && IsActive() && body.isPlayerControlled) {
                GiveWakeOfVultures(body);
            } else {
                MakeElite(body);
            }
        }
        private void MakeElite(CharacterBody body) {
            if (!NetworkServer.active || !IsActive()) return;
            if (body == null) return;
            if (aspects == null || aspects.Count == 0) return;
            if (body.master == null) return;
            if (body.inventory == null) return;
            if (body.teamComponent.teamIndex == TeamIndex.Player) return;
            if (body.teamComponent.teamIndex == TeamIndex.Neutral) return;
            if (RoR2Application.rng.nextNormalizedFloat >= EliteChance) return;

            // The weights give one extra aspect with chance 1/1.3, about 77%, two about 19%, and
            // three about 4%.
            WeightedSelection<int> selection = new(8);
            for (int i = 0; i < GainedEliteWeights.Length; i++) {
                selection.AddChoice(1 + i, Mathf.Max(0, GainedEliteWeights[i]));
            }
            if (selection.totalWeight <= 0) {
                return;
            }

            // Seeding this with an aspect the body already wears stops it from being rolled again,
            // and it also sends every new aspect to the buff branch.
            HashSet<EquipmentDef> held = new();
            EquipmentDef equipmentDef = EquipmentCatalog.GetEquipmentDef(body.inventory.currentEquipmentIndex);
            if (equipmentDef != null && EliteCatalog.GetEliteDefFromEquipmentIndex(equipmentDef.equipmentIndex) != null) {
                held.Add(equipmentDef);
            }

            int count = selection.Evaluate(RoR2Application.rng.nextNormalizedFloat);
            for (int i = 0; i < count; i++) {
                EquipmentDef aspect = PickAspect(held);
                // A null means every aspect in the pool is already held, so no more can be added.
                if (aspect == null) return;
                // The first new aspect takes the equipment slot; any further ones only add their
                // passive buff.
                if (held.Count == 0) {
                    EquipmentLocation location = body.inventory.activeEquipmentLocation;
                    body.inventory.SetEquipmentIndex(aspect.equipmentIndex, ref location);
                } else if (aspect.passiveBuffDef != null) {
                    body.AddBuff(aspect.passiveBuffDef);
                }
                held.Add(aspect);
            }
        }

        private void GiveWakeOfVultures(CharacterBody body) {
            if (body.inventory == null) {
                return;
            }

            var temporaryInventory = EventLoot.GetInventory(this, body);
            // The check keeps a respawning or re-entering player from receiving a second copy
            // while the event lasts.
            if (temporaryInventory.temporaryItems.ContainsKey(RoR2Content.Items.HeadHunter.itemIndex)) {
                return;
            }

            temporaryInventory.GiveTemporaryItem(RoR2Content.Items.HeadHunter.itemIndex, 1);
            // Launches an item orb from four units above the body's core toward the player.
            ItemOrb.Fly(body.corePosition + Vector3.up * 4, body.gameObject, RoR2Content.Items.HeadHunter.itemIndex);
        }

        /// <summary>
        /// Rebuilds the pool without held aspects, keeping their original weights, so one body
        /// never gets the same aspect twice.
        /// </summary>
        private EquipmentDef PickAspect(HashSet<EquipmentDef> held) {
            WeightedSelection<EquipmentDef> selection = new(8);
            for (int i = 0; i < aspects.Count; i++) {
                var choice = aspects.GetChoice(i);
                if (!held.Contains(choice.value)) {
                    selection.AddChoice(choice);
                }
            }
            return selection.Count <= 0 ? null : selection.Evaluate(RoR2Application.rng.nextNormalizedFloat);
        }

        private float DirectorMoneyWave_Update(On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update orig, CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient) {
            // The original update runs first so the director's own accounting is unchanged, and
            // only the returned amount is scaled: 10 credits become 7.5.
            float originalAmount = orig.Invoke(self, deltaTime, difficultyCoefficient);
            if (!NetworkServer.active) return originalAmount;
            if (!IsActive()) return originalAmount;
            return originalAmount * Mathf.Max(0, SpawnRate);
        }

        public override void Prepare() {}

        public override void Start(List<AbstractEvent> activeOtherEvents) {
            aspects = GetAspects();

            foreach (CharacterBody body in Helper.GetLivingPlayerBodies()) {
                GiveWakeOfVultures(body);
            }

            // Iterates over a copy, so changes to the live instance list during the loop can't
            // disturb the enumeration.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList()) {
                if (body == null) continue;
                if (body.healthComponent == null) continue;
                if (!body.healthComponent.alive) continue;
                if (body.isPlayerControlled) continue;
                MakeElite(body);
            }

            if (Run.instance is InfiniteTowerRun infiniteTower && infiniteTower.waveController != null) {
                float multiplier = Mathf.Max(0, SpawnRate);
                // A wave that is already running would keep its full budget, so its totals are
                // scaled once here rather than through the director hook.
                infiniteTower.waveController.totalWaveCredits *= multiplier;
                infiniteTower.waveController.creditsPerSecond *= multiplier;
                scaledWave = infiniteTower.waveController;
            }
        }

        public override void Stop() {
            // Clearing the pool first makes any later body-start call return from MakeElite
            // without adding aspects.
            aspects = null;
            EventLoot.Clear(this);
            Helper.RestoreWaveCredits(ref scaledWave, SpawnRate);
        }
    }
}
