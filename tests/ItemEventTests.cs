/*
 * Covers the events that give out items and the machinery under them: lending items and taking
 * them back on stop, event loot, narrowing and restoring the monster pool, the Unsafe Items
 * setting and the start conditions. The static helpers count items, list the pool's spawn card
 * names and the pickups, start a game with a beetle, and walk a body onto an ItemRush pickup.
 * ItemEventTests2A imports them statically.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace RandomEvents.Tests
{
    // The events that hand out items, and the item layer and monster pool they rest on.
    public class ItemEventTests
    {
        /// <summary>
        /// Effective counts include items lent by an event, unlike permanent counts, as the loot
        /// test shows.
        /// </summary>
        internal static int Count(CharacterBody body, ItemDef item) => body.inventory.GetItemCountEffective(item);

        /// <summary>
        /// Sums effective counts over every item the body has acquired, so 0 means every lent item
        /// has gone again.
        /// </summary>
        internal static int TotalItems(CharacterBody body) => body.inventory.itemAcquisitionOrder.Sum(item => body.inventory.GetItemCountEffective(item));

        /// <summary>
        /// Spawn card names in the pool's order: five on this stage outside events, three while
        /// Bouncy or RitualHelmets filters the pool.
        /// </summary>
        internal static List<string> Pool() => MonsterPool.GetChoices().Select(choice => choice.value.spawnCard.name).ToList();

        /// <summary>
        /// Every pickup now in the scene, whether the event dropped it or it was dropped plainly.
        /// </summary>
        private static List<GenericPickupController> Pickups() => InstanceTracker.GetInstancesList<GenericPickupController>();

        /// <summary>
        /// Resolves a pickup through its pickup index to its item definition's name.
        /// </summary>
        private static string PickupItem(GenericPickupController pickup) => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex).itemIndex).name;

        // A game with a beetle about and the event started; player is the first player.
        internal static Game StartedWithABeetle(string eventName, out CharacterBody beetle, out CharacterBody player)
        {
            // The caller owns the returned game and disposes of it with using.
            Game game = Game.Started();
            beetle = game.Host.Spawn("BeetleBody").Single();
            player = game.Host.Bodies[0];
            // The beetle exists before the start, so anything lent at start must reach bodies
            // already present.
            game.Run($"start_event {eventName}");
            return game;
        }

        // Starts ItemRush, lets its first items land and moves the body onto one; returns that one.
        private static GenericPickupController WalkOntoAnItemRushPickup(Game game, CharacterBody body)
        {
            game.Run("start_event ItemRush");
            // Three seconds lets the first items land, and half a second on the spot lets the body
            // take one.
            game.Run("wait 3");
            GenericPickupController pickup = Pickups().First();
            body.transform.position = pickup.transform.position;
            game.Run("wait 0.5");
            return pickup;
        }

        /// <summary>
        /// Dropped one unit above the position with no velocity and no event behind it, so it lands
        /// where the body stands.
        /// </summary>
        private static void DropPlainly(ItemDef item, Vector3 position) => PickupDropletController.CreatePickupDroplet(new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(item.itemIndex) }, position + Vector3.up, Vector3.zero, false);

        [Fact]
        public void BouncyGivesItemsLetsOnlyWalkersSpawnAndBouncesLandings()
        {
            using Game game = StartedWithABeetle("Bouncy", out CharacterBody beetle, out CharacterBody player);
            // Players get three RechargeableJump and both knock-back items, monsters get three
            // Feathers, and the pool keeps only these three ground monsters.
            Assert.Equal(3, Count(player, DLC4Content.Items.RechargeableJump));
            Assert.Equal(1, Count(player, DLC2Content.Items.KnockBackHitEnemies));
            Assert.Equal(1, Count(player, DLC4Content.Items.KnockBackHitEnemiesNoCooldown));
            Assert.Equal(3, Count(beetle, RoR2Content.Items.Feather));
            Assert.Equal(new[] { "cscBeetle", "cscLemurian", "cscGolem" }, Pool());
            // A fall from 6 m lands at 15.5 m/s and bounces back up at 9.3 m/s.
            game.Run("move 1 0 6 0");
            game.Run("wait 1.2");
            // 9.3 is 60% of 15.5, and 1.2 s after the move the player must be back up between 1
            // and 3 m.
            Assert.InRange(player.transform.position.y, 1f, 3f);
            game.Run("stop_event Bouncy");
            Assert.Equal(0, TotalItems(player));
            Assert.Equal(0, TotalItems(beetle));
            // The stop takes every lent item back from both sides and restores all five cards.
            Assert.Equal(5, Pool().Count);
            // Without the newer expansion a player gets the fin alone.
            Run.instance.enabledExpansions.Remove(DLC4Content.DLC4);
            game.Run("start_event Bouncy");
            Assert.Equal(1, TotalItems(player));
        }

        [Fact]
        public void CursedSpoilsPaysForKillsAndHexesHitsUntilItStops()
        {
            using Game game = Game.Started();
            List<CharacterBody> beetles = game.Host.Spawn("BeetleBody", 2);
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event CursedSpoils");
            game.Host.Hit(player, beetles[0], 1000f);
            // Killing one beetle gives every player one item, not only the killer.
            Assert.All(game.Host.Bodies.Where(body => body.isPlayerControlled), body => Assert.Equal(1, TotalItems(body)));
            // A quarter of 100 health a hex: 60 damage gives 2, and 10 counts toward the next.
            game.Host.Hit(beetles[1], player, 60f);
            Assert.Equal(2, Count(player, DLC4Content.Items.RoamingItemDisable));
            game.Host.Hit(beetles[1], player, 15f);
            // 15 more damage brings the carried 10 up to 25, a full quarter, so a third hex is
            // given.
            Assert.Equal(3, Count(player, DLC4Content.Items.RoamingItemDisable));
            game.Run("stop_event CursedSpoils");
            // The stop takes back the hexes and the kill rewards from every body.
            Assert.All(game.Host.Bodies, body => Assert.Equal(0, TotalItems(body)));
        }

        [Fact]
        public void EliteSurgeMakesMonstersEliteCutsTheirCreditsAndLendsWakeOfVultures()
        {
            using Game game = StartedWithABeetle("EliteSurge", out CharacterBody beetle, out CharacterBody player);
            CharacterBody late = game.Host.Spawn("LemurianBody").Single();
            // Both the beetle present at the start and the lemurian spawned afterwards carry an
            // elite's equipment.
            Assert.All(new[] { beetle, late }, monster => Assert.NotNull(EliteCatalog.GetEliteDefFromEquipmentIndex(monster.inventory.currentEquipmentIndex)));
            Assert.Equal(1, Count(player, RoR2Content.Items.HeadHunter));
            // One payment in 51 steps: 2 whole credits of the 2.1 a second that two players earn,
            // three quarters of it.
            float credits = game.Credits;
            game.Run("wait 1");
            // Two credits at three quarters gives the 1.5 gained over the waited second, checked
            // to three places.
            Assert.Equal(1.5f, game.Credits - credits, 3);
            game.Run("stop_event EliteSurge");
            // The lent Wake of Vultures leaves with the stop.
            Assert.Equal(0, Count(player, RoR2Content.Items.HeadHunter));
        }

        [Fact]
        public void FocusFireToughensMonstersThatThenCrackUnderHits()
        {
            using Game game = StartedWithABeetle("FocusFire", out CharacterBody beetle, out CharacterBody player);
            // The beetle's full health becomes 2000, twenty times the 100 that the last check
            // shows.
            Assert.Equal(2000f, beetle.healthComponent.fullHealth);
            // 2.5% of full health gives 2 stacks; the next hit takes 1.1² and carries 3% more.
            game.Host.Hit(player, beetle, 50f);
            game.Host.Hit(player, beetle, 50f);
            // 50 is 2.5% of 2000 and gives 2 stacks, and the second hit of 50 × 1.21 = 60.5 is
            // about 3% and adds 3, so 5 in all.
            Assert.Equal(5, beetle.GetBuffCount(DLC1Content.Buffs.PermanentDebuff));
            // Health is 2000 less both hits, 1889.5, checked to two places.
            Assert.Equal(2000f - 50f - 60.5f, beetle.healthComponent.health, 2);
            game.Run("wait 5");
            // Over five seconds the stacks fall to 2 or 3, not all at once.
            Assert.InRange(beetle.GetBuffCount(DLC1Content.Buffs.PermanentDebuff), 2, 3);
            game.Run("stop_event FocusFire");
            game.Run("wait 0.1");
            // After a short wait the stop has cleared every stack and full health is back to 100.
            Assert.Equal(0, beetle.GetBuffCount(DLC1Content.Buffs.PermanentDebuff));
            Assert.Equal(100f, beetle.healthComponent.fullHealth);
        }

        [Fact]
        public void FromTheBrinkGrowsPlayerHealthFromATenthToManyTimes()
        {
            using Game game = Game.Started(config: "[Main]\nEvent Duration = 10\n");
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event FromTheBrink");
            game.Run("wait 0.1");
            // Right after the start, full health is a tenth of 100.
            Assert.Equal(10f, player.healthComponent.fullHealth, 1);
            game.Run("wait 4.6");
            // At 4.7 s full health is 70 to 100, and at 8.7 s it is 300 to 900, so growth speeds
            // up over the event.
            Assert.InRange(player.healthComponent.fullHealth, 70f, 100f);
            game.Run("wait 4");
            Assert.InRange(player.healthComponent.fullHealth, 300f, 900f);
            game.Run("stop_event FromTheBrink");
            // The stop removes the curse buff and every lent item at once, and full health returns
            // after a short wait.
            Assert.Equal(0, player.GetBuffCount(RoR2Content.Buffs.PermanentCurse));
            Assert.Equal(0, TotalItems(player));
            game.Run("wait 0.1");
            Assert.Equal(100f, player.healthComponent.fullHealth);
        }

        [Fact]
        public void ItemRushDropsItemsThatNearbyMonstersTake()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            GenericPickupController pickup = WalkOntoAnItemRushPickup(game, beetle);
            // A monster near the drop takes it as a player would: it holds one item and the pickup
            // is gone.
            Assert.Equal(1, TotalItems(beetle));
            Assert.DoesNotContain(pickup, Pickups());
            game.Run("stop_event ItemRush");
            Assert.Equal(0, TotalItems(beetle));
            // The stop takes the item back from the beetle and clears the pickups still lying
            // about.
            Assert.Empty(Pickups());
        }

        [Fact]
        public void LavaFloorBurnsGroundedPlayersAndLendsAFeather()
        {
            using Game game = Game.Started();
            CharacterBody grounded = game.Host.Bodies[0];
            CharacterBody jumping = game.Host.Bodies[1];
            // The second player is moved 40 m up, off the floor, while the first stays grounded.
            game.Run("move 2 2 40 0");
            game.Run("start_event LavaFloor");
            Assert.Equal(1, Count(grounded, RoR2Content.Items.Feather));
            game.Run("wait 1");
            // From the third quarter second on, 5% of full health a tick: two ticks so far.
            Assert.Equal(90f, grounded.healthComponent.health);
            // The grounded player is also on fire, and the event has put projectiles in the scene,
            // all of which the stop removes.
            Assert.True(grounded.HasBuff(RoR2Content.Buffs.OnFire));
            Assert.NotEmpty(InstanceTracker.GetInstancesList<ProjectileController>());
            // The player held in the air takes no burn.
            Assert.Equal(100f, jumping.healthComponent.health);
            game.Run("stop_event LavaFloor");
            Assert.Equal(0, Count(grounded, RoR2Content.Items.Feather));
            Assert.Empty(InstanceTracker.GetInstancesList<ProjectileController>());
        }

        [Fact]
        public void OssificationLendsHexesAndBroochesByHealth()
        {
            using Game game = Game.Started();
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event Ossification");
            Assert.Equal(3, Count(player, DLC4Content.Items.BarrierEnemiesOnKill));
            // 100 health at 15 a Brooch rounds to 7.
            Assert.Equal(7, Count(player, RoR2Content.Items.BarrierOnKill));
            game.Run("stop_event Ossification");
            // The stop takes back both kinds of item.
            Assert.Equal(0, TotalItems(player));
        }

        [Fact]
        public void EventLootTakesBackOnlyWhatTheEventGave()
        {
            using Game game = Game.Started();
            CharacterBody player = game.Host.Bodies[0];
            GenericPickupController pickup = WalkOntoAnItemRushPickup(game, player);
            ItemIndex item = PickupCatalog.GetPickupDef(pickup.pickup.pickupIndex).itemIndex;
            // Two permanent copies on top of the one the event lent.
            player.inventory.GiveItemPermanent(item, 2);
            Assert.Equal(3, player.inventory.GetItemCountEffective(item));
            // The event's copy is only lent, so handing items in counts the player's own two.
            Assert.Equal(2, player.inventory.GetItemCountPermanent(ItemCatalog.GetItemDef(item)));
            // A plain drop of another item, picked up during the event, is the player's to keep.
            ItemDef other = ItemCatalog.allItemDefs.First(def => def.itemIndex != item && def.tier == ItemTier.Tier1);
            DropPlainly(other, player.transform.position);
            game.Run("wait 1");
            Assert.Equal(1, player.inventory.GetItemCountEffective(other));
            game.Run("stop_event ItemRush");
            // The stop takes only the lent copy: the two permanent ones stay, and so does the
            // plainly dropped item.
            Assert.Equal(2, player.inventory.GetItemCountEffective(item));
            Assert.Equal(1, player.inventory.GetItemCountEffective(other));
        }

        [Fact]
        public void SafeItemsLeaveOutTheUnsafeItemsWhateverTheirCase()
        {
            using Game game = Game.Started();
            List<string> safe = SafeItems.Get().Select(item => ItemCatalog.GetItemDef(item).name).ToList();
            string kept = safe.Last();
            // Every safe item but the last goes into the setting, even-indexed ones upper-cased
            // and odd-indexed ones padded with spaces, followed by empty entries. Only kept may
            // drop if names match regardless of case and padding and if empty entries are skipped.
            string others = string.Join(",", safe.Where(name => name != kept).Select((name, i) => i % 2 == 0 ? name.ToUpperInvariant() : $" {name} "));
            game.Start(config: $"[Main]\nUnsafe Items = {others},,\n");
            game.Run("start_event ItemRush");
            game.Run("wait 5");
            Assert.NotEmpty(Pickups());
            // Five seconds gives at least one drop, and every drop is the one item still allowed.
            Assert.All(Pickups(), pickup => Assert.Equal(kept, PickupItem(pickup)));
            // Adding the last item in lower case leaves no safe item, so ItemRush refuses and
            // names the unmet condition.
            game.Start(config: $"[Main]\nUnsafe Items = {others},{kept.ToLowerInvariant()}\n");
            game.Run("start_event ItemRush");
            Assert.True(game.Said("ItemRush cannot start: it needs: At least one item is not in the setting Unsafe Items."));
        }

        [Fact]
        public void ConditionsRefuseWithoutTheExpansionOrTheMonsters()
        {
            using Game game = Game.Started();
            Run.instance.enabledExpansions.Remove(DLC4Content.DLC4);
            game.Run("start_event CursedSpoils");
            game.Run("start_event Ossification");
            // Once DLC4 is removed from the run's expansions, both events refuse and name Hallowed
            // Concepts as the unmet condition.
            Assert.Contains(game.Output, line => line.EndsWith("CursedSpoils cannot start: it needs: Hallowed Concepts is enabled."));
            Assert.Contains(game.Output, line => line.EndsWith("Ossification cannot start: it needs: Hallowed Concepts is enabled."));
            // Bouncy still has the fins, but no walking monster to let spawn.
            var flyers = new WeightedSelection<DirectorCard>();
            foreach (WeightedSelection<DirectorCard>.ChoiceInfo choice in MonsterPool.GetChoices().Where(choice => choice.value.spawnCard.nodeGraphType != RoR2.Navigation.MapNodeGroup.GraphType.Ground))
            {
                flyers.AddChoice(choice);
            }
            // The stage's pool is replaced by its non-ground cards alone.
            ClassicStageInfo.instance.monsterSelection = flyers;
            game.Run("start_event Bouncy");
            Assert.True(game.Said("Bouncy cannot start: it needs:"));
            // A refused start leaves no event active.
            Assert.Empty(game.Plugin.m_activeEvents);
        }

        [Fact]
        public void TheTeleportersBossComesFromTheStagesOwnPoolWhileAnEventFiltersIt()
        {
            using Game game = Game.Started();
            var pool = new WeightedSelection<DirectorCard>();
            foreach (WeightedSelection<DirectorCard>.ChoiceInfo choice in MonsterPool.GetChoices().Where(choice => choice.value.spawnCard.name == "cscBeetle" || choice.value.spawnCard.name == "cscWisp"))
            {
                // The wisp weighs 1000 to the beetle's 1, so a draw from the stage's own pool
                // almost surely gives a wisp.
                pool.AddChoice(choice.value, choice.value.spawnCard.name == "cscWisp" ? 1000f : 1f);
            }
            ClassicStageInfo.instance.monsterSelection = pool;
            game.Run("start_event Bouncy");
            // Bouncy narrows the pool to the beetle alone.
            Assert.Equal(new[] { "cscBeetle" }, Pool());
            game.Run("director");
            game.Run("teleporter");
            game.Run("wait 10");
            CharacterBody boss = Assert.Single(game.Host.Bodies, body => body.master.isBoss);
            // The one boss is a wisp, which the narrowed pool lacks, so it was drawn from the
            // stage's pool, and the narrowing stays in place afterwards.
            Assert.Equal("WispBody", BodyCatalog.GetBodyName(boss.bodyIndex));
            Assert.Equal(new[] { "cscBeetle" }, Pool());
        }

        [Fact]
        public void ShareSuiteSharesPlainPickupsButNotAnEventsItems()
        {
            using Game game = Game.Started(2, null, "ShareSuite");
            CharacterBody picker = game.Host.Bodies[0];
            CharacterBody other = game.Host.Bodies[1];
            WalkOntoAnItemRushPickup(game, picker);
            // With ShareSuite loaded, the event's item stays with the player who picked it up.
            Assert.Equal(1, TotalItems(picker));
            Assert.Equal(0, TotalItems(other));
            DropPlainly(RoR2Content.Items.Feather, picker.transform.position);
            game.Run("wait 1");
            // A plain drop picked up by the first player is shared with the second.
            Assert.Equal(1, Count(other, RoR2Content.Items.Feather));
        }
    }
}
