/*
 * Schedules events on the server only. Each fixed update ends events left over from an earlier
 * stage or run, stops those whose time is up, and at each interval starts the queued event or a
 * weighted random pick. Awake finds events by reflection, numbers them in name order and hooks
 * each once. The scheduler keeps all events, active ones and queued ones, plus a stop time per
 * active event. Console commands start, queue or stop one by id or name through the same start
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace RandomEvents
{
    // The plug-in: it makes the events, and during a run starts one every so often, picked by
    // weight among those that may run now, announces it and stops it again after a while.
    [BepInPlugin(GUID, "RandomEvents", "1.0.0")]
    [BepInDependency("com.KingEnderBrine.InLobbyConfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("iHarbHD.DebugToolkit", BepInDependency.DependencyFlags.SoftDependency)]
    public class RandomEvents : BaseUnityPlugin
    {
        public const string GUID = "RandomEvents";

        /// <summary>
        /// Set in Awake; the static console commands reach the lists through it.
        /// </summary>
        public static RandomEvents instance;

        /// <summary>
        /// All loaded events in id order; each id is its position in this list plus one.
        /// </summary>
        public List<AbstractEvent> m_events = new List<AbstractEvent>();
        public List<AbstractEvent> m_activeEvents = new List<AbstractEvent>();
        /// <summary>
        /// Queued events have already been prepared; StartNextEvent always takes the front one.
        /// </summary>
        public List<AbstractEvent> m_upcomingEvents = new List<AbstractEvent>();

        /// <summary>
        /// Stop time per active event, in run fixed time; events that keep their own time have an
        /// entry too, but the timed stop skips them.
        /// </summary>
        private readonly Dictionary<AbstractEvent, float> stopTimes = new Dictionary<AbstractEvent, float>();
        /// <summary>
        /// The run that nextEventTime belongs to; a different run restarts the schedule.
        /// </summary>
        private Run scheduledRun;
        private Stage eventStage;
        private float nextEventTime;

        private void Awake()
        {
            instance = this;
            Log.Init(Logger);
            ModConfig.Bind(Config);
            // Ordered by name, so an event keeps its id from one start to the next.
            foreach (Type type in typeof(AbstractEvent).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(AbstractEvent)) && !type.IsAbstract).OrderBy(type => type.Name))
            {
                // Each concrete subclass needs a public parameterless constructor.
                var ev = (AbstractEvent)Activator.CreateInstance(type);
                // A skipped event gets no id, config or hooks, and later ids close up: with events
                // A, B and C by name and B skipped, C gets id 2.
                if (!ev.LoadCondition())
                {
                    continue;
                }
                ev.Id = m_events.Count + 1;
                ev.LoadConfig(Config);
                ev.Preload();
                ev.Hook();
                m_events.Add(ev);
            }
            // The shared hooks run once, after every event is loaded, and the completion list gets
            // the finished event list.
            EventStatusLog.Hook();
            EventLoot.Hook();
            MonsterPool.Hook();
            Slowdown.Hook();
            PlayerMatch.Hook();
            OpponentMarks.Hook();
            PerClientSync.Hook();
            HereticTransformation.Hook();
            ItemHandIn.Hook();
            ScaledMonsterAi.Hook();
            DebugToolkitAutoComplete.Register(m_events);
            if (ModCompatibilityInLobbyConfig.enabled)
            {
                // The lobby config is built from the same Config only when that soft dependency is
                // present.
                ModCompatibilityInLobbyConfig.CreateFromBepInExConfigFile(Config, "Random Events");
            }
            // Adds a Language folder beside the plug-in's assembly to the folders from which the
            // game collects language files.
            Language.collectLanguageRootFolders += folders => folders.Add(Path.Combine(Path.GetDirectoryName(typeof(RandomEvents).Assembly.Location), "Language"));
        }

        private void FixedUpdate()
        {
            // Clients do no scheduling; all the code below runs on the server.
            if (!NetworkServer.active)
            {
                return;
            }
            // Events belong to the stage they started on, and stop when it or its run ends.
            if (m_activeEvents.Count > 0 && (!Run.instance || !eventStage || !ReferenceEquals(eventStage, Stage.instance)))
            {
                EndActiveEvents();
            }
            Run run = Run.instance;
            if (!run)
            {
                // Between runs the queue is emptied, so a queued event never carries over into the
                // next run.
                m_upcomingEvents.Clear();
                return;
            }
            if (!ReferenceEquals(run, scheduledRun))
            {
                scheduledRun = run;
                // The first event of a run is one interval after the run is first seen; with the
                // default 60 s and a first tick at 0, it comes at 60.
                nextEventTime = run.fixedTime + ModConfig.TimeBetweenEvents.Value;
            }
            // ToList copies the due events before StopEvent edits the active list.
            foreach (AbstractEvent ev in m_activeEvents.Where(ev => !ev.KeepsOwnTime && stopTimes[ev] <= run.fixedTime).ToList())
            {
                StopEvent(ev);
            }
            // Disabling the config stops new events, but not the stop checks above. The next time
            // is set before the start, so a full interval passes even when no event can start.
            if (ModConfig.Enabled.Value && run.fixedTime >= nextEventTime)
            {
                nextEventTime = run.fixedTime + ModConfig.TimeBetweenEvents.Value;
                StartNextEvent();
            }
        }

        // The first queued event, or else one picked now.
        private void StartNextEvent()
        {
            if (m_upcomingEvents.Count == 0)
            {
                AbstractEvent picked = PickEvent();
                if (picked == null)
                {
                    Log.LogInfo("No event can start now.");
                    return;
                }
                // Queued first so that the pick is prepared the same way as a queued event.
                QueueEvent(picked);
            }
            StartEvent(m_upcomingEvents[0]);
        }

        private AbstractEvent PickEvent()
        {
            // Candidates must be enabled, have a positive weight and pass every start check.
            List<AbstractEvent> candidates = m_events.Where(ev => ev.Enabled && ev.Weight > 0f && CannotStartBecause(ev) == null).ToList();
            // With weights 1 and 3 and a roll of 2.5, the first is passed (the roll becomes 1.5)
            // and the second chosen. A roll equal to the total falls through to the last
            // candidate. With no candidates, LastOrDefault returns null.
            float roll = Random.Range(0f, candidates.Sum(ev => ev.Weight));
            foreach (AbstractEvent ev in candidates)
            {
                if (roll < ev.Weight)
                {
                    return ev;
                }
                roll -= ev.Weight;
            }
            return candidates.LastOrDefault();
        }

        // Why the event may not start now (the caller ends it with a period), or null when it may.
        private string CannotStartBecause(AbstractEvent ev)
        {
            if (ev.IsActive() || m_upcomingEvents.Contains(ev))
            {
                return "it is already running or queued";
            }
            // The clash check runs both ways across active and queued events: ev's tags against
            // the other's excluded tags, and ev's excluded tags against the other's tags.
            AbstractEvent clash = m_activeEvents.Concat(m_upcomingEvents).FirstOrDefault(other => (ev.Tags & other.ExcludedTags) != 0 || (other.Tags & ev.ExcludedTags) != 0);
            if (clash != null)
            {
                return $"it cannot run together with {clash.GetEventConfigName()}";
            }
            // The condition receives a copy of the active list.
            if (!ev.Condition(m_activeEvents.ToList()))
            {
                return $"it needs: {ev.GetConditionDescription().TrimEnd('.')}";
            }
            return null;
        }

        private void QueueEvent(AbstractEvent ev)
        {
            ev.Prepare();
            m_upcomingEvents.Add(ev);
        }

        private void StartEvent(AbstractEvent ev)
        {
            // A manual start was never queued, and then Remove does nothing.
            m_upcomingEvents.Remove(ev);
            Broadcast(ev.GetAnnouncement());
            Broadcast(ev.GetPopupDescription());
            // Copied before ev is added, so Begin sees only the events already running.
            List<AbstractEvent> activeOtherEvents = m_activeEvents.ToList();
            m_activeEvents.Add(ev);
            stopTimes[ev] = Run.instance.fixedTime + ModConfig.EventDuration.Value;
            // Every start moves eventStage to the current stage; FixedUpdate ends all active
            // events once the stage changes.
            eventStage = Stage.instance;
            Log.LogInfo($"Started {ev.GetEventConfigName()}.");
            ev.Begin(activeOtherEvents);
        }

        private void StopEvent(AbstractEvent ev)
        {
            // The event leaves the active list and the stop times before End runs.
            m_activeEvents.Remove(ev);
            stopTimes.Remove(ev);
            ev.End();
            Log.LogInfo($"Stopped {ev.GetEventConfigName()}.");
        }

        public void EndActiveEvents()
        {
            foreach (AbstractEvent ev in m_activeEvents.ToList())
            {
                StopEvent(ev);
            }
        }

        // The text goes in as an argument, so that braces in it are never read as a format.
        private static void Broadcast(string text)
        {
            ChatHelper.SendEventMessage("{0}", text);
        }

        // The event named by the command's argument, by id or config name, or null after saying
        // why there is none.
        private static AbstractEvent FindEvent(ConCommandArgs args)
        {
            // Exactly one argument is required.
            if (args.Count != 1)
            {
                Log.LogWarning($"Usage: {args.commandName} <id|name>");
                return null;
            }
            // Ids compare as text, so "01" does not match id 1; names match ignoring case.
            AbstractEvent found = instance.m_events.FirstOrDefault(ev => ev.Id.ToString() == args[0] || string.Equals(ev.GetEventConfigName(), args[0], StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                Log.LogWarning($"No event has the id or name '{args[0]}'.");
            }
            return found;
        }

        // The start of a manual start or queue: null when the event may not start, after saying why.
        private static AbstractEvent FindStartableEvent(ConCommandArgs args)
        {
            AbstractEvent ev = FindEvent(args);
            if (ev == null)
            {
                return null;
            }
            // Manual starts obey the Enabled setting and need a run in progress.
            if (!ModConfig.Enabled.Value || !Run.instance)
            {
                Log.LogWarning(!ModConfig.Enabled.Value ? "Random events are disabled in the config." : "Events only run during a run.");
                return null;
            }
            string reason = instance.CannotStartBecause(ev);
            if (reason != null)
            {
                Log.LogWarning($"{ev.GetEventConfigName()} cannot start: {reason}.");
                return null;
            }
            return ev;
        }

        [ConCommand(commandName = "start_event", helpText = "Starts an event now. Argument: the event's id or name.")]
        private static void CCStartEvent(ConCommandArgs args)
        {
            AbstractEvent ev = FindStartableEvent(args);
            if (ev != null)
            {
                // A manual start skips the queue, so it prepares the event itself; it starts at
                // once and leaves nextEventTime unchanged.
                ev.Prepare();
                instance.StartEvent(ev);
            }
        }

        [ConCommand(commandName = "queue_event", helpText = "Queues an event to start at the next event time. Argument: the event's id or name.")]
        private static void CCQueueEvent(ConCommandArgs args)
        {
            AbstractEvent ev = FindStartableEvent(args);
            if (ev != null)
            {
                // A queued event starts at the next event time, ahead of any random pick.
                instance.QueueEvent(ev);
                Log.LogInfo($"{ev.GetEventConfigName()} is queued.");
            }
        }

        [ConCommand(commandName = "stop_event", helpText = "Stops a running event. Argument: the event's id or name, or all.")]
        private static void CCStopEvent(ConCommandArgs args)
        {
            // "stop_event all" ends every active event; with none running, it warns and then ends
            // nothing.
            if (args.Count == 1 && args[0].Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                if (instance.m_activeEvents.Count == 0)
                {
                    Log.LogWarning("No event is running.");
                }
                instance.EndActiveEvents();
                return;
            }
            AbstractEvent ev = FindEvent(args);
            // An inactive event only gets a warning; a null from FindEvent has already been
            // reported there.
            if (ev != null && !ev.IsActive())
            {
                Log.LogWarning($"{ev.GetEventConfigName()} is not running.");
            }
            else if (ev != null)
            {
                instance.StopEvent(ev);
            }
        }
    }
}
