/*
 * Turns half of the monster spawn pool into enlarged Lynx Pups while the event runs, on the
 * server. Preload starts loading the pup master prefab, and GetSpawnCard later waits on that
 * handle to build one cached spawn card. Start grows each non-player pup body already alive, then
 * swaps MonsterPool for a copy with the pup card added, unless the single-monster-type artifact is
 * on. The body-start hook grows pups that appear later. The grown set keeps any master from being
 * buffed twice, and Stop restores the pool and empties that set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    public class EventLynxPups : AbstractEvent
    {
        /// <summary>
        /// Target fraction of total spawn weight for the pup card; Start clamps it to 0..0.95 so
        /// the weight formula never divides by zero.
        /// </summary>
        private const float PupShare = 0.5f;

        private AsyncOperationHandle<GameObject> MiniLynxMaster;
        private CharacterSpawnCard spawnCard;
        /// <summary>
        /// Masters already given the growth items, so a body seen by both Start and the body-start
        /// hook is buffed only once.
        /// </summary>
        private readonly HashSet<CharacterMaster> grown = new HashSet<CharacterMaster>();

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns | EventTags.PicksOwnMonsterKinds;
        public override EventTags ExcludedTags => EventTags.PicksOwnMonsterKinds;

        public override bool LoadCondition()
        {
            // always load
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // The pup prefab needs the DLC4 expansion enabled, and there must be a non-empty pool
            // to add to.
            return !Helper.IsBossFight()
                && DLC4Content.DLC4 != null
                && Run.instance != null
                && Run.instance.IsExpansionEnabled(DLC4Content.DLC4)
                && MonsterPool.GetChoices().Count > 0;
        }

        public override string GetEventConfigName()
        {
            return "LynxPups";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_LYNX_PUPS");
        }

        public override string GetDescription()
        {
            return "Half of the monsters are Lynx Pups, bigger and tougher than usual but attacking half as often.";
        }

        public override string GetPopupDescription()
        {
            return "Half the monsters are big, tough Lynx Pups that attack slowly.";
        }

        public override string GetConditionDescription()
        {
            return "Hallowed Concepts is enabled. Not during a boss fight.";
        }

        protected override void AddConfig(ConfigFile config)
        {
            // cannot configure
        }

        public override void Preload()
        {
            MiniLynxMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/MiniLynx/MiniLynxMaster.prefab");
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }

        private CharacterSpawnCard GetSpawnCard()
        {
            // Created once and cached. WaitForCompletion blocks until the Preload handle finishes,
            // so Preload must run first. The Golem hull gives the director a larger body size to
            // place.
            if (spawnCard == null)
            {
                spawnCard = ScriptableObject.CreateInstance<CharacterSpawnCard>();
                spawnCard.name = "cscGiantMiniLynx";
                spawnCard.prefab = MiniLynxMaster.WaitForCompletion();
                spawnCard.sendOverNetwork = true;
                spawnCard.hullSize = HullClassification.Golem;
                spawnCard.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
                spawnCard.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
                spawnCard.directorCreditCost = 10;
            }
            return spawnCard;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (NetworkServer.active && IsActive())
                Grow(body);
        }

        private void Grow(CharacterBody body)
        {
            if (body == null || body.master == null || body.inventory == null || grown.Contains(body.master) || body.teamComponent.teamIndex == TeamIndex.Player)
                return;
            // Any non-player MiniLynxBody qualifies, including pups not spawned from this event's
            // card.
            if (body.bodyIndex != BodyCatalog.FindBodyIndex("MiniLynxBody"))
                return;
            grown.Add(body.master);

            // Without the grown check, a second call would stack another 5 and 50 of these items.
            body.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 5);
            body.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, 50);

            Slowdown.Apply(body, 0.5f, 1f);
        }

        public override void Prepare()
        {
            // nothing to prepare
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            grown.Clear();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
                Grow(body);

            if (RunArtifactManager.instance != null
                && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.SingleMonsterType))
            {
                // grow existing body, but don't mess with single monster artifact
                return;
            }

            var defaultChoices = MonsterPool.GetChoices();
            float pupShare = Mathf.Clamp(PupShare, 0f, 0.95f);
            float defaultWeight = defaultChoices.Sum(choice => choice.weight);
            // An empty or zero-weight pool gives no base to scale the pup weight from, so the pool
            // is left as it is.
            if (defaultWeight <= 0f || pupShare <= 0f)
                return;

            var replacementChoices = new WeightedSelection<DirectorCard>(8);
            foreach (var choice in defaultChoices)
                replacementChoices.AddChoice(choice);
            // The weight w is chosen so that w / (D + w) equals pupShare, using w = D * p / (1 -
            // p). With D = 30 and p = 0.5, w = 30, so pups get 30 of 60 total weight, which is
            // half the picks.
            replacementChoices.AddChoice(new DirectorCard
            {
                spawnCard = GetSpawnCard(),
                selectionWeight = 1,
                spawnDistance = DirectorCore.MonsterSpawnDistance.Standard
            }, defaultWeight * pupShare / (1f - pupShare));

            MonsterPool.Replace(this, replacementChoices);
        }

        public override void Stop()
        {
            // Pups that were already grown keep their items after the pool is restored.
            MonsterPool.Restore(this);

            grown.Clear();
        }
    }
}
