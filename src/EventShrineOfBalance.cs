/*
 * On the server, each connected player with an inventory is lent a new item-count array built by
 * Balance; Stop hands the original items back through ItemSwap. Balance keeps one copy of each
 * tiered item and turns every further copy into a random candidate. Candidates are items of the
 * listed tiers that are available in the run, swappable for ItemSwap, and free of four excluded
 * tags. The event can start only outside a boss fight, when candidates exist and some player holds
 * two or more of a tiered item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    /// <summary>
    /// Every player keeps one of each item and gets the rest replaced by random items.
    /// </summary>
    public class EventShrineOfBalance : AbstractEvent
    {
        /// <summary>
        /// Tiers that replacement items may come from.
        /// </summary>
        private static readonly ItemTier[] Tiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.VoidTier1, ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss, ItemTier.FoodTier, ItemTier.AssignedAtRuntime };
        private readonly ItemSwap itemSwap = new();

        public override EventTags Tags => EventTags.SwapsOrSharesItems;
        public override EventTags ExcludedTags => EventTags.SwapsOrSharesItems;
        public override bool SuppressesHereticTransformation => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // GetCandidates is rebuilt on each check, so the result follows the run's current
            // available items.
            return !Helper.IsBossFight() && GetCandidates().Count > 0 && GetPlayers().Any(master => HasStack(ItemSwap.GetItems(master.inventory)));
        }

        public override string? GetEventConfigName()
        {
            return "ShrineOfBalance";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_SHRINE_OF_BALANCE");
        }

        public override string GetDescription()
        {
            return "Every player keeps one of each item. Each item beyond that turns into a random item they don't have yet, white, green, red, boss, food or Hallowed. Everyone gets their own items back when the event ends.";
        }

        public override string GetPopupDescription()
        {
            return "Your item stacks are spread out for a while.";
        }

        public override string GetConditionDescription()
        {
            return "Not during a boss fight. A player has two or more of an item.";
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

        private static IEnumerable<CharacterMaster> GetPlayers()
        {
            return PlayerCharacterMasterController.instances
                .Where(pc => pc.isConnected && pc.master != null && pc.master.inventory != null)
                .Select(pc => pc.master);
        }

        private static bool HasStack(int[] items)
        {
            for (int index = 0; index < items.Length; index++)
            {
                // Only stacks above 1 count, and NoTier items never do.
                ItemDef? itemDef = items[index] > 1 ? ItemCatalog.GetItemDef((ItemIndex)index) : null;
                if (itemDef != null && itemDef.tier != ItemTier.NoTier)
                {
                    return true;
                }
            }

            return false;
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
            // Nothing is lent on a client or when the run offers no candidates.
            if (candidates.Count == 0 || !NetworkServer.active)
            {
                return;
            }

            foreach (CharacterMaster master in GetPlayers())
            {
                itemSwap.Lend(master, Balance(master.inventory, ItemSwap.GetItems(master.inventory), candidates));
            }
        }

        public override void Stop()
        {
            itemSwap.Return();
        }

        private static int[] Balance(Inventory inventory, int[] items, List<ItemIndex> candidates)
        {
            var result = new int[items.Length];
            // Preferred holds candidates the player has none of. Each draw removes its pick, so
            // extra copies spread over distinct new items until the list runs out; after that, any
            // candidate can be drawn again.
            List<ItemIndex> preferred = candidates.Where(candidate => inventory.GetItemCountEffective(candidate) <= 0).ToList();
            for (int index = 0; index < items.Length; index++)
            {
                if (items[index] <= 0)
                {
                    continue;
                }

                ItemDef? itemDef = ItemCatalog.GetItemDef((ItemIndex)index);
                // NoTier items are copied whole and never split.
                if (itemDef == null || itemDef.tier == ItemTier.NoTier)
                {
                    result[index] += items[index];
                }
                else
                {
                    // Example: 3 of item A keeps 1 of A. The two further copies might become 1 of
                    // B and 1 of C, with B and C then removed from preferred.
                    result[index] += 1;
                    for (int stack = 1; stack < items[index]; stack++)
                    {
                        List<ItemIndex> pool = preferred.Count > 0 ? preferred : candidates;
                        // This happens only when there are no candidates; the extra copy then
                        // stays on its own item.
                        if (pool.Count == 0)
                        {
                            result[index] += 1;
                            continue;
                        }

                        ItemIndex target = pool[RoR2Application.rng.RangeInt(0, pool.Count)];
                        preferred.Remove(target);
                        // Accumulates with +=, because a fallback draw may land on an item that
                        // already has a count.
                        result[(int)target] += 1;
                    }
                }
            }

            return result;
        }
    }
}
