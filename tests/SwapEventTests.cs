/*
 * Tests the events that move items or survivors between players, and the ItemSwap helper beneath
 * them. A game is started with one to three players, and items are handed out with console "give"
 * lines. Item counts are read as effective counts, indexed by ItemIndex. Most tests take each
 * player's counts before an event starts and require its stop to restore them exactly, which shows
 * every change is a reversible loan and not a real transfer. ItemSwap's loans show up as channeled
 * counts, and these can be negative.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using Xunit;

namespace RandomEvents.Tests
{
    public class SwapEventTests
    {
        /// <summary>
        /// The order of players here is the one the checks rely on: Players[0] receives the "give
        /// 1" items and Players[1] the "give 2" items.
        /// </summary>
        private static List<CharacterMaster> Players => PlayerCharacterMasterController.instances.Select(player => player.master).ToList();

        // Every item's effective count, indexed by ItemIndex.
        private static int[] Items(CharacterMaster master) => Enumerable.Range(0, ItemCatalog.itemCount).Select(item => master.inventory.GetItemCountEffective((ItemIndex)item)).ToArray();

        private static int Count(CharacterMaster master, ItemDef item) => master.inventory.GetItemCountEffective(item);

        /// <summary>
        /// Player 1 gets 3 feathers and 2 chains, player 2 gets a missile and a gland; the caller
        /// disposes of the returned game.
        /// </summary>
        private static Game TwoPlayersWithItems()
        {
            Game game = Game.Started();
            game.Run("give 1 Feather 3");
            game.Run("give 1 ChainLightning 2");
            game.Run("give 2 Missile 1");
            game.Run("give 2 BeetleGland 1");
            return game;
        }

        [Fact]
        public void InventoryRoulettePassesTheItemsRoundWithArmorExceptThoseNeverSwapped()
        {
            using Game game = TwoPlayersWithItems();
            CharacterMaster first = Players[0], second = Players[1];
            int[] firstOwn = Items(first), secondOwn = Items(second);
            game.Run("start_event InventoryRoulette");
            // With two players the roulette is a plain exchange: player 1 holds player 2's
            // missile, and player 2 holds player 1's feathers and chains.
            Assert.Equal(1, Count(first, RoR2Content.Items.Missile));
            Assert.Equal(0, Count(first, RoR2Content.Items.Feather));
            Assert.Equal(3, Count(second, RoR2Content.Items.Feather));
            Assert.Equal(2, Count(second, RoR2Content.Items.ChainLightning));
            Assert.Equal(0, Count(second, RoR2Content.Items.Missile));
            // The gland stays with its owner and is lent to nobody.
            Assert.Equal(1, Count(second, RoR2Content.Items.BeetleGland));
            Assert.Equal(0, Count(first, RoR2Content.Items.BeetleGland));
            // Player 1 is expected to carry 3 stacks of MinorArmorBuff while the event runs.
            Assert.Equal(3, first.GetBody().GetBuffCount(DLC4Content.Buffs.MinorArmorBuff));
            Assert.True(game.Said("<color=#f4c05a>Player 1</color> gets the items of <color=#f4c05a>Player 2</color>."));
            game.Run("stop_event InventoryRoulette");
            // Stopping restores both players' counts exactly and removes the armor.
            Assert.Equal(firstOwn, Items(first));
            Assert.Equal(secondOwn, Items(second));
            Assert.Equal(0, first.GetBody().GetBuffCount(DLC4Content.Buffs.MinorArmorBuff));
        }

        // Starts the event with two players' items, checks the first player's items while it runs,
        // and checks that its stop gives them all back.
        private static void RunAndStop(string eventName, System.Action<CharacterMaster> whileRunning)
        {
            using Game game = TwoPlayersWithItems();
            CharacterMaster first = Players[0];
            int[] own = Items(first);
            game.Run($"start_event {eventName}");
            whileRunning(first);
            game.Run($"stop_event {eventName}");
            Assert.Equal(own, Items(first));
        }

        [Fact]
        public void ShrineOfBalanceKeepsOneOfEachAndTurnsTheRestIntoNewItems()
        {
            RunAndStop("ShrineOfBalance", first =>
            {
                // Three feathers and two chains each come down to one.
                Assert.Equal(1, Count(first, RoR2Content.Items.Feather));
                Assert.Equal(1, Count(first, RoR2Content.Items.ChainLightning));
                // Two extra feathers and one extra chain become three items the player did not have.
                int[] balanced = Items(first);
                // The 5 original items stay 5: two kept, plus the 2 + 1 extras turned into three
                // new single items.
                Assert.Equal(5, balanced.Sum());
                Assert.All(balanced, count => Assert.InRange(count, 0, 1));
            });
        }

        [Fact]
        public void ShrineOfChaosTurnsEveryStackIntoAnotherItem()
        {
            RunAndStop("ShrineOfChaos", first =>
            {
                // Three feathers and two chains become three and two of two other items.
                Assert.NotEqual(3, Count(first, RoR2Content.Items.Feather));
                Assert.NotEqual(2, Count(first, RoR2Content.Items.ChainLightning));
                // Only the stack sizes survive: the positive counts, sorted, are exactly 2 and 3.
                Assert.Equal(new[] { 2, 3 }, Items(first).Where(count => count > 0).OrderBy(count => count));
            });
        }

        [Fact]
        public void ShrineOfOrderMakesEachTierOneItemWhileTheTeleporterIsIdle()
        {
            using Game game = TwoPlayersWithItems();
            CharacterMaster first = Players[0], second = Players[1];
            // Feather and ChainLightning share a tier; Missile and BeetleGland share another.
            Assert.Equal(RoR2Content.Items.Feather.tier, RoR2Content.Items.ChainLightning.tier);
            int[] own = Items(first);
            game.Run("start_event ShrineOfOrder");
            // Feathers and chains share a tier, so their 5 items become 5 of one of them, and
            // nothing else is held.
            Assert.Contains(5, new[] { Count(first, RoR2Content.Items.Feather), Count(first, RoR2Content.Items.ChainLightning) });
            Assert.Equal(5, Items(first).Sum());
            // The gland is never swapped, so the missile has no tier mate to merge with.
            Assert.Equal(1, Count(second, RoR2Content.Items.Missile));
            game.Run("stop_event ShrineOfOrder");
            Assert.Equal(own, Items(first));
            // Nor while a Void Fields cell charges, whichever of the arena's wards it is.
            var arena = new UnityEngine.GameObject("Arena").AddComponent<ArenaMissionController>();
            arena.nullWards = new[] { new UnityEngine.GameObject("Idle"), new UnityEngine.GameObject("Charging") };
            arena.nullWards[0].AddComponent<HoldoutZoneController>().enabled = false;
            arena.nullWards[1].AddComponent<HoldoutZoneController>();
            game.Run("start_event ShrineOfOrder");
            Assert.False(game.Event("ShrineOfOrder").IsActive());
            arena.nullWards[1].GetComponent<HoldoutZoneController>().enabled = false;
            // With no ward charging, the "teleporter" line makes the teleporter no longer idle, so
            // the event is refused again.
            game.Run("teleporter");
            game.Run("start_event ShrineOfOrder");
            Assert.False(game.Event("ShrineOfOrder").IsActive());
        }

        [Fact]
        public void SurvivorSwapRotatesSurvivorsLoadoutsAndItemsUntilItStops()
        {
            using Game game = TwoPlayersWithItems();
            CharacterMaster first = Players[0], second = Players[1];
            UnityEngine.GameObject firstBody = first.bodyPrefab, secondBody = second.bodyPrefab;
            // Player 1 gets a non-default skill variant (value 1 for slot 0), so the test can
            // follow the loadout through the swap.
            first.loadout.skillVariants[(first.GetBody().bodyIndex, 0)] = 1;
            int[] firstOwn = Items(first);
            game.Run("start_event SurvivorSwap");
            // Body prefabs rotate between the players, and the living body is remade as the new
            // survivor.
            Assert.Same(secondBody, first.bodyPrefab);
            Assert.Same(firstBody, second.bodyPrefab);
            Assert.Equal(BodyCatalog.FindBodyIndex(secondBody), first.GetBody().bodyIndex);
            Assert.Equal(3, Count(second, RoR2Content.Items.Feather));
            // Player 2 now has player 1's feathers and player 1's loadout, including that variant.
            Assert.Equal(1, second.loadout.skillVariants.Single().Value);
            game.Run("wait 1");
            // A tick later the swapped body is still in place.
            Assert.Equal(BodyCatalog.FindBodyIndex(secondBody), first.GetBody().bodyIndex);
            game.Run("stop_event SurvivorSwap");
            // Stopping gives back each player's own body, items and loadout, and player 2's
            // loadout is empty again.
            Assert.Equal(BodyCatalog.FindBodyIndex(firstBody), first.GetBody().bodyIndex);
            Assert.Equal(BodyCatalog.FindBodyIndex(secondBody), second.GetBody().bodyIndex);
            Assert.Equal(firstOwn, Items(first));
            Assert.Empty(second.loadout.skillVariants);
            Assert.Equal(1, first.loadout.skillVariants.Single().Value);
        }

        [Fact]
        public void ALonePlayerBecomesAnotherSurvivorWithArmorEvenAfterARespawn()
        {
            using Game game = Game.Started(players: 1);
            CharacterMaster player = Players[0];
            UnityEngine.GameObject own = player.bodyPrefab;
            game.Run("start_event SurvivorSwap");
            Assert.NotSame(own, player.bodyPrefab);
            // The player respawns while the event runs; one tick later the new body matches the
            // swapped prefab and carries 2 armor stacks.
            CharacterBody respawned = player.Respawn(UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, false);
            game.Run("wait 1");
            Assert.Equal(BodyCatalog.FindBodyIndex(player.bodyPrefab), respawned.bodyIndex);
            Assert.Equal(2, respawned.GetBuffCount(DLC4Content.Buffs.MinorArmorBuff));
            game.Run("stop_event SurvivorSwap");
            Assert.Same(own, player.bodyPrefab);
            Assert.Equal(0, player.GetBody().GetBuffCount(DLC4Content.Buffs.MinorArmorBuff));
        }

        [Fact]
        public void UnitedWeStandSharesItemsAmongNearPlayersUntilItStops()
        {
            using Game game = TwoPlayersWithItems();
            CharacterMaster first = Players[0], second = Players[1];
            int[] firstOwn = Items(first);
            // One tick lets the event find the players near each other and share their items,
            // except the gland.
            game.Run("start_event UnitedWeStand");
            game.Run("wait 1");
            Assert.Equal(1, Count(first, RoR2Content.Items.Missile));
            Assert.Equal(3, Count(second, RoR2Content.Items.Feather));
            Assert.Equal(0, Count(first, RoR2Content.Items.BeetleGland));
            game.Run("stop_event UnitedWeStand");
            Assert.Equal(firstOwn, Items(first));
            // Stopping takes the shared feathers back from player 2.
            Assert.Equal(0, Count(second, RoR2Content.Items.Feather));
        }

        [Fact]
        public void ClustersChainAndAPlayerWhoLeavesLosesTheShares()
        {
            using Game game = Game.Started(players: 3);
            game.Run("give 1 Feather 1");
            game.Run("give 3 Missile 2");
            // The players stand at 0, 8 and 16 on x.
            game.Run("move 1 0 0 0");
            game.Run("move 2 8 0 0");
            game.Run("move 3 16 0 0");
            CharacterMaster first = Players[0], third = Players[2];
            game.Run("start_event UnitedWeStand");
            game.Run("wait 1");
            // 16 apart, but each is within 10 of the second.
            Assert.Equal(2, Count(first, RoR2Content.Items.Missile));
            Assert.Equal(1, Count(third, RoR2Content.Items.Feather));
            // At 40 the third player is 32 away from the second, so the chain breaks and both
            // sides lose what they were sharing.
            game.Run("move 3 40 0 0");
            game.Run("wait 1");
            Assert.Equal(0, Count(first, RoR2Content.Items.Missile));
            Assert.Equal(0, Count(third, RoR2Content.Items.Feather));
            Assert.Equal(2, Count(third, RoR2Content.Items.Missile));
            // Players 1 and 2 remain a cluster, so the second player still holds the feather.
            Assert.Equal(1, Count(Players[1], RoR2Content.Items.Feather));
        }

        [Fact]
        public void ItemSwapLendsExactDifferencesAndReturnsThemExactly()
        {
            using Game game = TwoPlayersWithItems();
            CharacterMaster first = Players[0], second = Players[1];
            int[] firstOwn = Items(first), secondOwn = Items(second);
            var swap = new ItemSwap();
            // The loan array is indexed by ItemIndex and gives the counts the holder should end up
            // with, not counts to add.
            int[] loan = new int[ItemCatalog.itemCount];
            loan[(int)RoR2Content.Items.Feather.itemIndex] = 5;
            // Feathers go from 3 to 5, a channeled +2, and chains from 2 to 0, a channeled -2.
            swap.Lend(first, loan);
            // Five feathers, and the chains cancelled by negative lent stacks.
            Assert.Equal(5, Count(first, RoR2Content.Items.Feather));
            Assert.Equal(0, Count(first, RoR2Content.Items.ChainLightning));
            Assert.Equal(-2, first.inventory.GetItemCountChanneled(RoR2Content.Items.ChainLightning));
            // A holder with a loan keeps it until the loan is returned.
            swap.Lend(first, new int[ItemCatalog.itemCount]);
            Assert.Equal(5, Count(first, RoR2Content.Items.Feather));
            // Lending anew returns the old loan first; each player then holds the other's items.
            swap.Lend(new[] { first, second }, new[] { second, first });
            Assert.Equal(secondOwn.Select((count, item) => item == (int)RoR2Content.Items.BeetleGland.itemIndex ? 0 : count), Items(first));
            // Return undoes every loan, so both players go back to their own counts with nothing
            // channeled.
            swap.Return();
            Assert.Equal(firstOwn, Items(first));
            Assert.Equal(secondOwn, Items(second));
            Assert.Equal(0, first.inventory.GetItemCountChanneled(RoR2Content.Items.Feather));
        }

        [Fact]
        public void TheEventsWaitForTheirConditions()
        {
            using Game game = Game.Started(players: 1);
            // With one player and a living boss, none of these four events may start.
            game.Run("start_event InventoryRoulette");
            game.Run("start_event UnitedWeStand");
            CharacterBody boss = game.Host.Spawn("BeetleBody").Single();
            boss.master.isBoss = true;
            game.Run("start_event ShrineOfChaos");
            game.Run("start_event SurvivorSwap");
            Assert.Empty(game.Plugin.m_activeEvents);
            // Once the host hits the boss for 1000, ShrineOfChaos can start.
            game.Host.Hit(game.Host.Bodies[0], boss, 1000f);
            game.Run("start_event ShrineOfChaos");
            Assert.True(game.Event("ShrineOfChaos").IsActive());
        }
    }
}
