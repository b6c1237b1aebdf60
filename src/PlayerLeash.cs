using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RandomEvents
{
    /// <summary>
    /// Keeps living players within a chosen distance of each other. The players are linked by tethers, and when a link stretches past the leash length,
    /// players are thrown back across it.
    /// </summary>
    public class PlayerLeash
    {
        private const float LinkUpdateInterval = 0.25f;
        private const float FlightSpeed = 30f;
        private const float MinFlightTime = 0.4f;
        private const float MaxFlightTime = 1.2f;
        private const float ThrowCooldown = 1.5f;

        private readonly PlayerTethers tethers = new PlayerTethers();
        private readonly Dictionary<CharacterBody, float> lastThrows = new Dictionary<CharacterBody, float>();
        private float linkTimer;

        public static void Preload()
        {
            PlayerTethers.Preload();
        }

        public void Update(float leashLength, float landingDistance)
        {
            // Runs every 0.25 s of fixed time, not every step. The first call runs at once,
            // because the timer starts at 0.
            linkTimer -= Time.fixedDeltaTime;
            if (linkTimer > 0f)
            {
                return;
            }
            linkTimer = LinkUpdateInterval;

            tethers.Update(Helper.GetLivingPlayerBodies());

            // One snapshot serves the whole pass, so every stretched link is split against the
            // same set of links.
            List<(CharacterBody parent, CharacterBody child)> links = tethers.Links.ToList();
            foreach ((CharacterBody parent, CharacterBody child) in links)
            {
                // The leash is never shorter than 1 m, and the landing distance is never below 0.
                if (Vector3.Distance(parent.footPosition, child.footPosition) > Mathf.Max(1f, leashLength))
                {
                    PullBack(links, parent, child, Mathf.Max(0f, landingDistance));
                }
            }
        }

        public void Clear()
        {
            tethers.Clear();
            lastThrows.Clear();
            linkTimer = 0f;
        }

        /// <summary>
        /// Splits the players at the stretched link and throws the smaller side toward the end of the link on the larger side. When both sides are equal,
        /// both are thrown toward the middle of the link, each by half the landing distance.
        /// </summary>
        private void PullBack(List<(CharacterBody parent, CharacterBody child)> links, CharacterBody parent, CharacterBody child, float landing)
        {
            List<CharacterBody> parentSide = Side(links, parent, child);
            List<CharacterBody> childSide = Side(links, child, parent);
            // Example: with landing 6, both sides land 3 m from the midpoint, each on its own
            // side.
            if (parentSide.Count == childSide.Count)
            {
                Vector3 midpoint = (parent.footPosition + child.footPosition) * 0.5f;
                ThrowAll(parentSide, midpoint, landing * 0.5f);
                ThrowAll(childSide, midpoint, landing * 0.5f);
                return;
            }

            if (childSide.Count < parentSide.Count)
            {
                ThrowAll(childSide, parent.footPosition, landing);
            }
            else
            {
                ThrowAll(parentSide, child.footPosition, landing);
            }
        }

        /// <summary>The players still joined to <paramref name="start"/> once the link from <paramref name="start"/> to <paramref name="other"/> is removed.</summary>
        private static List<CharacterBody> Side(List<(CharacterBody parent, CharacterBody child)> links, CharacterBody start, CharacterBody other)
        {
            // Breadth-first walk that skips only the direct link from start to other. If another
            // path joins them, other lands in this side too.
            List<CharacterBody> side = new List<CharacterBody> { start };
            for (int index = 0; index < side.Count; index++)
            {
                foreach ((CharacterBody parent, CharacterBody child) in links)
                {
                    CharacterBody next = parent == side[index] ? child : child == side[index] ? parent : null;
                    if (next != null && !(side[index] == start && next == other) && !side.Contains(next))
                    {
                        side.Add(next);
                    }
                }
            }
            return side;
        }

        private void ThrowAll(List<CharacterBody> players, Vector3 anchor, float landing)
        {
            float now = Time.fixedTime;
            foreach (CharacterBody player in players)
            {
                if (player != null && player.healthComponent != null
                    && !(lastThrows.TryGetValue(player, out float thrownAt) && now - thrownAt < ThrowCooldown))
                {
                    Vector3 away = player.footPosition - anchor;
                    Vector3 flatAway = new Vector3(away.x, 0f, away.z);
                    // A player standing right over the anchor is thrown along their own facing.
                    flatAway = flatAway.sqrMagnitude > 0.0001f ? flatAway.normalized : player.transform.forward;
                    lastThrows[player] = now;
                    // Example: anchor (0,0,0), player at (10,3,0), landing 4 gives target (4,0,0).
                    Throw.ToPoint(player.healthComponent, anchor + flatAway * landing, FlightSpeed, MinFlightTime, MaxFlightTime);
                }
            }
        }
    }
}
