using UnityEngine;

namespace RandomEvents;

// The marker of EventSwarmQueen that other events read, in a file of its own so that they can be
// built without the event.
public partial class EventSwarmQueen
{
    // a monster brought along by this event; it brings no swarm of its own
    public class SwarmMember : MonoBehaviour { }
}
