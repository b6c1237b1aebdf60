/*
 * Drives the Deathmatch event through console commands on a started game. It checks that players
 * are split onto separate teams at the start, that kills are announced and scored, that the dead
 * revive within 4 s, and that the winner is rewarded when the round ends or is stopped, with
 * everyone going back to the player team. Each test starts its own game with ShortRounds, runs
 * "start_event Deathmatch", moves time forward with "wait", hits with Host.Hit, and then reads
 * announcements through Said and state from the game objects. The 20 s round and the 4 s and 10 s
 * waits are the points the assertions are built on.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RandomEvents.Tests
{
    public class DeathmatchTests
    {
        // Rounds of 20 s, and no event starts on its own meanwhile.
        private const string ShortRounds = "[Main]\nTime Between Events = 1000\nEvent Duration = 20\n";

        /// <summary>
        /// Read again on every call, so it follows each team change the event makes.
        /// </summary>
        private static TeamIndex Team(Game game, int number) => game.Player(number).teamComponent.teamIndex;

        [Fact]
        public void PlayersFightScoreReviveAndTheWinnerIsRewardedWhenTheRoundEnds()
        {
            using Game game = Game.Started(config: ShortRounds);
            // Host.Bodies also holds player bodies, so a count of two after the start means both
            // beetles are gone and only the two players remain.
            game.Host.Spawn("BeetleBody", 2);
            // The player team is set to level 3 so the check below can show that the team a player
            // is moved to takes that level.
            TeamManager.instance.SetTeamLevel(TeamIndex.Player, 3);
            game.Run("start_event Deathmatch");
            Assert.True(game.Said("Deathmatch: every player for themselves!"));
            Assert.NotEqual(Team(game, 1), Team(game, 2));
            Assert.Equal(3u, TeamManager.instance.GetTeamLevel(Team(game, 2)));
            Assert.Equal(2, game.Host.Bodies.Count);
            // A kill during the match must leave this value as it is, and the end of the round
            // must raise it.
            float credit = game.Credits;
            // The second player's client is sent the brand on the first player, not on its own body; the
            // server's body has none.
            game.Run("wait 1");
            // received is keyed by body and yields an int array; its second entry for the first
            // player must be the brand's buff index.
            int[] sent = NetworkServer.connections[1].received[game.Player(1)];
            Assert.Equal((int)DLC4Content.Buffs.MalignantAttractionActive.buffIndex, sent[1]);
            Assert.Equal(0, game.Player(1).activeBuffsListCount);
            Assert.Equal(0, NetworkServer.connections[1].received[game.Player(2)][0]);

            // 500 is far above the 100 health a player has here (see the last test), so player 2
            // dies and player 1 scores.
            game.Host.Hit(game.Player(1), game.Player(2), 500f);
            Assert.True(game.Said("Player 1</color> killed <color=#f4c05a>Player 2</color>. <color=#f4c05a>Player 1</color> has 1 kills."));
            Assert.False(game.Player(2).healthComponent.alive);
            game.Run("wait 4");
            Assert.True(game.Player(2).healthComponent.alive);
            // Killing another player in the match earns no Credits.
            Assert.Equal(credit, game.Credits);

            // Twenty more seconds carry the round past its 20 s duration, which ends the event.
            game.Run("wait 20");
            Assert.True(game.Said("Player 1</color> wins with 1 kills and gets"));
            Assert.Empty(game.Plugin.m_activeEvents);
            // The winner's reward is exactly one Tier2 item among those player 1 acquired.
            Assert.Equal(1, game.Player(1).inventory.itemAcquisitionOrder.Count(item => ItemCatalog.GetItemDef(item).tier == ItemTier.Tier2));
            Assert.Equal(TeamIndex.Player, Team(game, 2));
            // Player 2 fought on Neutral (see the pickup test), which the start raised to the
            // player level of 3; the end puts it back to 1.
            Assert.Equal(1u, TeamManager.instance.GetTeamLevel(TeamIndex.Neutral));
            // Once the round is over, the brand no longer appears in what the second client
            // receives about the first player.
            Assert.DoesNotContain((int)DLC4Content.Buffs.MalignantAttractionActive.buffIndex, NetworkServer.connections[1].received[game.Player(1)]);
            Assert.True(game.Credits > credit);
        }

        [Fact]
        public void UpToThreePlayersFightAloneAndFourFightInTwoTeams()
        {
            using Game game = Game.Started(3, ShortRounds);
            game.Run("start_event Deathmatch");
            // Three distinct teams among three players means each of them fights alone.
            Assert.Equal(3, Enumerable.Range(1, 3).Select(number => Team(game, number)).Distinct().Count());

            // Restarts the same Game object with four players and the same config.
            game.Start(4, ShortRounds);
            game.Run("start_event Deathmatch");
            Assert.True(game.Said("Team Deathmatch: two teams, one winner!"));
            // Grouping the four players by team must give two groups of two.
            Assert.Equal(new[] { 2, 2 }, Enumerable.Range(1, 4).GroupBy(number => Team(game, number)).Select(team => team.Count()));
        }

        [Fact]
        public void EqualScoresAreADrawAndEachGetsAWhiteItem()
        {
            using Game game = Game.Started(config: ShortRounds);
            game.Run("start_event Deathmatch");
            // Player 1 kills player 2, then after the 4 s revive player 2 kills player 1, so each
            // has one kill when the round ends.
            game.Host.Hit(game.Player(1), game.Player(2), 500f);
            game.Run("wait 4");
            game.Host.Hit(game.Player(2), game.Player(1), 500f);
            game.Run("wait 20");
            Assert.True(game.Said("Draw between"));
            foreach (int number in new[] { 1, 2 })
            {
                // Single also proves that each player got exactly one item, and it must be Tier1.
                Assert.Equal(ItemTier.Tier1, ItemCatalog.GetItemDef(game.Player(number).inventory.itemAcquisitionOrder.Single()).tier);
            }
        }

        [Fact]
        public void ABossThatAppearsEndsTheMatchAndStays()
        {
            using Game game = Game.Started(config: ShortRounds);
            game.Run("start_event Deathmatch");
            // A boss master is made apart from the players and its body is placed 20 units along
            // x; the event must notice it within one second.
            var boss = Object.Instantiate(GameContent.MasterPrefab(BodyCatalog.FindBodyPrefab("TitanBody"), false)).GetComponent<CharacterMaster>();
            boss.isBoss = true;
            boss.SpawnBody(new Vector3(20f, 0f, 0f), Quaternion.identity);
            game.Run("wait 1");
            Assert.True(game.Said("TitanBody appeared! The match is over."));
            Assert.True(game.Said("Nobody scored."));
            Assert.Empty(game.Plugin.m_activeEvents);
            // The match ends without the boss being killed, and player 2 is back on the player
            // team.
            Assert.True(boss.GetBody().healthComponent.alive);
            Assert.Equal(TeamIndex.Player, Team(game, 2));
        }

        [Fact]
        public void BrokenItemsAndLostDronesComeBackAfterTheRound()
        {
            using Game game = Game.Started(config: ShortRounds);
            // Gives player 2 two FragileDamageBonus; the 90-damage hit below turns both into
            // FragileDamageBonusConsumed.
            game.Run("give 2 FragileDamageBonus 2");
            // An equipment drone owned by player 1, which player 2 kills below.
            CharacterBody drone = game.Host.Spawn("EquipmentDroneBody", 1, game.Player(1)).Single();
            game.Run("start_event Deathmatch");
            game.Host.Hit(game.Player(1), game.Player(2), 90f);
            Assert.Equal(2, game.Player(2).inventory.GetItemCountEffective(DLC1Content.Items.FragileDamageBonusConsumed));
            game.Host.Hit(game.Player(2), drone, 500f);
            // The killed drone leaves no EquipmentDroneBroken object behind.
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), thing => thing.name == "EquipmentDroneBroken");
            game.Run("stop_event Deathmatch");
            Assert.True(game.Said("Broken items and lost drones are restored."));
            Assert.Equal(2, game.Player(2).inventory.GetItemCountEffective(DLC1Content.Items.FragileDamageBonus));
            Assert.Equal(0, game.Player(2).inventory.GetItemCountEffective(DLC1Content.Items.FragileDamageBonusConsumed));
            // The restored drone is the one master whose body name starts with EquipmentDroneBody;
            // it must belong to player 1 again and be on the player team.
            CharacterMaster back = CharacterMaster.readOnlyInstancesList.Single(master => master.GetBody() && master.GetBody().name.StartsWith("EquipmentDroneBody"));
            Assert.Equal(game.Player(1).master, back.minionOwnership.ownerMaster);
            Assert.Equal(TeamIndex.Player, back.teamIndex);
        }

        [Fact]
        public void APlayerMovedOffThePlayerTeamStillTakesPickups()
        {
            using Game game = Game.Started(config: ShortRounds);
            game.Run("start_event Deathmatch");
            // A pickup one unit to the right of player 2, who is on Neutral during the match;
            // within a second it must be in player 2's inventory.
            var pickup = new GameObject("Pickup");
            pickup.transform.position = game.Player(2).transform.position + Vector3.right;
            pickup.AddComponent<GenericPickupController>().pickup = new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(RoR2Content.Items.Feather.itemIndex) };
            game.Run("wait 1");
            Assert.Equal(1, game.Player(2).inventory.GetItemCountEffective(RoR2Content.Items.Feather));
            Assert.Equal(TeamIndex.Neutral, Team(game, 2));
        }

        [Fact]
        public void PlayersCannotHurtEachOtherForTenSecondsAfterTheStop()
        {
            using Game game = Game.Started(config: ShortRounds);
            // The event is stopped right away, so the ten seconds count from the stop.
            game.Run("start_event Deathmatch");
            game.Run("stop_event Deathmatch");
            game.Host.Hit(game.Player(1), game.Player(2), 10f);
            // An unchanged 100 shows the hit was blocked; 90 after the wait shows that damage gets
            // through again.
            Assert.Equal(100f, game.Player(2).healthComponent.health);
            game.Run("wait 10");
            game.Host.Hit(game.Player(1), game.Player(2), 10f);
            Assert.Equal(90f, game.Player(2).healthComponent.health);
        }
    }
}
