/*
 * On the server, each connected player with an inventory is lent the array built by Restack; Stop
 * returns the originals through ItemSwap. For every tier that allows restacking, Restack pools the
 * player's held items of that tier into a single randomly picked held item of the tier. The event
 * can start only on a stage whose teleporter has not started or charged. It is also blocked in an
 * InfiniteTowerRun, inside a void fields cell and during a boss fight.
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
    /// Like a Shrine of Order on every player, where each tier's items that may be restacked become one random item of the tier together.
    /// </summary>
    public class EventShrineOfOrder : AbstractEvent
    {
        private readonly ItemSwap itemSwap = new();

        public override EventTags Tags => EventTags.SwapsOrSharesItems;
        public override EventTags ExcludedTags => EventTags.SwapsOrSharesItems;
        public override bool SuppressesHereticTransformation => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            var teleporter = TeleporterInteraction.instance;
            if (Helper.IsBossFight() || Run.instance is InfiniteTowerRun || Helper.TryGetVoidFieldsCell(out _) || teleporter == null || teleporter.isIdleToCharging || teleporter.isCharging || teleporter.isCharged)
            {
                return false;
            }

            return true;
        }

        public override string? GetEventConfigName()
        {
            return "ShrineOfOrder";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_SHRINE_OF_ORDER");
        }

        public override string GetDescription()
        {
            return "Every player's items are restacked as by a Shrine of Order: within each tier, all items become one of them. Everyone gets their own items back when the event ends.";
        }

        public override string GetPopupDescription()
        {
            return "Your items are restacked for a while.";
        }

        public override string GetConditionDescription()
        {
            return "On a stage with a teleporter, before it is activated. Not in the Simulacrum or during a boss fight.";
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

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            foreach (PlayerCharacterMasterController playerController in PlayerCharacterMasterController.instances)
            {
                if (NetworkServer.active && playerController.isConnected && playerController.master != null && playerController.master.inventory != null)
                {
                    itemSwap.Lend(playerController.master, Restack(ItemSwap.GetItems(playerController.master.inventory)));
                }
            }
        }

        public override void Stop()
        {
            itemSwap.Return();
        }

        private static int[] Restack(int[] items)
        {
            // Working on a clone leaves items in non-restackable tiers, and tagged items, at their
            // counts.
            var result = (int[])items.Clone();
            foreach (ItemTierDef tierDef in ItemTierCatalog.allItemTierDefs)
            {
                if (tierDef == null || !tierDef.canRestack)
                {
                    continue;
                }

                List<int> tierItems = Enumerable.Range(0, items.Length)
                    .Where(i => items[i] > 0)
                    .Where(i =>
                    {
                        ItemDef? itemDef = ItemCatalog.GetItemDef((ItemIndex)i);
                        // Items tagged OnStageBeginEffect or InteractableRelated are left out of
                        // pooling.
                        return itemDef != null && itemDef.tier == tierDef.tier && itemDef.DoesNotContainTag(ItemTag.OnStageBeginEffect) && itemDef.DoesNotContainTag(ItemTag.InteractableRelated);
                    })
                    .ToList();
                // A tier with fewer than two held kinds would restack onto itself.
                if (tierItems.Count < 2)
                {
                    continue; // Already fine.
                }

                int total = 0;
                foreach (int index in tierItems)
                {
                    total += result[index];
                    result[index] = 0;
                }

                // The pick is among held items of the tier, so the total lands on something the
                // player already owns. For example, whites 3 A, 2 B and 1 C become 6 of one of A,
                // B or C.
                result[tierItems[RoR2Application.rng.RangeInt(0, tierItems.Count)]] = total;
            }

            return result;
        }
    }
}
