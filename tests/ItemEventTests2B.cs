/*
 * Drives the arena, red-light and alpha events through console commands on a started game, then
 * checks what each event hands out by reading item counts, buffs, health and chat lines. Stopping
 * an event must take all of it back. Each test owns its game through a using block. It runs
 * commands in a fixed order (teleporter, start_event, wait, stop_event) and checks state between
 * them. Players are moved by setting their positions directly, and wait advances time so the event
 * reacts.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static RandomEvents.Tests.ItemEventTests;

namespace RandomEvents.Tests
{
    // The events that hand out items in an arena, at red light and around an alpha.
    public class ItemEventTests2B
    {
        [Fact]
        public void PressurePlatesGiveEveryPlayerBandsOnceBothArePressed()
        {
            using Game game = Game.Started();
            game.Run("teleporter");
            game.Run("start_event PressurePlates");
            // Starting and stopping once first proves a stop removes both plates. The second start
            // then proves the event can be run again.
            game.Run("stop_event PressurePlates");
            Assert.Empty(Object.FindObjectsOfType<PressurePlateController>());
            game.Run("start_event PressurePlates");
            PressurePlateController[] plates = Object.FindObjectsOfType<PressurePlateController>();
            Assert.Equal(2, plates.Length);
            // One pressed plate alone must pay nothing. The 0.1 s wait lets the plate notice
            // player 1, and the item total stays 0 until player 2 stands on the other plate.
            game.Player(1).transform.position = plates[0].transform.position;
            game.Run("wait 0.1");
            Assert.Equal(0, TotalItems(game.Player(1)));
            game.Player(2).transform.position = plates[1].transform.position;
            game.Run("wait 0.1");
            // With both plates pressed, each player holds 20 of each band. The plates are then
            // gone, so the reward cannot be claimed a second time.
            foreach (CharacterBody player in new[] { game.Player(1), game.Player(2) })
            {
                Assert.Equal(20, Count(player, RoR2Content.Items.FireRing));
                Assert.Equal(20, Count(player, RoR2Content.Items.IceRing));
            }
            Assert.Empty(Object.FindObjectsOfType<PressurePlateController>());
            game.Run("stop_event PressurePlates");
            // The stop takes back every item the event gave, so both players' totals drop to 0.
            Assert.Equal(0, TotalItems(game.Player(1)) + TotalItems(game.Player(2)));
        }

        [Fact]
        public void RedLightRootsMonstersAfflictsMoversAndGreenLightPaysTheStill()
        {
            using Game game = StartedWithABeetle("RedLightGreenLight", out CharacterBody beetle, out CharacterBody walker);
            // The beetle is rooted as soon as red light starts. Player 1 is the walker, as the
            // chat line below names it.
            Assert.True(beetle.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot));
            game.Run("wait 2");
            // Moving player 1 to (5, 0, 5) after the first 2 s falls within red light, so it costs
            // one TonicAffliction and a chat line naming the player.
            game.Run("move 1 5 0 5");
            game.Run("wait 0.3");
            Assert.True(game.Said("Player 1</color> moved on red!"));
            Assert.Equal(1, Count(walker, RoR2Content.Items.TonicAffliction));
            // Red light ends within 5 s, and green light lasts at least 4.
            game.Run("wait 3");
            Assert.True(game.Said("Green light!"));
            // Under green light the root is gone. Only player 2, who never moved, gets a
            // ShinyPearl.
            Assert.False(beetle.HasBuff(RoR2Content.Buffs.LunarSecondaryRoot));
            Assert.Equal(0, Count(walker, RoR2Content.Items.ShinyPearl));
            Assert.Equal(1, Count(game.Player(2), RoR2Content.Items.ShinyPearl));
            game.Run("stop_event RedLightGreenLight");
            Assert.Equal(0, TotalItems(game.Player(1)) + TotalItems(game.Player(2)));
        }

        [Fact]
        public void AtRedLightOnlyStillPlayersAreSpared()
        {
            using Game game = StartedWithABeetle("RedLightGreenLight", out CharacterBody beetle, out CharacterBody walker);
            CharacterBody still = game.Player(2);
            // Judging starts 1.5 s into the red light, which lasts at least 3 s.
            for (int step = 1; step <= 18; step++)
            {
                // The walker steps 1 m every 0.1 s for 1.8 s, so it is still moving when judging
                // starts at 1.5 s and red light has not yet ended.
                walker.transform.position = new Vector3(step, 0f, 0f);
                game.Run("wait 0.1");
            }
            // The same 10 damage from the beetle takes the walker from 100 to 90, but leaves the
            // still player at 100.
            game.Host.Hit(beetle, walker, 10f);
            game.Host.Hit(beetle, still, 10f);
            Assert.Equal(90f, walker.healthComponent.health);
            Assert.Equal(100f, still.healthComponent.health);
        }

        [Fact]
        public void SafeZoneTradesAfflictionsForPearlsInsideItsWard()
        {
            using Game game = Game.Started();
            CharacterBody inside = game.Player(1);
            CharacterBody outside = game.Player(2);
            game.Run("teleporter");
            game.Run("start_event SafeZone");
            // After 1.5 s there is exactly one ward, of radius 10, and each player already carries
            // one affliction. Single fails if there are no wards or several.
            game.Run("wait 1.5");
            VerticalTubeZone ward = Object.FindObjectsOfType<VerticalTubeZone>().Single();
            Assert.Equal(10f, ward.radius);
            Assert.Equal(1, Count(inside, RoR2Content.Items.TonicAffliction));
            // Three seconds in the ward remove the affliction and pay three pearls.
            inside.transform.position = ward.transform.position;
            game.Run("wait 3");
            Assert.Equal(0, Count(inside, RoR2Content.Items.TonicAffliction));
            Assert.Equal(3, Count(inside, RoR2Content.Items.ShinyPearl));
            // One affliction every second tick outside.
            Assert.Equal(2, Count(outside, RoR2Content.Items.TonicAffliction));
            game.Run("stop_event SafeZone");
            Assert.Empty(Object.FindObjectsOfType<VerticalTubeZone>());
            // The stop must leave neither wards nor pressure plates behind.
            Assert.Empty(Object.FindObjectsOfType<PressurePlateController>());
            Assert.Equal(0, TotalItems(inside) + TotalItems(outside));
        }

        [Fact]
        public void TheAlphaGrowsAStrongMonsterAndFrenziesTheOthersUntilItStops()
        {
            using Game game = StartedWithABeetle("TheAlpha", out CharacterBody beetle, out CharacterBody player);
            game.Run("wait 0.5");
            // Apart from players, only the beetle and the alpha exist, so Single isolates the
            // alpha. It is expected at 1000 max health, scale 2 and as a member of the single
            // combat squad.
            CharacterBody alpha = game.Host.Bodies.Single(body => !body.isPlayerControlled && body != beetle);
            Assert.True(game.Said($"{BodyCatalog.GetBodyName(alpha.bodyIndex)} is the alpha!"));
            Assert.Equal(1000f, alpha.maxHealth);
            Assert.Equal(2f, alpha.currentScale);
            Assert.Contains(alpha.master, Object.FindObjectsOfType<CombatSquad>().Single().readOnlyMembersList);
            // The other monster is frenzied with TeamWarCry and one AlienHead.
            Assert.True(beetle.HasBuff(RoR2Content.Buffs.TeamWarCry));
            Assert.Equal(1, Count(beetle, RoR2Content.Items.AlienHead));
            game.Run("stop_event TheAlpha");
            // The stop restores 100 max health and scale 1, removes the squad, and strips the
            // beetle's buff and items.
            Assert.Equal(100f, alpha.maxHealth);
            Assert.Equal(1f, alpha.currentScale);
            Assert.Empty(Object.FindObjectsOfType<CombatSquad>());
            Assert.False(beetle.HasBuff(RoR2Content.Buffs.TeamWarCry));
            Assert.Equal(0, TotalItems(beetle));
        }

        [Fact]
        public void AFallenAlphaEndsTheFrenzyAndDropsAnItem()
        {
            using Game game = StartedWithABeetle("TheAlpha", out CharacterBody beetle, out CharacterBody player);
            game.Run("wait 0.5");
            CharacterBody alpha = game.Host.Bodies.Single(body => !body.isPlayerControlled && body != beetle);
            // A 10000 hit kills the alpha. Within 5 s the chat reports it, the beetle's frenzy and
            // items are gone, and exactly one pickup lies on the ground.
            game.Host.Hit(player, alpha, 10000f);
            game.Run("wait 5");
            Assert.True(game.Said("The alpha has fallen!"));
            Assert.False(beetle.HasBuff(RoR2Content.Buffs.TeamWarCry));
            Assert.Equal(0, TotalItems(beetle));
            Assert.Single(InstanceTracker.GetInstancesList<GenericPickupController>());
        }
    }
}
