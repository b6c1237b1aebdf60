/*
 * Runs whole games through console commands and checks three things: TimeWarp's slows on monsters,
 * the drain and heal of Vampires on players, and the status log. Each test starts a game and
 * spawns bodies through the host. It then issues start_event, wait and stop_event, and reads
 * buffs, stats, health or the game's output. Disposing the game ends each test.
 */
using System.Linq;
using RoR2;
using Xunit;

namespace RandomEvents.Tests
{
    public class EventTests
    {
        [Fact]
        public void TimeWarpSlowsTheMonstersUntilItStops()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            game.Run("start_event TimeWarp");
            // This beetle spawns after the event has started, so the slows must reach monsters
            // that spawn during the event, not only those present at its start.
            CharacterBody late = game.Host.Spawn("BeetleBody").Single();
            game.Run("wait 1");
            foreach (CharacterBody monster in new[] { beetle, late })
            {
                Assert.Equal(1, monster.GetBuffCount(RoR2Content.Buffs.Slow50));
                Assert.Equal(1, monster.GetBuffCount(RoR2Content.Buffs.Slow60));
                Assert.Equal(1, monster.GetBuffCount(RoR2Content.Buffs.Slow80));
                // With all three slows, attack speed falls to about a third and the primary
                // cooldown scale grows to 2.9, while the player keeps no buffs and attack speed 1.
                Assert.InRange(monster.attackSpeed, 0.34f, 0.35f);
                Assert.Equal(2.9f, monster.skillLocator.primary.cooldownScale, 2);
            }
            CharacterBody player = game.Host.Bodies.First(body => body.isPlayerControlled);
            Assert.Equal(0, player.activeBuffsListCount);
            Assert.Equal(1f, player.attackSpeed);
            game.Run("stop_event TimeWarp");
            game.Run("wait 1");
            // Only the first beetle is checked again: after the stop and a second of waiting it
            // has no buffs, and attack speed and cooldown scale are back to 1.
            Assert.Equal(0, beetle.activeBuffsListCount);
            Assert.Equal(1f, beetle.attackSpeed);
            Assert.Equal(1f, beetle.skillLocator.primary.cooldownScale);
        }

        [Fact]
        public void VampiresDrainNearPlayersAndHealThoseWhoHit()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody near = game.Host.Bodies[0];
            CharacterBody far = game.Host.Bodies[1];
            // The second player is moved 100 m along x, away from the beetle, and keeps its 100
            // health while the first is drained.
            far.transform.position = beetle.transform.position + new UnityEngine.Vector3(100f, 0f, 0f);
            game.Run("start_event Vampires");
            game.Run("wait 1");
            // A quarter second drains 15% of 100 a second: 3.75 health per tick.
            Assert.InRange(near.healthComponent.health, 80f, 90f);
            Assert.Equal(100f, far.healthComponent.health);
            float before = near.healthComponent.health;
            game.Host.Hit(near, beetle, 50f);
            // A 50 damage hit on the beetle heals the hitter by 10, a fifth of the damage dealt.
            Assert.Equal(before + 10f, near.healthComponent.health, 3);
            game.Run("wait 30");
            // Thirty seconds would drain far more than 100 health, yet the player is left at
            // exactly 1, so the drain does not kill.
            Assert.Equal(1f, near.healthComponent.health);
            game.Run("stop_event Vampires");
            game.Host.Hit(near, beetle, 10f);
            // After the stop, hitting heals nothing.
            Assert.Equal(1f, near.healthComponent.health);
        }

        [Fact]
        public void TheStatusLogReportsWhileEventsRunAndWarnsOfABodyShrunkToNothing()
        {
            using Game game = Game.Started();
            game.Host.Spawn("BeetleBody", 2);
            game.Run("wait 20");
            // Twenty seconds with no active event produce no status line.
            Assert.False(game.Said("Status:"));
            game.Run("start_event TimeWarp");
            game.Run("wait 10");
            // After ten seconds with an event running, the line counts bodies per team, the most
            // common monster, projectiles and active events.
            Assert.True(game.Said("bodies by team: Player 2, Monster 2; most monsters: BeetleBody 2; projectiles: 0; active events: 1."));
            CharacterBody beetle = game.Host.Bodies.Last();
            beetle.inventory.GiveItemPermanent(DLC4Content.Items.ReduceCharacterScale, 100);
            game.Run("wait 1");
            // 100 shrink items against no growth items count as shrunk to nothing, and the warning
            // names the events running at the time.
            Assert.True(game.Said("BeetleBody shrank to nothing: 100 shrink items, 0 growth items. Active events: TimeWarp."));
        }
    }
}
