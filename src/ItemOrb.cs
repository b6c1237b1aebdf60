using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace RandomEvents
{
    /// <summary>
    /// Makes item updates animated with orbs.
    /// </summary>
    public static class ItemOrb
    {
        /// <summary>
        /// Sends an orb flying from the origin to the target object, which causes an item to be removed.
        /// Although note that the inventory is already updated, so it's mostly just visual.
        /// </summary>
        public static void Fly(Vector3 origin, GameObject target, ItemIndex itemIndex)
        {
            // Without a main hurt box the transfer orb has nothing to land on, so the item-taken
            // orb is shown instead.
            if (target == null || !target.TryGetComponent(out CharacterBody body) || body.mainHurtBox == null)
            {
                FlySilently(origin, target, itemIndex);
                return;
            }

            OrbManager orbManager = OrbManager.instance;
            ItemTransferOrb orb = new ItemTransferOrb();
            orb.origin = origin;
            orb.target = body.mainHurtBox;
            orb.itemIndex = itemIndex;
            // Arrival does nothing because the inventory was already changed.
            orb.onArrival = empty => { };
            orbManager.AddOrb(orb);
        }

        /// <summary>
        /// Shows the item-taken orb flying from the origin to the target object.
        /// </summary>
        public static void FlySilently(Vector3 origin, GameObject target, ItemIndex itemIndex)
        {
            PurchaseInteraction.CreateItemTakenOrb(origin, target, itemIndex);
        }
    }
}
