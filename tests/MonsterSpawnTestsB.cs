/*
 * These tests cover events that add a card to the pool, replace the pool, or alter monsters as
 * they spawn, using the credit helper from MonsterSpawnTestsA. Every game starts with
 * EquipmentTests.HandStarted, so no event starts unless a test starts it. DirectorSpawns gives the
 * director a budget, lets it spend for half a second, and returns every body that is not
 * player-controlled. SpawnedUnder runs a whole start, spend and stop cycle and checks that the
 * event's card is appended to the pool and later removed. Name reads body names from BodyCatalog
 * so that bodies can be compared by type.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;
using static RandomEvents.Tests.MonsterSpawnTestsA;

namespace RandomEvents.Tests
{
    public class MonsterSpawnTestsB
    {
        // No event starts on its own while a test runs.
        private static string Name(CharacterBody body) => BodyCatalog.GetBodyName(body.bodyIndex);

        /// <summary>
        /// Every body without a player controller counts, so hostile drones and split-off monsters
        /// are included along with ordinary spawns.
        /// </summary>
        private static List<CharacterBody> Monsters(Game game) => game.Host.Bodies.Where(body => !body.isPlayerControlled).ToList();

        // The combat director gets the credits and spends them on the pool for half a second.
        private static List<CharacterBody> DirectorSpawns(Game game, float credits)
        {
            SetCredits(credits);
            game.Run("director");
            game.Run("wait 0.5");
            return Monsters(game);
        }

        // Starts the event, whose card joins the pool, lets the director spend on that pool, and
        // stops the event, whose card leaves it; returns the spawned bodies of that name.
        private static List<CharacterBody> SpawnedUnder(Game game, string eventName, string bodyName, string card)
        {
            game.Run("start_event " + eventName);
            // The event's card must be the last entry in the pool, which shows it was appended.
            Assert.Equal(card, ItemEventTests.Pool().Last());
            // The 200 credits can also buy other cards, so the bodies are filtered by name, and at
            // least one must be of the event's kind.
            List<CharacterBody> spawned = DirectorSpawns(game, 200f).Where(body => Name(body) == bodyName).ToList();
            Assert.NotEmpty(spawned);
            game.Run("stop_event " + eventName);
            Assert.DoesNotContain(card, ItemEventTests.Pool());
            return spawned;
        }

        [Fact]
        public void DroneUprisingSpawnsHostileDronesThatTakeFourTimesTheDamage()
        {
            using Game game = Game.Started(config: EquipmentTests.HandStarted);
            game.Run("start_event DroneUprising");
            // DroneUprising replaces every card with a hostile drone card.
            Assert.All(ItemEventTests.Pool(), card => Assert.StartsWith("cscHostile", card));
            List<CharacterBody> drones = DirectorSpawns(game, 100f);
            Assert.NotEmpty(drones);
            Assert.All(drones, drone => Assert.NotNull(drone.GetComponent<EventDroneUprising.HostileDrone>()));
            // Each hostile drone spawns at half attack speed.
            Assert.All(drones, drone => Assert.Equal(0.5f, drone.attackSpeed));
            game.Host.Hit(game.Player(1), drones[0], 10f);
            // Four times the damage: a 10 hit takes 40 of 100 health, leaving 60.
            Assert.Equal(60f, drones[0].healthComponent.health);
            game.Run("stop_event DroneUprising");
            game.Run("wait 0.1");
            // Stopping the event removes the hostile drones it spawned, leaving no monsters.
            Assert.Empty(Monsters(game));
            // The pool returns to the stage's five cards, none of them hostile.
            Assert.Equal(5, ItemEventTests.Pool().Count);
            Assert.DoesNotContain(ItemEventTests.Pool(), card => card.StartsWith("cscHostile"));
        }

        [Fact]
        public void AHostileDronesHitsAreRationedByItsCostAndItLeavesNoBrokenDrone()
        {
            using Game game = Game.Started(config: EquipmentTests.HandStarted);
            game.Run("start_event DroneUprising");
            CharacterBody drone = game.Host.Spawn("BackupDroneBody").Single();
            CharacterBody player = game.Player(1);
            // The player's health is raised to 1000 so that both limits on a drone's hits can be
            // measured without killing the player.
            player.baseMaxHealth = 1000f;
            player.RecalculateStats();
            player.healthComponent.health = 1000f;
            // A 40-credit drone at level 1 deals 6.5 × 16 × 40 / 125 × 0.5 = 16.64 a second, a
            // second's worth at most, and never more than half of a hit.
            game.Host.Hit(drone, player, 10f);
            // Half of a 10 hit is 5, under the 16.64 cap, so 1000 drops to 995.
            Assert.Equal(995f, player.healthComponent.health, 3);
            game.Host.Hit(drone, player, 100f);
            // Half of a 100 hit is 50, so the 16.64 cap applies instead.
            Assert.Equal(1000f - 16.64f, player.healthComponent.health, 3);
            game.Host.Hit(player, drone, 100f);
            // Killing the drone must leave no interactable whose name ends in "Broken".
            Assert.DoesNotContain(Object.FindObjectsOfType<PurchaseInteraction>(), interaction => interaction.name.EndsWith("Broken"));
        }

        [Fact]
        public void LynxPupsMakeHalfTheSpawnsAndEveryPupGrowsAndAttacksSlowly()
        {
            using Game game = Game.Started(config: EquipmentTests.HandStarted);
            // This sums the pool's weight before the pup card joins, for the check at the end of
            // the test.
            float poolWeight = MonsterPool.GetChoices().Sum(choice => choice.weight);
            List<CharacterBody> pups = SpawnedUnder(game, "LynxPups", "MiniLynxBody", "cscGiantMiniLynx");
            // Each pup is 1.5 times the normal scale, has 150 max health, and attacks at half
            // speed.
            Assert.All(pups, pup => Assert.Equal(1.5f, pup.currentScale));
            Assert.All(pups, pup => Assert.Equal(150f, pup.maxHealth, 3));
            Assert.All(pups, pup => Assert.Equal(0.5f, pup.attackSpeed));
            game.Run("start_event LynxPups");
            // The pup card weighs as much as the rest of the pool together. For example, five
            // cards of weight 1 give the pup a weight of 5, which is half of 10.
            Assert.Equal(poolWeight, MonsterPool.GetChoices().Last().weight);
        }

        [Fact]
        public void StatuesAreGiantGoldenWalkersThatBurstIntoThreeRealMonsters()
        {
            using Game game = Game.Started(config: EquipmentTests.HandStarted);
            game.Run("start_event Statues");
            // Statues narrows the pool to the first three cards and drops both wisps.
            Assert.Equal(new[] { "cscBeetle", "cscLemurian", "cscGolem" }, ItemEventTests.Pool());
            CharacterBody statue = game.Host.Spawn("BeetleBody").Single();
            game.Run("wait 1");
            // After a second the spawned beetle is a statue: twice its size, held in the Midas
            // frozen state, with its AI switched off.
            Assert.Equal(2f, statue.currentScale);
            Assert.IsType<EntityStates.MidasTouchFrozenState>(statue.GetComponent<EntityStateMachine>().state);
            Assert.False(statue.master.GetComponent<BaseAI>().enabled);
            // Twice the credits: the one payment so far, 2 whole credits of 2.1, is doubled.
            Assert.Equal(4f, game.Credits);
            game.Host.Hit(game.Player(1), statue, 100000f);
            game.Run("wait 0.1");
            List<CharacterBody> burst = Monsters(game);
            // Killing the statue releases three beetles of normal size, and each spawns with the
            // Immune buff.
            Assert.Equal(3, burst.Count);
            Assert.All(burst, beetle => Assert.Equal("BeetleBody", Name(beetle)));
            Assert.All(burst, beetle => Assert.Equal(1f, beetle.currentScale));
            Assert.All(burst, beetle => Assert.True(beetle.HasBuff(RoR2Content.Buffs.Immune)));
            game.Run("stop_event Statues");
            Assert.Equal(5, ItemEventTests.Pool().Count);
        }

        [Fact]
        public void StatuesRefuseAStageWhosePoolHasNoWalkers()
        {
            using Game game = Game.Started(config: EquipmentTests.HandStarted);
            // Only the flyers are left: the pool has monsters, but none that walks.
            var pool = new WeightedSelection<DirectorCard>();
            // Only cards on the air node graph are kept.
            MonsterPool.GetChoices().Where(choice => choice.value.spawnCard.nodeGraphType == RoR2.Navigation.MapNodeGroup.GraphType.Air).ToList().ForEach(pool.AddChoice);
            ClassicStageInfo.instance.monsterSelection = pool;
            Assert.NotEmpty(ItemEventTests.Pool());
            game.Run("start_event Statues");
            Assert.True(game.Said("Statues cannot start"));
            Assert.Empty(game.Plugin.m_activeEvents);
        }

        [Fact]
        public void VoidInfectionSpawnsVoidInfestorsOnTheVoidTeam()
        {
            using Game game = Game.Started(config: EquipmentTests.HandStarted);
            List<CharacterBody> infestors = SpawnedUnder(game, "VoidInfection", "VoidInfestorBody", "cscVoidInfestor");
            // Both the body's team component and its master are on the Void team.
            Assert.All(infestors, infestor => Assert.Equal(TeamIndex.Void, infestor.teamComponent.teamIndex));
            Assert.All(infestors, infestor => Assert.Equal(TeamIndex.Void, infestor.master.teamIndex));
        }

        [Fact]
        public void SwarmQueenSendsBeetlesWithWalkersAndWispsWithFlyers()
        {
            using Game game = Game.Started(config: EquipmentTests.HandStarted);
            game.Run("start_event SwarmQueen");
            game.Host.Spawn("LemurianBody");
            game.Host.Spawn("WispBody");
            game.Run("wait 0.1");
            List<string> names = Monsters(game).Select(Name).ToList();
            // The lemurian walks, so it brings three beetles; the wisp flies, so it brings three
            // more wisps, for four wisps in all.
            Assert.Equal(1, names.Count(name => name == "LemurianBody"));
            Assert.Equal(3, names.Count(name => name == "BeetleBody"));
            Assert.Equal(4, names.Count(name => name == "WispBody"));
            game.Run("stop_event SwarmQueen");
            game.Host.Spawn("LemurianBody");
            // Once the event is stopped, a new lemurian comes alone: the eight bodies already
            // spawned plus one makes nine.
            Assert.Equal(9, Monsters(game).Count);
        }
    }
}
