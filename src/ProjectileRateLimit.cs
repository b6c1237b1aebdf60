/*
 * Caps the spawns of each prefab within a sliding one-second window of Time.fixedTime, keeping a
 * queue of recent spawn times for each prefab.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RandomEvents
{
    public class ProjectileRateLimit
    {
        public bool CanSpawn(GameObject prefab, float maxPerSecond)
        {
            if (!spawnTimes.TryGetValue(prefab, out var times))
            {
                times = new Queue<float>();
                spawnTimes[prefab] = times;
            }
            var now = Time.fixedTime;
            while (times.Count > 0 && now - times.Peek() >= 1f)
            {
                times.Dequeue();
            }
            // For example, with a limit of 3 and spawns at 0, 0.2 and 0.5, a call at 0.9 is
            // refused. At 1.0 the first time expires and the spawn is allowed. A limit of 2.5
            // allows 3.
            if (times.Count >= Mathf.Max(0f, maxPerSecond))
            {
                return false;
            }
            times.Enqueue(now);
            return true;
        }

        public void Clear()
        {
            spawnTimes.Clear();
        }

        readonly Dictionary<GameObject, Queue<float>> spawnTimes = new Dictionary<GameObject, Queue<float>>();
    }
}
