using UnityEngine;

namespace RandomEvents
{
    // The part of the Ghosts event that other events read.
    public class EventGhosts
    {
        // Marks the body of a ghost, which other events leave as it is.
        public class GhostComponent : MonoBehaviour
        {
        }
    }
}
