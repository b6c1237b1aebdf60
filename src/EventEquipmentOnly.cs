using RoR2;

namespace RandomEvents
{
    // What events share about equipment. Not an event itself, so the plug-in does not make one.
    public class EventEquipmentOnly
    {
        // The equipment that events hand out: the kinds whose use the events know.
        public static EquipmentDef[] EventEquipment => new[]
        {
            RoR2Content.Equipment.BFG, RoR2Content.Equipment.Blackhole, RoR2Content.Equipment.CommandMissile,
            RoR2Content.Equipment.DeathProjectile, RoR2Content.Equipment.Fruit, RoR2Content.Equipment.GoldGat,
            RoR2Content.Equipment.LifestealOnHit, RoR2Content.Equipment.Lightning, RoR2Content.Equipment.Meteor,
            RoR2Content.Equipment.PassiveHealing, RoR2Content.Equipment.Saw, RoR2Content.Equipment.Scanner,
            DLC1Content.Equipment.Molotov
        };
    }
}
