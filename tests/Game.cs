using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using RandomEvents;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RandomEvents.Tests
{
    // A game for one test: the example's host with the plug-in loaded, its own config folder,
    // and every line of the log and chat kept. The config file may be written before the start.
    public sealed class Game : IDisposable
    {
        public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "RandomEventsTests", Guid.NewGuid().ToString("N"));
        public readonly List<string> Output = new List<string>();
        public Host Host;

        public string ConfigPath => Path.Combine(ConfigFolder, "RandomEvents.cfg");

        public Game Start(int players = 2, string config = null, params string[] with)
        {
            // The plug-in looks for InLobbyConfig and ShareSuite once a process; each test is a start of its own.
            typeof(ModCompatibilityInLobbyConfig).GetField("_enabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(ModCompatibilityShareSuite).GetField("_enabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            if (config != null)
            {
                Directory.CreateDirectory(ConfigFolder);
                File.WriteAllText(ConfigPath, config);
            }
            Host = new Host(players, 0, ConfigFolder, Output.Add, with);
            return this;
        }

        public static Game Started(int players = 2, string config = null, params string[] with) => new Game().Start(players, config, with);

        public RandomEvents Plugin => RandomEvents.instance;

        // The body of the player with that number, counted from 1 as the host names them.
        public CharacterBody Player(int number) => PlayerCharacterMasterController.instances[number - 1].master.GetBody();

        // The combat director's credits.
        public float Credits => UnityEngine.Object.FindObjectsOfType<CombatDirector>().Single().monsterCredit;

        public AbstractEvent Event(string name) => Plugin.m_events.Single(ev => ev.GetEventConfigName() == name);

        public string Run(string line) => Host.Execute(line);

        public bool Said(string text) => Output.Any(line => line.Contains(text));

        public void Dispose()
        {
            Assert.Empty(Engine.exceptions);
            if (Directory.Exists(ConfigFolder))
            {
                Directory.Delete(ConfigFolder, true);
            }
        }
    }
}
