// Stand-in for the game's networked sounds: a sound has an index, and playing one is a sound
// system's job, so it is heard nowhere here.
using UnityEngine;

namespace RoR2.Audio
{
    public enum NetworkSoundEventIndex
    {
        Invalid = -1
    }

    public class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
    }

    public static class EntitySoundManager
    {
        public static void EmitSoundServer(NetworkSoundEventIndex soundIndex, GameObject gameObject)
        {
        }
    }
}
