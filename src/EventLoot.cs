/*
 * Tracks items that events hand out, so they stay temporary and can be taken back. Items given
 * directly go into a TemporaryInventory component per event and body. Dropped items get a marker
 * component naming the owning event, and the marker is passed on to whatever the droplet creates
 * by holding it in creatingFrom while the original creation code runs. When a marked pickup is
 * granted, players receive the item in the event's temporary inventory, and bodies not on the
 * players' side go through GiveToMonster. Clear removes an event's inventories and destroys its
 * marked objects.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public static class EventLoot
    {
        /// <summary>
        /// One list of temporary inventories per event, with at most one component per body within
        /// a list.
        /// </summary>
        private static readonly Dictionary<AbstractEvent, List<TemporaryInventory>> inventories = new Dictionary<AbstractEvent, List<TemporaryInventory>>();
        /// <summary>
        /// Every live marker across all events; a marker removes itself when its object is
        /// destroyed.
        /// </summary>
        private static readonly List<EventLootMarker> markers = [];

        /// <summary>
        /// Marker of the droplet or picker whose creation code is running, read by the creation
        /// hooks below; null outside those calls.
        /// </summary>
        private static EventLootMarker? creatingFrom;

        private class EventLootMarker : MonoBehaviour
        {
            public AbstractEvent owner = null!;
            public bool monstersCanPickUp;
            public float createdTime;
            /// <summary>
            /// Set once a monster has taken the pickup, so GetPickups and GiveToMonster skip it.
            /// </summary>
            public bool taken;

            void OnDestroy()
            {
                markers.Remove(this);
            }
        }

        public static void Hook()
        {
            On.RoR2.PickupDropletController.CreatePickup += PickupDropletController_CreatePickup;
            On.RoR2.PickupPickerController.SetOptionsFromPickupForCommandArtifact_UniquePickup += PickupPickerController_SetOptionsFromPickupForCommandArtifact;
            On.RoR2.PickupPickerController.CreatePickup_UniquePickup += PickupPickerController_CreatePickup;
            On.RoR2.GenericPickupController.CreatePickup += GenericPickupController_CreatePickup;
            On.RoR2.GenericPickupController.AttemptGrant += GenericPickupController_AttemptGrant;
            if (ModCompatibilityShareSuite.enabled) ModCompatibilityShareSuite.AddPickupEventHandler((pickup, picker) => GetMarker(pickup) == null); // Don't share event items
        }

        public static void Drop(AbstractEvent owner, PickupIndex pickupIndex, Vector3 position, Vector3 velocity, bool monstersCanPickUp = false)
        {
            UniquePickup pickup = new UniquePickup { pickupIndex = pickupIndex, decayValue = 1 };
            PickupDropletController.CreatePickupDroplet(pickup, position, velocity, false);

            // The new droplet is taken to be the last tracked instance; when none is tracked, the
            // drop stays unmarked.
            List<PickupDropletController> created = InstanceTracker.GetInstancesList<PickupDropletController>();
            if (created.Count > 0)
            {
                Mark(created.Last().gameObject, owner, monstersCanPickUp);
            }
        }

        /// <summary>
        /// Creates the event's list and the body's component on first use; later calls for the same
        /// event and body return the same component.
        /// </summary>
        public static TemporaryInventory GetInventory(AbstractEvent owner, CharacterBody body)
        {
            if (!inventories.TryGetValue(owner, out List<TemporaryInventory>? list))
            {
                list = [];
                inventories[owner] = list;
            }

            TemporaryInventory? inventory = TemporaryInventory.Find(body.gameObject, list);
            if (inventory == null)
            {
                inventory = body.gameObject.AddComponent<TemporaryInventory>();
                list.Add(inventory);
            }

            return inventory;
        }

        public static void Clear(AbstractEvent owner)
        {
            if (inventories.TryGetValue(owner, out var list))
            {
                foreach (TemporaryInventory inventory in list)
                {
                    if (inventory != null) UnityEngine.Object.Destroy(inventory);
                }
                inventories.Remove(owner);
            }

            // Destroys the whole marked object, not only the marker; the marker's OnDestroy then
            // drops it from the list.
            foreach (EventLootMarker marker in markers.Where(marker => marker != null && marker.owner == owner).ToList())
            {
                UnityEngine.Object.Destroy(marker.gameObject);
            }
        }

        private static void Mark(GameObject gameObject, AbstractEvent owner, bool monstersCanPickUp)
        {
            var marker = gameObject.AddComponent<EventLootMarker>();
            marker.owner = owner;
            marker.monstersCanPickUp = monstersCanPickUp;
            marker.createdTime = Time.fixedTime;
            markers.Add(marker);
        }

        /// <summary>
        /// Age is seconds since marking: a marker made at 10 s and read at 14.5 s gives 4.5. Taken
        /// pickups and marked objects without a GenericPickupController are left out.
        /// </summary>
        public static List<(GenericPickupController pickup, float age)> GetPickups(AbstractEvent owner)
        {
            List<(GenericPickupController, float)> result = [];
            foreach (EventLootMarker marker in markers)
            {
                if (marker != null && marker.owner == owner && !marker.taken && marker.TryGetComponent(out GenericPickupController pickup))
                {
                    result.Add((pickup, Time.fixedTime - marker.createdTime));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false without side effects when the pickup is unmarked, not open to monsters,
        /// already taken, or holds no item, or when the body has no inventory. Otherwise it gives
        /// one temporary item under the owning event, flies the orb and destroys the pickup.
        /// </summary>
        public static bool GiveToMonster(GenericPickupController pickup, CharacterBody body)
        {
            var marker = GetMarker(pickup);
            var itemIndex = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex)?.itemIndex ?? ItemIndex.None;
            if (marker == null || !marker.monstersCanPickUp || marker.taken || body == null || body.inventory == null || itemIndex == ItemIndex.None)
            {
                return false;
            }

            marker.taken = true;
            GetInventory(marker.owner, body).GiveTemporaryItem(itemIndex, 1);
            ItemOrb.FlySilently(pickup.transform.position, body.gameObject, itemIndex);
            UnityEngine.Object.Destroy(pickup.gameObject);

            return true;
        }

        private static EventLootMarker? GetMarker(Component component)
        {
            return component.TryGetComponent(out EventLootMarker marker) ? marker : null;
        }

        private static void PickupDropletController_CreatePickup(On.RoR2.PickupDropletController.orig_CreatePickup orig, PickupDropletController self)
        {
            // The droplet's marker is held only for the duration of the original call; finally
            // resets it even when that call throws.
            creatingFrom = GetMarker(self);
            try
            {
                orig(self);
            }
            finally
            {
                creatingFrom = null;
            }
        }

        /// <summary>
        /// With the Command artifact a picker is set up instead of a plain pickup; when this runs
        /// inside a marked droplet's creation, the picker inherits that marker.
        /// </summary>
        private static void PickupPickerController_SetOptionsFromPickupForCommandArtifact(On.RoR2.PickupPickerController.orig_SetOptionsFromPickupForCommandArtifact_UniquePickup orig, PickupPickerController self, UniquePickup pickup)
        {
            orig(self, pickup);
            if (creatingFrom != null)
            {
                Mark(self.gameObject, creatingFrom.owner, creatingFrom.monstersCanPickUp);
            }
        }

        private static void PickupPickerController_CreatePickup(On.RoR2.PickupPickerController.orig_CreatePickup_UniquePickup orig, PickupPickerController self, UniquePickup pickupState)
        {
            // An option chosen from a marked picker becomes a marked pickup through the
            // GenericPickupController hook below.
            creatingFrom = GetMarker(self);
            try
            {
                orig(self, pickupState);
            }
            finally
            {
                creatingFrom = null;
            }
        }

        private static GenericPickupController? GenericPickupController_CreatePickup(On.RoR2.GenericPickupController.orig_CreatePickup orig, ref GenericPickupController.CreatePickupInfo createPickupInfo)
        {
            var result = orig(ref createPickupInfo);
            if (creatingFrom != null && result != null)
            {
                Mark(result.gameObject, creatingFrom.owner, creatingFrom.monstersCanPickUp);
            }
            return result;
        }

        private static void GenericPickupController_AttemptGrant(On.RoR2.GenericPickupController.orig_AttemptGrant orig, GenericPickupController self, CharacterBody body)
        {
            EventLootMarker? marker = GetMarker(self);
            AbstractEvent? owner = marker?.owner;
            ItemIndex itemIndex = PickupCatalog.GetPickupDef(self.pickup.pickupIndex)?.itemIndex ?? ItemIndex.None;
            // Client calls, unmarked pickups, pickups of an inactive event, non-item pickups and
            // bodies without an inventory go through unchanged.
            if (!NetworkServer.active || owner == null || !owner.IsActive() || body == null || body.inventory == null || itemIndex == ItemIndex.None)
            {
                orig(self, body);
                return;
            }
            // The original grant is skipped for bodies not on the players' side; if GiveToMonster
            // refuses, the pickup stays where it is.
            if (!Helper.IsPlayersSide(body))
            {
                GiveToMonster(self, body);
                return;
            }

            UniquePickup uniquePickup = self.pickup;
            // Example: a player with 2 of the item who gets 1 from the original call ends with 3.
            // That 1 is removed from the permanent count and added to the event's temporary
            // inventory.
            int countBefore = body.inventory.GetItemCountPermanent(itemIndex);
            orig(self, body);
            int countAfter = body.inventory.GetItemCountPermanent(itemIndex);
            int picked = countAfter - countBefore;

            if (picked > 0)
            {
                body.inventory.RemoveItemPermanent(itemIndex, picked);
                GetInventory(owner, body).GiveTemporaryItem(itemIndex, picked);
            }
            else if (uniquePickup.isTempItem && self.consumed)
            {
                body.inventory.RemoveItemTemp(itemIndex, uniquePickup.decayValue);
                GetInventory(owner, body).GiveTemporaryItem(itemIndex, 1);
            }
        }
    }
}
