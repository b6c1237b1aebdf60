/*
 * Adds mimics to the monster spawn pool while the event runs and makes each one drop its chest
 * disguise as soon as it enters its idle state. Start copies the current pool into a new weighted
 * selection, adds a mimic card weighted to make up the set share, and passes it to
 * MonsterPool.Replace. Stop gives the pool back through MonsterPool.Restore. Condition and Start
 * both get the card from GetSpawnCard, which caches it once the mimic master prefab is found.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    /// <summary>
    /// Adds mimics to the monster spawns, which drop their disguise and hunt the players at once.
    /// </summary>
    public class EventChestMimics : AbstractEvent
    {
        // Fraction of spawns that end up as mimics.
        private const float MimicShare = 0.25f;

        /// <summary>
        /// Built on the first lookup that finds the prefab and reused after that; it stays null
        /// while the prefab is missing, so each call looks again.
        /// </summary>
        private CharacterSpawnCard spawnCard;

        public override EventTags Tags
        {
            get
            {
                return EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns;
            }
        }

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // Needs both a non-empty pool to mix into and a card that can be built, since Start
            // adds to the existing choices rather than replacing them.
            return !Helper.IsBossFight()
                && DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4)
                && MonsterPool.GetChoices().Count > 0 && GetSpawnCard() != null;
        }

        public override string GetEventConfigName()
        {
            return "ChestMimics";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_CHEST_MIMICS");
        }

        public override string GetDescription()
        {
            return "Mimics join the monsters, about a quarter of them, and hunt the players right away.";
        }

        public override string GetPopupDescription()
        {
            return "Mimics are on the hunt! Don't let them swallow you.";
        }

        public override string GetConditionDescription()
        {
            return "Hallowed Concepts is enabled. Not during a boss fight.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            // Hooked for good; the handler checks IsActive itself, so between events mimics keep
            // their disguise.
            On.EntityStates.Mimic.Chest.Idle.OnEnter += Idle_OnEnter;
        }

        private CharacterSpawnCard GetSpawnCard()
        {
            if (spawnCard == null)
            {
                GameObject masterPrefab = MasterCatalog.FindMasterPrefab("MimicMaster");
                // With no mimic master there is no card, which makes Condition false and Start
                // return early.
                if (masterPrefab == null)
                {
                    return null;
                }
                spawnCard = ScriptableObject.CreateInstance<CharacterSpawnCard>();
                spawnCard.name = "cscMimic";
                spawnCard.prefab = masterPrefab;
                spawnCard.sendOverNetwork = true;
                spawnCard.hullSize = HullClassification.Golem;
                spawnCard.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
                spawnCard.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
                spawnCard.directorCreditCost = 60;
            }
            return spawnCard;
        }

        private void Idle_OnEnter(On.EntityStates.Mimic.Chest.Idle.orig_OnEnter orig, EntityStates.Mimic.Chest.Idle self)
        {
            orig.Invoke(self);
            // The original OnEnter runs first, so the idle state is fully set up before it is
            // forced out; mimics on the player team keep their disguise.
            if (!NetworkServer.active || !IsActive() || self.characterBody == null || self.characterBody.teamComponent.teamIndex == TeamIndex.Player)
            {
                return;
            }
            // Dashing out from nowhere, which is the whole point of the mimic.
            if (self.characterBody.TryGetComponent(out MimicController controller))
            {
                controller.ForceUndisguiseStateServer();
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Artifact forbids swapping monster types.
            if (RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.SingleMonsterType))
            {
                return;
            }
            List<WeightedSelection<DirectorCard>.ChoiceInfo> choices = MonsterPool.GetChoices();
            // Capping the share below 1 keeps the divisor in the weight formula at 0.05 or more,
            // so it can never be zero or negative.
            float share = Mathf.Clamp(MimicShare, 0f, 0.95f);
            float totalWeight = choices.Sum(choice => choice.weight);
            // With a total weight of 30 and a share of 0.25, the mimic weight is 30 × 0.25 / 0.75
            // = 10, so mimics hold 10 of 40, exactly a quarter.
            if (totalWeight <= 0f || share <= 0f || GetSpawnCard() == null)
            {
                return;
            }
            // Enough weight to make up the share itself, rather than tilting the director.
            float mimicWeight = totalWeight * share / (1f - share);
            // A fresh selection, so the existing choices are copied in with their weights rather
            // than edited in place.
            WeightedSelection<DirectorCard> pool = new WeightedSelection<DirectorCard>(8);
            foreach (WeightedSelection<DirectorCard>.ChoiceInfo choice in choices)
            {
                pool.AddChoice(choice);
            }
            // The odds come from the weight passed here, not from the card's own selectionWeight.
            pool.AddChoice(new DirectorCard
            {
                spawnCard = GetSpawnCard(),
                selectionWeight = 1,
                spawnDistance = DirectorCore.MonsterSpawnDistance.Standard
            }, mimicWeight);
            // Registered under this event, matching the Restore in Stop.
            MonsterPool.Replace(this, pool);
        }

        public override void Stop()
        {
            MonsterPool.Restore(this);
        }
    }
}
