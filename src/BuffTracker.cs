/*
 * Records each buff it applies to a character body, so that exactly those buffs can later be taken
 * off per pair, per body or all at once, leaving buffs from other sources alone.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RandomEvents {
    public class BuffTracker {
        private readonly List<(CharacterBody body, BuffDef buff)> added = new List<(CharacterBody body, BuffDef buff)>();
        public void Add(CharacterBody body, BuffDef buff) {
            body.AddBuff(buff);
            added.Add((body, buff));
        }
        public bool Has(CharacterBody body, BuffDef buff) {
            return added.Contains((body, buff));
        }
        public void Remove(CharacterBody body, BuffDef buff) {
            // Only recorded pairs are removed, one entry per call. The truthiness check skips
            // destroyed bodies but still drops their record.
            if (added.Remove((body, buff))) {
                if (body) {
                    body.RemoveBuff(buff);
                }
            }
        }
        public void Remove(CharacterBody body) {
            // ToList copies the matches first, because Remove changes the list while the loop
            // runs.
            foreach (var tracked in added.Where(entry => entry.body == body).ToList())
                Remove(body, tracked.buff);
        }
        public void RemoveAll() {
            foreach ((var body, var buff) in added) {
                if (body) {
                    body.RemoveBuff(buff);
                }
            }
            added.Clear();
        }
    }
}
