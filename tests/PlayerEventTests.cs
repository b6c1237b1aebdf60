using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace RandomEvents.Tests
{
    public class PlayerEventTests
    {
        // No event starts on its own, and an event runs 20 s.
        private const string HandStarted = "[Main]\nTime Between Events = 1000\nEvent Duration = 20\n";

        private static CharacterBody Carrier(Game game) => game.Host.Bodies.Single(body => body.HasBuff(DLC4Content.Buffs.WakeTarget));

        [Fact]
        public void TheBombPassesOnTouchAndKillsWhoeverCarriesItAtDetonation()
        {
            using Game game = Game.Started(3, HandStarted);
            CharacterBody[] players = game.Host.Bodies.ToArray();
            for (int i = 0; i < players.Length; i++)
            {
                players[i].transform.position = new Vector3(300f * i, 0f, 0f);
            }
            game.Run("start_event HotPotato");
            CharacterBody first = Carrier(game);
            CharacterBody second = players.First(body => body != first);
            second.transform.position = first.transform.position + Vector3.right;
            game.Run("wait 2");
            Assert.Same(second, Carrier(game));
            // The cooldown keeps the bomb from bouncing straight back.
            game.Run("wait 0.5");
            Assert.Same(second, Carrier(game));
            second.transform.position += new Vector3(0f, 0f, 600f);
            game.Run("wait 15");
            Assert.True(game.Said("The bomb exploded on <color=#f0c040>" + second.GetUserName()));
            Assert.False(second.healthComponent.alive);
            Assert.Equal(2, Helper.GetLivingPlayerBodies().Count);
            game.Run("stop_event HotPotato");
        }
    }
}
