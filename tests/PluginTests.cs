/*
 * Checks the random events plugin end to end through the Game test harness. Each test starts a
 * game, sometimes with its own config text, and drives it with console lines through Run. It then
 * inspects the plugin's event lists, the chat log or the config file on disk. Timed tests depend
 * on "wait" advancing game time in seconds, so the gap and duration in the config decide when each
 * assertion holds.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RandomEvents.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// A ten second gap and a five second duration, so an event can be seen starting and
        /// stopping within a few waits; settings left out keep their defaults.
        /// </summary>
        private const string QuickEvents = "[Main]\nTime Between Events = 10\nEvent Duration = 5\n";

        [Fact]
        public void LoadingWritesTheConfigFileWithASectionPerEvent()
        {
            using Game game = Game.Started();
            // Loading the plugin has already written this file, so it can be read straight after
            // the start.
            string config = File.ReadAllText(game.ConfigPath);
            Assert.Contains("[Main]", config);
            Assert.Contains("Enabled = true", config);
            // Every event in the plugin must have its own section, titled by GetEventConfigName,
            // which is the name config overrides and console commands use.
            foreach (AbstractEvent ev in game.Plugin.m_events)
            {
                Assert.Contains($"[{ev.GetEventConfigName()}]", config);
            }
            // These keys are only checked to appear somewhere in the file, not once per section.
            Assert.Contains("SectionEnabled = true", config);
            Assert.Contains("Weight = 1", config);
        }

        [Fact]
        public void AChangedValueIsReadBackAtTheNextLoad()
        {
            using Game game = Game.Started();
            // The edit needs the default duration of 90 to be written exactly this way; if that
            // text changes, Replace does nothing and the assertion below fails.
            File.WriteAllText(game.ConfigPath, File.ReadAllText(game.ConfigPath).Replace("Event Duration = 90", "Event Duration = 12"));
            // Starting again reloads the config, which is how the edited value gets read.
            game.Start();
            Assert.Equal(12f, ModConfig.EventDuration.Value);
        }

        [Fact]
        public void EventsAreChosenAnnouncedStartedAndStoppedOnTheirOwn()
        {
            using Game game = Game.Started(config: QuickEvents);
            // After 9 seconds the 10 second gap has not yet run out, so nothing is active; one
            // more second reaches it exactly.
            game.Run("wait 9");
            Assert.Empty(game.Plugin.m_activeEvents);
            game.Run("wait 1");
            AbstractEvent started = Assert.Single(game.Plugin.m_activeEvents);
            Assert.True(started.IsActive());
            // A start posts both the announcement and the popup description to the chat log.
            Assert.Contains(started.GetAnnouncement(), RoR2.Chat.readOnlyLog);
            Assert.Contains(started.GetPopupDescription(), RoR2.Chat.readOnlyLog);
            // Five more seconds equals the configured duration, so the event ends by itself and
            // says so.
            game.Run("wait 5");
            Assert.False(started.IsActive());
            Assert.True(game.Said($"Stopped {started.GetEventConfigName()}."));
        }

        [Fact]
        public void OnlyEnabledEventsThatAreNotRunningArePicked()
        {
            // Every event but Vampires is disabled, whichever events the build holds.
            string disabled = string.Concat(typeof(AbstractEvent).Assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(AbstractEvent)) && !type.IsAbstract && type != typeof(EventVampires))
                .Select(type => $"[{type.Name.Substring("Event".Length)}]\nSectionEnabled = false\n"));
            using Game game = Game.Started(config: "[Main]\nTime Between Events = 10\nEvent Duration = 15\n" + disabled);
            // Vampires is the only enabled event, so it is the one chosen at 10 seconds.
            game.Run("wait 10");
            Assert.True(game.Event("Vampires").IsActive());
            // At 20 seconds Vampires still has 5 of its 15 seconds left, and no other event may be
            // picked.
            game.Run("wait 10");
            Assert.True(game.Said("No event can start now."));
            // TimeWarp has its section disabled, so it is never started, no matter how much time
            // passes.
            game.Run("wait 40");
            Assert.False(game.Said("Started TimeWarp."));
        }

        [Fact]
        public void StartQueueAndStopByIdOrName()
        {
            using Game game = Game.Started(config: QuickEvents);
            AbstractEvent timeWarp = game.Event("TimeWarp");
            // An event can be started by its numeric Id as well as by its name.
            game.Run($"start_event {timeWarp.Id}");
            Assert.True(timeWarp.IsActive());
            // The lowercase name still finds Vampires, so name lookup ignores case.
            game.Run("queue_event vampires");
            Assert.Equal(new[] { game.Event("Vampires") }, game.Plugin.m_upcomingEvents);
            game.Run("stop_event TimeWarp");
            Assert.False(timeWarp.IsActive());
            // At the next pick the queued event starts instead of a random one and leaves the
            // queue.
            game.Run("wait 10");
            Assert.True(game.Event("Vampires").IsActive());
            Assert.Empty(game.Plugin.m_upcomingEvents);
            game.Run("start_event TimeWarp");
            // "all" stops every active event at once.
            game.Run("stop_event all");
            Assert.Empty(game.Plugin.m_activeEvents);
        }

        [Fact]
        public void AnUnknownNameOrAStopWithNothingRunningIsAnsweredPlainly()
        {
            using Game game = Game.Started();
            game.Run("start_event NoSuchEvent");
            Assert.True(game.Said("No event has the id or name 'NoSuchEvent'."));
            game.Run("stop_event all");
            Assert.True(game.Said("No event is running."));
            game.Run("stop_event Vampires");
            Assert.True(game.Said("Vampires is not running."));
            game.Run("start_event");
            Assert.True(game.Said("Usage: start_event <id|name>"));
        }

        [Fact]
        public void WhenDisabledNothingStarts()
        {
            using Game game = Game.Started(config: QuickEvents.Replace("[Main]\n", "[Main]\nEnabled = false\n"));
            game.Run("wait 30");
            game.Run("start_event TimeWarp");
            Assert.Empty(game.Plugin.m_activeEvents);
            Assert.True(game.Said("Random events are disabled in the config."));
        }

        [Fact]
        public void TheEndOfTheStageStopsTheEvents()
        {
            using Game game = Game.Started();
            game.Run("start_event Vampires");
            // Destroying the stage object ends the stage, and one wait gives the plugin a tick to
            // stop what is running.
            UnityEngine.Object.Destroy(RoR2.Stage.instance.gameObject);
            game.Run("wait 1");
            Assert.Empty(game.Plugin.m_activeEvents);
        }
    }
}
