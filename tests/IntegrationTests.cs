/*
 * Checks the optional DebugToolkit and InLobbyConfig integrations: each must act only when its
 * plugin is loaded. Games started with the plugin's name as the last argument are compared with
 * games started plainly. A DebugToolkit with the right GUID but without the expected types must
 * lead to a warning and nothing worse.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Xunit;

namespace RandomEvents.Tests
{
    public class IntegrationTests
    {
        [Fact]
        public void DebugToolkitCompletesTheEventCommandsOnlyWhenLoaded()
        {
            using (Game game = Game.Started(2, null, "DebugToolkit"))
            {
                // Each completion reads id|config name, in the plugin's event order, and
                // stop_event also offers all.
                string events = string.Join(", ", game.Plugin.m_events.Select(ev => $"{ev.Id}|{ev.GetEventConfigName()}"));
                Assert.True(game.Said($"Completions for start_event: {events}"));
                Assert.True(game.Said($"Completions for queue_event: {events}"));
                Assert.True(game.Said($"Completions for stop_event: {events}, all"));
            }
            using (Game game = Game.Started())
            {
                Assert.False(game.Said("Completions for"));
                Assert.False(game.Said("Warning"));
            }
        }

        [Fact]
        public void InLobbyConfigGetsEverySectionWithoutTheSectionSwitchesOnlyWhenLoaded()
        {
            using (Game game = Game.Started(2, null, "InLobbyConfig"))
            {
                string entry = game.Output.Single(line => line.Contains("Config entry Random Events:"));
                Assert.Contains("[Main] Enabled, Time Between Events, Event Duration, Unsafe Items", entry);
                Assert.All(game.Plugin.m_events, ev => Assert.Contains($"[{ev.GetEventConfigName()}] Weight", entry));
                // The entry lists the Main settings and one Weight per event section, but no
                // per-section switch.
                Assert.DoesNotContain("SectionEnabled", entry);
            }
            using (Game game = Game.Started())
            {
                Assert.False(game.Said("Config entry"));
            }
        }

        // A DebugToolkit whose assembly lacks the completion types.
        [BepInPlugin("iHarbHD.DebugToolkit", "DebugToolkit", "0.1.0")]
        private class OlderDebugToolkit : BaseUnityPlugin
        {
        }

        [Fact]
        public void ADebugToolkitWithoutTheExpectedTypesOnlyGivesAWarning()
        {
            using Game game = Game.Started();
            // OlderDebugToolkit carries DebugToolkit's GUID but none of its completion types, so
            // loading it beside RandomEvents must end in the warning.
            Chainloader.Start(new[] { typeof(OlderDebugToolkit), typeof(RandomEvents) });
            Assert.True(game.Said("Could not add the event commands to DebugToolkit's autocompletion"));
        }
    }
}
