/*
 * Checks events that lend items, using the helpers imported from ItemEventTests. Each test starts
 * an event and reads item counts, health, buffs, money or the pool on players and monsters. It
 * then stops the event and checks that lent items are gone and stats restored. Several tests spawn
 * a monster after the start, so lending must also cover bodies that arrive later.
 */
using System.Linq;
using RoR2;
using Xunit;
using static RandomEvents.Tests.ItemEventTests;

namespace RandomEvents.Tests
{
    // The events that lend items to players or monsters: on-hit items, kits, helmets, hexes,
    // stolen items and the drone upgrade.
    public class ItemEventTests2A
    {
        [Fact]
        public void IndirectDamageLendsOnHitItemsAndTakesTheDamageOutOfDirectHits()
        {
            using Game game = StartedWithABeetle("IndirectDamage", out CharacterBody beetle, out CharacterBody player);
            Assert.Equal(15, TotalItems(player));
            game.Host.Hit(player, beetle, 50f);
            // With the on-hit items lent, a direct hit of 50 leaves the beetle's 100 health
            // untouched, and after the stop the same hit takes 50.
            Assert.Equal(100f, beetle.healthComponent.health);
            game.Run("stop_event IndirectDamage");
            Assert.Equal(0, TotalItems(player));
            game.Host.Hit(player, beetle, 50f);
            Assert.Equal(50f, beetle.healthComponent.health);
        }

        [Fact]
        public void ItemKitsGiveEveryoneTheKitAndCutMonsterDamage()
        {
            using Game game = StartedWithABeetle("ItemKits", out CharacterBody beetle, out CharacterBody player);
            // Glass Cannon, a dagger and ten glasses, leaves monsters a quarter of their damage.
            while (!game.Output.Last(line => line.Contains("Item Kits:")).Contains("Glass Cannon"))
            {
                // The kit is picked at random, so the event restarts until the output reports
                // Glass Cannon.
                game.Run("stop_event ItemKits");
                game.Run("start_event ItemKits");
            }
            CharacterBody lemurian = game.Host.Spawn("LemurianBody").Single();
            ItemDef glasses = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("CritGlasses"));
            Assert.All(new[] { player, beetle, lemurian }, body => Assert.Equal(10, Count(body, glasses)));
            // The lemurian spawned afterwards gets the kit too: ten glasses and one more item,
            // eleven in all.
            Assert.All(new[] { player, beetle, lemurian }, body => Assert.Equal(11, TotalItems(body)));
            game.Host.Hit(beetle, player, 40f);
            // 40 damage from the beetle takes only 10 health, a quarter.
            Assert.Equal(90f, player.healthComponent.health);
            game.Run("stop_event ItemKits");
            Assert.All(new[] { player, beetle, lemurian }, body => Assert.Equal(0, TotalItems(body)));
        }

        [Fact]
        public void AKitLeavesOutTheItemsItCannotNameAndGivesTheRest()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            // The unknown name is skipped and reported in the output, and the two Feathers are
            // still given.
            beetle.gameObject.AddComponent<EventItemKits.ItemKitComponent>().Give("NoSuchItem & 2xFeather", false);
            Assert.Equal(2, Count(beetle, RoR2Content.Items.Feather));
            Assert.Equal(2, TotalItems(beetle));
            Assert.True(game.Said("NoSuchItem"));
        }

        [Fact]
        public void RitualHelmetsKeepMonstersChargedLetOnlySprintersSpawnAndSparePlayers()
        {
            using Game game = StartedWithABeetle("RitualHelmets", out CharacterBody beetle, out CharacterBody player);
            game.Run("wait 0.5");
            Assert.Equal(1, Count(beetle, DLC4Content.Items.SprintDamage));
            // After half a second the helmet's buff is at its full charge count.
            Assert.Equal(EntityStates.SprintDamage.Inactive.maxCharges, beetle.GetBuffCount(DLC4Content.Buffs.SprintDamageReady));
            Assert.Equal(new[] { "cscBeetle", "cscLemurian", "cscGolem" }, Pool());
            // 0.34 of 50 damage is left.
            game.Host.Hit(beetle, player, 50f);
            // 17 of the 50 damage lands, leaving 83.
            Assert.Equal(83f, player.healthComponent.health);
            game.Run("stop_event RitualHelmets");
            game.Run("wait 0.1");
            Assert.Equal(0, TotalItems(beetle));
            Assert.False(beetle.HasBuff(DLC4Content.Buffs.SprintDamageReady));
            // The stop removes the item, the buff and the pool filter.
            Assert.Equal(5, Pool().Count);
        }

        [Fact]
        public void SlipperyLendsEveryoneThreeHexes()
        {
            using Game game = StartedWithABeetle("Slippery", out CharacterBody beetle, out CharacterBody player);
            Assert.All(new[] { player, beetle }, body => Assert.Equal(3, Count(body, DLC4Content.Items.SlipperyGround)));
            game.Run("stop_event Slippery");
            Assert.All(new[] { player, beetle }, body => Assert.Equal(0, TotalItems(body)));
        }

        [Fact]
        public void ThievesTakeAnItemPerHitAndGiveItBackWhenTheEventStops()
        {
            using Game game = StartedWithABeetle("Thieves", out CharacterBody beetle, out CharacterBody player);
            // The first player starts with one Feather.
            game.Run("give 1 Feather");
            game.Host.Hit(beetle, player, 10f);
            Assert.Equal(0, Count(player, RoR2Content.Items.Feather));
            // A single hit moves the Feather to the beetle, and the stop brings it back.
            Assert.Equal(1, Count(beetle, RoR2Content.Items.Feather));
            game.Run("stop_event Thieves");
            Assert.Equal(1, Count(player, RoR2Content.Items.Feather));
            Assert.Equal(0, TotalItems(beetle));
        }

        [Fact]
        public void AThiefGivesBackWhatItStoleWhenItDies()
        {
            using Game game = StartedWithABeetle("Thieves", out CharacterBody beetle, out CharacterBody player);
            // Two Feathers, taken one per hit.
            game.Run("give 1 Feather 2");
            game.Host.Hit(beetle, player, 10f);
            // The cooldown is over before the second theft.
            game.Run("wait 1");
            game.Host.Hit(beetle, player, 10f);
            Assert.Equal(0, Count(player, RoR2Content.Items.Feather));
            // The second player kills the thief, and both stolen Feathers go back to the player
            // they came from.
            game.Host.Hit(game.Host.Bodies[1], beetle, 1000f);
            Assert.Equal(2, Count(player, RoR2Content.Items.Feather));
        }

        [Fact]
        public void UpgradedMonstersHaveTripleHealthAndPayDoubleGold()
        {
            using Game game = StartedWithABeetle("UpgradedMonsters", out CharacterBody beetle, out CharacterBody player);
            CharacterBody lemurian = game.Host.Spawn("LemurianBody").Single();
            // Monsters present at the start and spawned afterwards both go from 100 to 300 full
            // health.
            Assert.All(new[] { beetle, lemurian }, body => Assert.Equal(300f, body.healthComponent.fullHealth));
            game.Host.Hit(player, beetle, 1000f);
            // The kill pays the player 20.
            Assert.Equal(20u, player.master.money);
            game.Run("stop_event UpgradedMonsters");
            game.Run("wait 0.1");
            Assert.Equal(0, TotalItems(lemurian));
            // After the stop and a short wait, the lemurian's item is gone and its full health is
            // back to 100.
            Assert.Equal(100f, lemurian.healthComponent.fullHealth);
        }
    }
}
