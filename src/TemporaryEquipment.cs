using System.Linq;
using RoR2;
using UnityEngine;

namespace RandomEvents
{
    // Replaces the body's equipment for as long as it lives: the new one comes fully charged when
    // refillCharges is set, recharges in cooldownScale of its usual time, and the original goes back on destroy, unless a
    // newer one has taken over.
    public class TemporaryEquipment : MonoBehaviour
    {
        public float cooldownScale = 1f;
        public bool refillCharges;

        private Inventory inventory;
        private EquipmentState original;
        private EquipmentIndex temporary = EquipmentIndex.None;
        private float scaledFinishTime;

        public void SetTemporaryEquipment(EquipmentIndex equipmentIndex)
        {
            CharacterBody body = GetComponent<CharacterBody>();
            inventory = body ? body.inventory : null;
            if (!inventory)
            {
                return;
            }
            // One that is still on its way out hands on the original it keeps.
            if (temporary == EquipmentIndex.None)
            {
                TemporaryEquipment older = GetComponents<TemporaryEquipment>().FirstOrDefault(other => other != this);
                original = older ? older.original : inventory.currentEquipmentState;
            }
            temporary = equipmentIndex;
            EquipmentState state = inventory.currentEquipmentState;
            state.equipmentIndex = equipmentIndex;
            if (refillCharges)
            {
                state.charges = inventory.GetEquipmentSlotMaxCharges();
                state.chargeFinishTime = float.PositiveInfinity;
            }
            inventory.SetEquipment(state);
        }

        private void FixedUpdate()
        {
            // A recharge that the slot started at the full cooldown is shortened once, when it is
            // first seen.
            if (!inventory || inventory.currentEquipmentIndex != temporary)
            {
                return;
            }
            EquipmentState state = inventory.currentEquipmentState;
            if (!float.IsPositiveInfinity(state.chargeFinishTime) && state.chargeFinishTime != scaledFinishTime)
            {
                state.chargeFinishTime = Time.fixedTime + (state.chargeFinishTime - Time.fixedTime) * cooldownScale;
                scaledFinishTime = state.chargeFinishTime;
                inventory.SetEquipment(state);
            }
        }

        private void OnDestroy()
        {
            if (inventory && temporary != EquipmentIndex.None && GetComponents<TemporaryEquipment>().All(other => other == this))
            {
                inventory.SetEquipment(original);
            }
        }
    }
}
