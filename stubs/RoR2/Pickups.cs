// Stand-in for the game's pickups: a pickup for each item in the pickup catalogue, a pickup on
// the ground that a player-team body within reach takes, and the orb that shows an item taken
// (a renderer's job: it shows nothing).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct PickupIndex
    {
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken;
    }

    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> pickupDefs = new List<PickupDef>();

        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.value >= 0 && pickupIndex.value < pickupDefs.Count ? pickupDefs[pickupIndex.value] : null;

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => pickupDefs.FirstOrDefault(pickup => pickup.itemIndex == itemIndex)?.pickupIndex ?? new PickupIndex(-1);
    }

    public class GenericPickupController : MonoBehaviour
    {
        public PickupIndex pickupIndex;

        private void FixedUpdate()
        {
            CharacterBody taker = CharacterBody.readOnlyInstancesList.FirstOrDefault(body => body && body.healthComponent.alive && Vector3.Distance(body.transform.position, transform.position) <= 2f);
            if (taker)
            {
                AttemptGrant(taker);
            }
        }

        // Only the player team takes pickups.
        public void AttemptGrant(CharacterBody body) => On.RoR2.GenericPickupController.attemptGrant.Chain<On.RoR2.GenericPickupController.orig_AttemptGrant>((self, b) =>
        {
            PickupDef pickup = PickupCatalog.GetPickupDef(self.pickupIndex);
            if (b.teamComponent.teamIndex == TeamIndex.Player && b.inventory && pickup != null && pickup.itemIndex != ItemIndex.None)
            {
                b.inventory.GiveItemPermanent(pickup.itemIndex);
                Destroy(self.gameObject);
            }
        }, (hook, next) => (self, b) => hook(next, self, b))(this, body);
    }

    public static class PurchaseInteraction
    {
        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex)
        {
        }
    }
}
