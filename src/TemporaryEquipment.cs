using System.Linq;
using RoR2;
using UnityEngine;

namespace RandomEvents
{
    // Replaces the body's equipment for as long as it lives: the new one comes fully charged when
    // refillCharges is set, recharges in cooldownScale of its usual time, and the original goes back on destroy, unless a
    // newer one has taken over or the slot holds another equipment by then.
    public class TemporaryEquipment : MonoBehaviour
    {
        public float cooldownScale = 1f;
        public bool refillCharges;

        private Inventory inventory;
        private EquipmentLocation location;
        private EquipmentState original;
        private EquipmentIndex temporary = EquipmentIndex.None;
        private Run.FixedTimeStamp scaledFinishTime;

        public void SetTemporaryEquipment(EquipmentIndex equipmentIndex)
        {
            CharacterBody body = GetComponent<CharacterBody>();
            inventory = body ? body.inventory : null;
            if (!inventory)
            {
                return;
            }
            location = inventory.activeEquipmentLocation;
            // One that is still on its way out hands on the original it keeps.
            if (temporary == EquipmentIndex.None)
            {
                TemporaryEquipment older = GetComponents<TemporaryEquipment>().FirstOrDefault(other => other != this);
                original = older ? older.original : inventory.GetEquipment(location);
            }
            temporary = equipmentIndex;
            EquipmentState state = inventory.GetEquipment(location);
            inventory.SetEquipment(refillCharges
                ? new EquipmentState(equipmentIndex, Run.FixedTimeStamp.positiveInfinity, inventory.GetEquipmentSlotMaxCharges())
                : new EquipmentState(equipmentIndex, state.chargeFinishTime, state.charges), location);
        }

        private void FixedUpdate()
        {
            // A recharge that the slot started at the full cooldown is shortened once, when it is
            // first seen.
            EquipmentState state = inventory ? inventory.GetEquipment(location) : default;
            if (!inventory || state.equipmentIndex != temporary)
            {
                return;
            }
            if (!state.chargeFinishTime.isPositiveInfinity && state.chargeFinishTime != scaledFinishTime)
            {
                scaledFinishTime = Run.FixedTimeStamp.now + state.chargeFinishTime.timeUntil * cooldownScale;
                inventory.SetEquipment(new EquipmentState(temporary, scaledFinishTime, state.charges), location);
            }
        }

        private void OnDestroy()
        {
            if (inventory && temporary != EquipmentIndex.None && inventory.GetEquipment(location).equipmentIndex == temporary && GetComponents<TemporaryEquipment>().All(other => other == this))
            {
                inventory.SetEquipment(original, location);
            }
        }
    }
}
