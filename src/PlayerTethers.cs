/*
 * Draws visual tethers between players along a minimum spanning tree of their positions. Update
 * builds the tree with Prim's algorithm and adopts it only when the player set changed or the new
 * tree is clearly shorter. ShowLinks then groups the links by their first body and keeps one
 * tether origin per body in sync with its targets. Origins are spawned from the prefab whose load
 * Preload starts, are attached to the body, and are destroyed when their body drops out of the
 * grouping. Clear destroys every spawned origin and forgets all links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace RandomEvents
{
    public class PlayerTethers
    {
        private class Tethers
        {
            public GameObject origin;
            public SharedSufferingTetherManager manager;
            public List<CharacterBody> targets = new List<CharacterBody>();
            /// <summary>
            /// Forces the next ShowLinks to resend targets; it only turns false after targets
            /// replace a non-empty list, so a new tether gets SetAfflicted on two consecutive
            /// updates.
            /// </summary>
            public bool fresh = true;
        }

        /// <summary>
        /// The new tree replaces the current one only below 90% of its length, e.g. current 100
        /// units: 85 replaces it, 95 does not.
        /// </summary>
        private const float LinkRebuildGain = 0.9f;
        private static AsyncOperationHandle<GameObject> TetherOrigin;
        /// <summary>
        /// Each link is (parent, child) from the spanning tree, so a body can be the first item of
        /// several links.
        /// </summary>
        private readonly List<(CharacterBody, CharacterBody)> links = new List<(CharacterBody, CharacterBody)>();
        private readonly Dictionary<CharacterBody, Tethers> tethers = new Dictionary<CharacterBody, Tethers>();

        public IReadOnlyList<(CharacterBody, CharacterBody)> Links => links;

        public static void Preload()
        {
            if (!TetherOrigin.IsValid())
            {
                TetherOrigin = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/Items/SharedSuffering/SharedSufferingTetherOrigin.prefab");
            }
        }

        public void Clear()
        {
            // Keys are copied because RemoveTethers removes entries from the dictionary during the
            // loop.
            foreach (var body in tethers.Keys.ToList())
            {
                RemoveTethers(body);
            }
            tethers.Clear();
            links.Clear();
        }

        public void Update(List<CharacterBody> players)
        {
            var tree = SpanningTree(players);
            //don't bother refreshing visuals until necessary or significantly improving
            if (links.Count != players.Count - 1
             || !links.All(link => players.Contains(link.Item1) && players.Contains(link.Item2))
             || Length(tree) < Length(links) * LinkRebuildGain)
            {
                links.Clear();
                links.AddRange(tree);
            }
            // Runs even when links are unchanged, so tethers whose body or origin was destroyed
            // are removed and respawned.
            ShowLinks();
        }

        private static List<(CharacterBody, CharacterBody)> SpanningTree(List<CharacterBody> bodies)
        {
            var tree = new List<(CharacterBody, CharacterBody)>();
            var count = bodies.Count;
            // With zero or one player there are no links, so ShowLinks removes every tether.
            if (count < 2)
            {
                return tree;
            }

            var added = new bool[count];
            // Holds squared distances; squaring keeps the ordering, so the tree matches one built
            // on true distances, while Length uses true magnitudes.
            var distances = new float[count];
            var parents = new int[count];
            for (var i = 0; i < count; i++)
            {
                distances[i] = float.PositiveInfinity;
                parents[i] = -1;
            }
            // Index 0 is picked first with parent -1, so it becomes the root and adds no link;
            // each later pick adds exactly one link, giving count - 1 in all.
            distances[0] = 0f;

            for (var i = 0; i < count; i++)
            {
                var from = -1;
                for (var j = 0; j < count; j++)
                {
                    // Picks the nearest body not yet in the tree; ties keep the lowest index.
                    if (!added[j] && (from < 0 || distances[j] < distances[from]))
                    {
                        from = j;
                    }
                }

                added[from] = true;
                if (parents[from] >= 0)
                {
                    tree.Add((bodies[parents[from]], bodies[from]));
                }
                // Relaxes the remaining bodies against the newly added one, recording it as their
                // parent when it is closer.
                for (var j = 0; j < count; j++)
                {
                    var distance = (bodies[j].corePosition - bodies[from].corePosition).sqrMagnitude;
                    if (!added[j] && distance < distances[j])
                    {
                        distances[j] = distance;
                        parents[j] = from;
                    }
                }
            }

            return tree;
        }

        private static float Length(List<(CharacterBody, CharacterBody)> tree)
        {
            return tree.Sum(link => (link.Item1.corePosition - link.Item2.corePosition).magnitude);
        }

        private void ShowLinks()
        {
            //one set of tethers originating from each player
            var linked = links.GroupBy(link => link.Item1)
                              .ToDictionary(group => group.Key,
                                            group => group.Select(link => link.Item2).ToList());
            foreach (var body in tethers.Keys.ToList())
            {
                // The null checks use Unity's destroyed-object equality, so despawned bodies and
                // destroyed origins are dropped here.
                if (body == null || tethers[body].origin == null || !linked.ContainsKey(body))
                {
                    RemoveTethers(body);
                }
            }
            foreach (var (body, targets) in linked)
            {
                if (!tethers.TryGetValue(body, out var tether))
                {
                    tether = SpawnTethers(body);
                    // A failed spawn is not stored, so the body is retried on the next update.
                    if (tether == null)
                    {
                        continue;
                    }
                }
                // SequenceEqual is order-sensitive, so reordered targets also trigger
                // SetAfflicted.
                if (tether.fresh || !tether.targets.SequenceEqual(targets))
                {
                    tether.fresh = tether.targets.Count == 0;
                    tether.targets = targets;
                    tether.manager.SetAfflicted(targets);
                }
            }
        }

        private Tethers SpawnTethers(CharacterBody body)
        {
            // Blocks until the load started by Preload finishes.
            var prefab = TetherOrigin.WaitForCompletion();
            if (prefab == null)
            {
                return null;
            }

            // Parented to the body, then attached to it through NetworkedBodyAttachment.
            var origin = UnityEngine.Object.Instantiate(prefab, body.transform);
            if (!origin.TryGetComponent<NetworkedBodyAttachment>(out var attachment)
             || !origin.TryGetComponent<SharedSufferingTetherManager>(out var manager))
            {
                UnityEngine.Object.Destroy(origin);
                return null;
            }

            attachment.AttachToGameObjectAndSpawn(body.gameObject, null);
            var tether = new Tethers()
            {
                origin = origin,
                manager = manager,
            };
            tethers[body] = tether;
            return tether;
        }

        private void RemoveTethers(CharacterBody body)
        {
            if (tethers.TryGetValue(body, out var tether) && tether.origin != null)
            {
                UnityEngine.Object.Destroy(tether.origin);
            }
            // The entry is removed even when its origin was already destroyed.
            tethers.Remove(body);
        }
    }
}
