using System.Collections.Generic;
using System.Linq;

namespace RandomEvents
{
    // What other events need to know of the equipment-only event of the larger program, which
    // takes the players' skills and leaves them their equipment.
    public class EventEquipmentOnly
    {
        // The equipment-only event among the given ones, found by its config name, or null.
        public static AbstractEvent Find(IEnumerable<AbstractEvent> events)
        {
            return events.FirstOrDefault(ev => ev.GetEventConfigName() == "EquipmentOnly");
        }
    }
}
