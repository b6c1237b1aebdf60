using UnityEngine;

namespace RandomEvents
{
    // The marker of EventMitosis that other events read, in a file of its own so that they can be
    // built without the event.
    public partial class EventMitosis
    {
        /// <summary>Marks the monsters created by splitting.</summary>
        public class MitosisSplit : MonoBehaviour
        {
        }
    }
}
