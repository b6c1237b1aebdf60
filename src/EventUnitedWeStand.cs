/*
 * Lets living players who stand near each other share all their items while the event is active.
 * Every half second on the server, the players are grouped into clusters by chained proximity, and
 * each member is given the summed items of the other members. shared records what has been added
 * to each master so far. Apply gives only the difference between the newly wanted counts and that
 * record, so repeated updates do not pile up, and leaving a cluster takes the items back. Stop
 * removes every shared item. A hook on void infection keeps void items a player holds only through
 * sharing from converting that player's own items.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventUnitedWeStand : AbstractEvent
    {
        public override EventTags Tags => EventTags.SwapsOrSharesItems;
        public override EventTags ExcludedTags => EventTags.SwapsOrSharesItems;

        /// <summary>
        /// Seconds between two sharing updates.
        /// </summary>
        private const float UpdateInterval = 0.5f;
        /// <summary>
        /// Maximum distance between two players for them to be linked in one cluster; compared
        /// squared.
        /// </summary>
        private const float ShareDistance = 10f;

        /// <summary>
        /// Per master, the item counts currently added through sharing, indexed by ItemIndex.
        /// </summary>
        private readonly Dictionary<CharacterMaster, int[]> shared = new Dictionary<CharacterMaster, int[]>();
        private float updateTimer;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return Helper.GetLivingPlayerBodies().Count >= 2;
        }

        public override string GetEventConfigName()
        {
            return "UnitedWeStand";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_UNITED_WE_STAND");
        }

        public override string GetDescription()
        {
            return "Players close to each other share all their items.";
        }

        public override string GetPopupDescription()
        {
            return "Stay close to share all your items!";
        }

        public override string GetConditionDescription()
        {
            return "At least two players are alive.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
            // The infection hook runs for every inventory and only changes behaviour while this
            // event is active.
            On.RoR2.Items.ContagiousItemManager.StepInventoryInfection += ContagiousItemManager_StepInventoryInfection;
        }

        private bool ContagiousItemManager_StepInventoryInfection(On.RoR2.Items.ContagiousItemManager.orig_StepInventoryInfection orig, Inventory inventory, ItemIndex originalItem, int limit, bool isForced)
        {
            // A null inventory returns false without calling the original method.
            if (inventory == null)
                return false;

            // Void items that a player only holds through sharing don't infect their own items.
            if (!isForced && NetworkServer.active && IsActive() && inventory != null
                && inventory.TryGetComponent(out CharacterMaster master) && shared.TryGetValue(master, out int[] items))
            {
                ItemIndex transformed = RoR2.Items.ContagiousItemManager.GetTransformedItemIndex(originalItem);

                // Example: effective count of the void item 2 with 2 shared gives 0, so infection
                // is skipped; an effective count of 3 means the player owns one, so infection
                // proceeds.
                if (transformed != ItemIndex.None && items[(int)transformed] > 0 && inventory.GetItemCountEffective(transformed) - items[(int)transformed] <= 0)
                    return false;
            }

            return orig(inventory, originalItem, limit, isForced);
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive())
                return;

            // Start sets the timer to 0, so the first fixed update after Start shares at once.
            updateTimer -= Time.fixedDeltaTime;

            if (updateTimer > 0f)
                return;

            updateTimer = UpdateInterval;

            UpdateSharing();
        }

        private void UpdateSharing()
        {
            List<CharacterBody> bodies = Helper.GetLivingPlayerBodies();

            // Counts for every body are taken before any change in this pass, so cluster totals
            // are not affected by the order in which players are processed.
            Dictionary<CharacterBody, int[]> itemCounts = bodies.ToDictionary(body => body, body => ItemSwap.GetItems(body.inventory));

            float distanceSqr = ShareDistance * ShareDistance;

            Dictionary<CharacterMaster, int[]> wanted = new Dictionary<CharacterMaster, int[]>();
            HashSet<CharacterBody> assigned = new HashSet<CharacterBody>();

            // Group the players into clusters: every player within ShareDistance of another
            // member of the cluster belongs to it. Players that have drifted apart no longer
            // share anything.
            foreach (CharacterBody body in bodies)
            {
                if (!assigned.Add(body))
                    continue;

                var cluster = new List<CharacterBody> { body };

                // The cluster grows while it is walked, so players linked through a chain join:
                // with A to B at 8 and B to C at 8 but A to C at 16, all three share.
                for (int i = 0; i < cluster.Count; i++)
                {
                    foreach (CharacterBody candidate in bodies)
                    {
                        if (!assigned.Contains(candidate) && (candidate.corePosition - cluster[i].corePosition).sqrMagnitude <= distanceSqr)
                        {
                            assigned.Add(candidate);
                            cluster.Add(candidate);
                        }
                    }
                }

                // A lone player gets no wanted entry, which removes whatever was shared with them
                // before.
                if (cluster.Count < 2)
                    continue;

                int[] total = new int[ItemCatalog.itemCount];

                foreach (CharacterBody member in cluster)
                {
                    int[] counts = itemCounts[member];

                    for (int id = 0; id < total.Length; id++)
                        total[id] += counts[id];
                }

                foreach (CharacterBody member in cluster)
                {
                    int[] items = itemCounts[member];

                    // Example: A holds 2 Syringe and B holds 1, so the total is 3; A wants 1 extra
                    // and B wants 2.
                    wanted[member.master] = total.Select((count, i) => count - items[i]).ToArray();
                }
            }


            // Apply the difference to the current permanent stacks so everyone only ever
            // holds the packages of their own cluster.
            foreach (CharacterMaster master in shared.Keys.Union(wanted.Keys).ToList())
            {
                Apply(master, wanted.TryGetValue(master, out int[] items) ? items : null);
            }
        }

        private void Apply(CharacterMaster master, int[] wantedItems)
        {
            shared.TryGetValue(master, out int[] currentItems);

            if (master != null && master.inventory != null)
            {
                for (int id = 0; id < ItemCatalog.itemCount; id++)
                {
                    // Example: 3 previously shared and 1 now wanted gives a delta of -2, so two
                    // are removed.
                    int delta = (wantedItems != null ? wantedItems[id] : 0) - (currentItems != null ? currentItems[id] : 0);

                    if (delta != 0)
                        master.inventory.GiveItemChanneled((ItemIndex)id, delta);
                }
            }

            // The record is updated even when the master or its inventory is gone, so a missing
            // master's entry is still removed.
            if (wantedItems != null)
                shared[master] = wantedItems;
            else
                shared.Remove(master);
        }

        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            updateTimer = 0f;
        }

        public override void Stop()
        {
            // ToList is needed because Apply removes entries from shared while the loop runs.
            foreach (CharacterMaster master in shared.Keys.ToList())
            {
                Apply(master, null);
            }

            shared.Clear();
        }
    }
}
