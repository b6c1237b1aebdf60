/*
 * On the server, each connected player with an inventory is lent an array built by Scramble, in
 * which every tiered item stack moves whole onto another random candidate; Stop returns the
 * original items through ItemSwap. Candidates come from the listed tiers, must be available in the
 * run and swappable, and must lack four excluded tags. The event needs only that there is no boss
 * fight and that candidates exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine.Networking;

namespace RandomEvents
{
    /// <summary>
    /// Every item stack of a player turns into another random item.
    /// </summary>
    public class EventShrineOfChaos : AbstractEvent
    {
        /// <summary>
        /// Tiers that stacks may turn into.
        /// </summary>
        private static readonly ItemTier[] Tiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss, ItemTier.FoodTier, ItemTier.AssignedAtRuntime };
        private readonly ItemSwap itemSwap = new();

        public override EventTags Tags => EventTags.SwapsOrSharesItems;
        public override EventTags ExcludedTags => EventTags.SwapsOrSharesItems;
        public override bool SuppressesHereticTransformation => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return !Helper.IsBossFight() && GetCandidates().Count > 0;
        }

        public override string? GetEventConfigName()
        {
            return "ShrineOfChaos";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_SHRINE_OF_CHAOS");
        }

        public override string GetDescription()
        {
            return "Every item stack of each player turns into another random item, white, green, red, boss, food or Hallowed. Everyone gets their own items back when the event ends.";
        }

        public override string GetPopupDescription()
        {
            return "Your items are scrambled for a while.";
        }

        public override string GetConditionDescription()
        {
            return "Not during a boss fight.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
        }

        public override void Prepare()
        {
        }

        private static List<ItemIndex> GetCandidates()
        {
            Run run = Run.instance;
            if (run == null)
            {
                return new();
            }

            return ItemCatalog.allItemDefs
                .Where(itemDef => itemDef != null
                    && Tiers.Contains(itemDef.tier)
                    && run.availableItems.Contains(itemDef.itemIndex)
                    && ItemSwap.IsSwappable(itemDef.itemIndex)
                    && itemDef.DoesNotContainTag(ItemTag.AIBlacklist)
                    && itemDef.DoesNotContainTag(ItemTag.OnStageBeginEffect)
                    && itemDef.DoesNotContainTag(ItemTag.InteractableRelated)
                    && itemDef.DoesNotContainTag(ItemTag.WorldUnique))
                .Select(itemDef => itemDef.itemIndex)
                .ToList();
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            List<ItemIndex> candidates = GetCandidates();
            if (candidates.Count == 0)
            {
                return;
            }

            foreach (PlayerCharacterMasterController playerController in PlayerCharacterMasterController.instances)
            {
                // The server check sits inside the loop, so on a client each player is skipped and
                // nothing is lent.
                if (NetworkServer.active && playerController.isConnected && playerController.master != null && playerController.master.inventory != null)
                {
                    itemSwap.Lend(playerController.master, Scramble(ItemSwap.GetItems(playerController.master.inventory), candidates));
                }
            }
        }

        public override void Stop()
        {
            itemSwap.Return();
        }

        private static int[] Scramble(int[] items, List<ItemIndex> candidates)
        {
            var result = new int[items.Length];
            // Candidates not yet used as a target for this player, so different stacks land on
            // different items while any remain.
            var remaining = new List<ItemIndex>(candidates);
            for (int index = 0; index < items.Length; index++)
            {
                if (items[index] <= 0)
                {
                    continue;
                }

                ItemDef? itemDef = ItemCatalog.GetItemDef((ItemIndex)index);
                // NoTier stacks keep their item and count.
                if (itemDef == null || itemDef.tier == ItemTier.NoTier)
                {
                    result[index] += items[index];
                    continue;
                }

                // A stack is never mapped onto its own item.
                List<ItemIndex> pool = remaining.Where(candidate => (int)candidate != index).ToList();
                if (pool.Count == 0)
                {
                    // Once the unused candidates are spent, any other candidate is allowed, so two
                    // stacks can merge.
                    pool = candidates.Where(candidate => (int)candidate != index).ToList();
                }

                // Reached only when the stack's own item is the sole candidate; the stack then
                // stays as it is.
                if (pool.Count == 0)
                {
                    result[index] += items[index];
                    continue;
                }

                ItemIndex target = pool[RoR2Application.rng.RangeInt(0, pool.Count)];
                remaining.Remove(target);
                // Example with candidates {A, B, C}, 5 of A and 2 of B: A draws from {B, C}, say
                // B, giving B 5 and leaving {A, C}. B then draws, say A, giving A 2.
                result[(int)target] += items[index];
            }

            return result;
        }
    }
}
