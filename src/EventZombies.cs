using UnityEngine;

namespace RandomEvents
{
    // The part of the Zombies event that other events read.
    public class EventZombies
    {
        // On the master of a monster of that event; revived once it has come back from death.
        public class ZombieComponent : MonoBehaviour
        {
            public bool revived;
        }
    }
}
