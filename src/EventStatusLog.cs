/*
 * Writes server-side diagnostics to the log. While at least one event is active,
 * RoR2Application_onUpdate counts frames, elapsed unscaled time and the slowest frame. Every
 * Interval seconds it logs frame rate, worst frame, body counts per team, the six most common
 * non-player body types, the live projectile count and the active event count, then resets the
 * counters. With no events active, it keeps everything zeroed and keeps postponing the next log.
 * The RecalculateStats hook separately warns, once per body, when a body's item scale falls to
 * zero or below.
 */
using RoR2;
using RoR2.Artifacts;
using RoR2.CharacterAI;
using RoR2.Projectile;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    // Periodic, whole-picture status lines for the log, to catch degradation in the middle
    // of a run (monsters disappearing, server stalling) that the shrink alert alone hides.
    public static class EventStatusLog
    {
        private const float Interval = 10f;

        /// <summary>
        /// Bodies already warned about. Add returning false stops repeat warnings, and destroyed
        /// bodies are pruned only when a new body is added.
        /// </summary>
        private static readonly HashSet<CharacterBody> shrunkTooFar = new HashSet<CharacterBody>();
        private static float nextLog;
        private static int frames;
        private static float worstFrame;
        private static float sinceLog;

        public static void Hook()
        {
            RoR2Application.onUpdate += RoR2Application_onUpdate;
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        }

        private static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // The warning is written before orig recalculates stats. It lists effective shrink and
            // growth item counts and the config names of the active events.
            if (NetworkServer.active && self.inventory != null && Helper.ItemScale(self.inventory) <= 0f && shrunkTooFar.Add(self))
            {
                shrunkTooFar.RemoveWhere(body => body == null);
                string events = RandomEvents.instance != null ? string.Join(", ", RandomEvents.instance.m_activeEvents.Select(ev => ev.GetEventConfigName())) : "";
                Log.LogWarning($"{BodyCatalog.GetBodyName(self.bodyIndex)} shrank to nothing: {self.inventory.GetItemCountEffective(DLC4Content.Items.ReduceCharacterScale)} shrink items, " +
                               $"{self.inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale)} growth items. Active events: {events}.");
            }
            orig(self);
        }

        private static void RoR2Application_onUpdate()
        {
            if (!NetworkServer.active || RandomEvents.instance == null || RandomEvents.instance.m_activeEvents.Count == 0)
            {
                frames = 0;
                worstFrame = 0f;
                sinceLog = 0f;
                // Pushing nextLog forward here makes the first status line arrive a full Interval
                // after events start.
                nextLog = Time.unscaledTime + Interval;
                return;
            }

            frames++;
            sinceLog += Time.unscaledDeltaTime;
            worstFrame = Mathf.Max(worstFrame, Time.unscaledDeltaTime);
            if (Time.unscaledTime < nextLog)
            {
                return;
            }

            nextLog = Time.unscaledTime + Interval;

            List<CharacterBody> bodies = CharacterBody.readOnlyInstancesList.Where(body => body != null && body.teamComponent != null).ToList();

            string teams = string.Join(", ", bodies.GroupBy(body => body.teamComponent.teamIndex).OrderByDescending(group => group.Count()).Select(group => $"{group.Key} {group.Count()}"));
            // Every team except Player counts as monsters here, neutral bodies included.
            List<CharacterBody> monsters = bodies.Where(body => body.teamComponent.teamIndex != TeamIndex.Player).ToList();
            string topMonsters = string.Join(", ", monsters.GroupBy(body => body.bodyIndex).OrderByDescending(group => group.Count()).Take(6).Select(group => $"{BodyCatalog.GetBodyName(group.Key)} {group.Count()}"));
            int projectiles = InstanceTracker.GetInstancesList<ProjectileController>().Count;
            // For example, 600 frames over 10 s gives 60 fps, and a worst frame of 0.05 s is
            // logged as 50 ms.
            float fps = sinceLog > 0f ? frames / sinceLog : 0f;
            Log.LogInfo($"Status: {fps:0} fps, worst frame {worstFrame * 1000f:0} ms; " +
                        $"bodies by team: {teams}; most monsters: {topMonsters}; projectiles: {projectiles}; " +
                        $"active events: {RandomEvents.instance.m_activeEvents.Count}.");
            frames = 0;
            worstFrame = 0f;
            sinceLog = 0f;
        }
    }
}
