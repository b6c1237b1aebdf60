/*
 * Tests the ExperimentalEquipment event, which hands every player an altered version of one
 * equipment. Each test starts a game with HandStarted, so only console commands start and stop
 * events. It forces one variant with StartVariant, fires it with "use 1", and checks the effects
 * over "wait" steps on beetles placed along the first player's line of sight. Fired bundles the
 * game, a target and the first shot into one call, and Stop ends the event and checks that the
 * lent equipment is taken away. The later tests cover the shorter recharge, the return of a
 * player's own equipment, which variants can be drawn under various expansions, player counts and
 * other events, the stock action, a disabled slot, and the conditions that keep the event from
 * starting.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace RandomEvents.Tests
{
    public class EquipmentTests
    {
        // No event starts or stops on its own.
        internal const string HandStarted = "[Main]\nTime Between Events = 1000\nEvent Duration = 1000\n";

        /// <summary>
        /// Gives the live event object, cast so that its Current variant can be read.
        /// </summary>
        private static EventExperimentalEquipment Event(Game game) => (EventExperimentalEquipment)game.Event("ExperimentalEquipment");

        // Starts the event until its Prepare picks the variant of that equipment; the
        // announcement names it.
        private static void StartVariant(Game game, EquipmentDef equipment)
        {
            // The draw is random, so the event is restarted up to 200 times before the test fails;
            // a wrong pick is stopped before the next try so that each start draws afresh.
            for (int tries = 0; tries < 200; tries++)
            {
                game.Run("start_event ExperimentalEquipment");
                if (Event(game).Current.EquipmentDef == equipment)
                {
                    // Checked only on the wanted pick: the announcement names it and the first
                    // player now holds that equipment.
                    Assert.True(game.Said($"everyone gets an experimental {equipment.name}."));
                    Assert.Equal(equipment.equipmentIndex, game.Player(1).inventory.currentEquipmentIndex);
                    return;
                }
                game.Run("stop_event ExperimentalEquipment");
            }
            Assert.Fail($"{equipment.name} was never picked.");
        }

        // A beetle that far straight ahead of the first player, who looks along +z.
        private static CharacterBody BeetleAhead(Game game, float distance)
        {
            // Spawns one beetle and puts it on the z axis; a negative distance puts it behind the
            // player.
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            beetle.transform.position = new Vector3(0f, 0f, distance);
            return beetle;
        }

        /// <summary>
        /// The console reply to "use 1" must report a shot; tests that expect no shot match
        /// "nothing to fire" instead.
        /// </summary>
        private static void Use(Game game) => Assert.Contains("fired its equipment", game.Run("use 1"));

        // A game where the first player has fired the variant of that equipment (a def exists
        // once the game has started), with a beetle that far ahead.
        private static Game Fired(System.Func<EquipmentDef> equipment, float distance, out CharacterBody beetle)
        {
            // The caller owns the returned game and disposes it; every test holds it in a using
            // declaration.
            Game game = Game.Started(config: HandStarted);
            // The beetle is placed before the variant starts, so it is already there when the shot
            // goes off.
            beetle = BeetleAhead(game, distance);
            StartVariant(game, equipment());
            Use(game);
            return game;
        }

        // Stopping the event gives the players their own equipment back.
        private static void Stop(Game game)
        {
            game.Run("stop_event ExperimentalEquipment");
            // The check runs after a short game step rather than straight after the command.
            game.Run("wait 0.1");
            // Every player-controlled body must end with no equipment, because the players in
            // these tests hold none of their own beforehand.
            Assert.All(game.Host.Bodies.Where(body => body.isPlayerControlled), body => Assert.Equal(EquipmentIndex.None, body.inventory.currentEquipmentIndex));
        }

        /// <summary>
        /// A destroyed or missing body counts as 0 health, so a killed target can still be passed
        /// in.
        /// </summary>
        private static float Health(CharacterBody body) => body ? body.healthComponent.health : 0f;

        [Fact]
        public void RoyalCapacitorInflatesTheTargetUntilItBursts()
        {
            using Game game = Fired(() => RoR2Content.Equipment.Lightning, 15f, out CharacterBody target);
            // A second beetle 10 units beyond the target at 15; it is hurt only if the target's
            // burst reaches it.
            CharacterBody near = BeetleAhead(game, 25f);
            game.Run("wait 0.5");
            // Half a second in, the target is at three times its size, checked to two decimals.
            Assert.Equal(3f, target.currentScale, 2);
            game.Run("wait 1");
            // One second later the target is gone and the beetle beside it has lost health.
            Assert.False(target);
            Assert.True(Health(near) < 100f);
            Stop(game);
        }

        [Fact]
        public void DisposableMissileLauncherZapsTheMonstersAround()
        {
            using Game game = Game.Started(config: HandStarted);
            // Three beetles around the host: all of them are hurt within a second and all are dead
            // eleven seconds in.
            List<CharacterBody> beetles = game.Host.Spawn("BeetleBody", 3);
            StartVariant(game, RoR2Content.Equipment.CommandMissile);
            Use(game);
            game.Run("wait 1");
            Assert.All(beetles, beetle => Assert.True(Health(beetle) < 100f));
            game.Run("wait 10");
            Assert.All(beetles, beetle => Assert.False(beetle));
            Stop(game);
        }

        [Fact]
        public void RadarScannerSendsOutAShockwave()
        {
            using Game game = Game.Started(config: HandStarted);
            // Beetles at 10 and 150 units, each with 1000 health, so the wave's damage can be
            // measured without killing them.
            CharacterBody near = BeetleAhead(game, 10f);
            CharacterBody far = BeetleAhead(game, 150f);
            near.baseMaxHealth = far.baseMaxHealth = 1000f;
            near.MarkAllStatsDirty();
            far.MarkAllStatsDirty();
            StartVariant(game, RoR2Content.Equipment.Scanner);
            Use(game);
            game.Run("wait 0.2");
            // After 0.2 s the near beetle has lost 300 and been thrown upward while the far one is
            // untouched; 2 s later the wave has reached the far one and taken the same 300.
            Assert.Equal(700f, Health(near), 1);
            Assert.True(near.transform.position.y > 0f);
            Assert.Equal(1000f, Health(far));
            game.Run("wait 2");
            Assert.Equal(700f, Health(far), 1);
            Stop(game);
        }

        [Fact]
        public void SuperMassiveLeechMakesHitsBleed()
        {
            using Game game = Fired(() => RoR2Content.Equipment.LifestealOnHit, 10f, out CharacterBody beetle);
            // The player has LifeSteal right after firing.
            Assert.True(game.Player(1).HasBuff(RoR2Content.Buffs.LifeSteal));
            game.Host.Hit(game.Player(1), beetle, 24f);
            Assert.True(beetle.GetComponent<DotController>().HasDotActive(DotController.DotIndex.SuperBleed));
            game.Run("wait 1");
            // The expected health is 100 minus 24 for the hit, minus two bleed ticks of 12 within
            // the second: 100 - 24 - 24 = 52, to the nearest whole number.
            Assert.Equal(100f - 24f - 2 * 12f, Health(beetle), 0);
            game.Run("wait 8");
            // The LifeSteal buff is gone nine seconds after the shot.
            Assert.False(game.Player(1).HasBuff(RoR2Content.Buffs.LifeSteal));
            Stop(game);
        }

        [Fact]
        public void ForgiveMePleaseWalksAheadAndGoesOffLikeAMiniNuke()
        {
            using Game game = Fired(() => RoR2Content.Equipment.DeathProjectile, 60f, out CharacterBody beetle);
            // The beetle 60 units ahead is untouched after 9 s and dead after 12 s.
            game.Run("wait 9");
            Assert.Equal(100f, Health(beetle));
            game.Run("wait 3");
            Assert.False(beetle);
            Stop(game);
        }

        [Fact]
        public void CrowdfunderIsFreeAndLaunchesWhatItHits()
        {
            using Game game = Game.Started(config: HandStarted);
            CharacterBody beetle = BeetleAhead(game, 15f);
            StartVariant(game, RoR2Content.Equipment.GoldGat);
            game.Run("wait 0.1");
            // Starting this variant leaves the player with exactly 1 money, and firing below
            // spends none of it.
            Assert.Equal(1u, game.Player(1).master.money);
            Use(game);
            game.Run("wait 0.3");
            // The hit beetle is launched above 1 unit, its gravityScale is lowered, and it gets
            // the juggle buff.
            Assert.True(beetle.transform.position.y > 1f);
            Assert.True(beetle.characterMotor.gravityScale < 1f);
            Assert.True(beetle.HasBuff(DLC2Content.Buffs.KnockUpHitEnemiesJuggleCount));
            Assert.Equal(1u, game.Player(1).master.money);
            Stop(game);
            // Stopping the event puts the beetle's gravityScale back to 1.
            Assert.Equal(1f, beetle.characterMotor.gravityScale);
        }

        [Fact]
        public void MolotovFlaresUpAndBurnsWhatItSees()
        {
            using Game game = Game.Started(config: HandStarted);
            CharacterBody beetle = BeetleAhead(game, 18f);
            // 1000 health so that neither the blast nor the burn kills it; the second reading, a
            // second later, must be lower, which shows the burn keeps ticking.
            beetle.baseMaxHealth = 1000f;
            beetle.MarkAllStatsDirty();
            StartVariant(game, DLC1Content.Equipment.Molotov);
            Use(game);
            game.Run("wait 1");
            float blasted = Health(beetle);
            Assert.True(blasted < 1000f);
            Assert.True(beetle.GetComponent<DotController>().HasDotActive(DotController.DotIndex.StrongerBurn));
            game.Run("wait 1");
            Assert.True(Health(beetle) < blasted);
            Stop(game);
        }

        [Fact]
        public void SawmerangHuntsTheNearestMonster()
        {
            using Game game = Fired(() => RoR2Content.Equipment.Saw, -20f, out CharacterBody behind);
            // The only beetle is 20 units behind the player, so a hit shows the saw turned toward
            // it instead of flying straight ahead.
            game.Run("wait 3");
            Assert.True(Health(behind) < 100f);
            Stop(game);
        }

        [Fact]
        public void ForeignFruitHealsAndGrowsForAWhileAndStacks()
        {
            using Game game = Game.Started(config: HandStarted);
            CharacterBody player = game.Player(1);
            // Health is set to 10 so that the full heal shows.
            player.healthComponent.health = 10f;
            StartVariant(game, RoR2Content.Equipment.Fruit);
            Use(game);
            game.Run("wait 0.1");
            Assert.Equal(player.healthComponent.fullHealth, player.healthComponent.health);
            // One use heals to full, scales the player to 1.5, and gives 10 BoostDamage.
            Assert.Equal(1.5f, player.currentScale, 2);
            Assert.Equal(10, player.inventory.GetItemCountEffective(RoR2Content.Items.BoostDamage));
            // Equipping the Fruit again by hand, with one charge, lets it fire again without
            // waiting for the recharge; after the second use the BoostDamage count goes from 10 to
            // 30.
            player.inventory.SetEquipment(new EquipmentState(RoR2Content.Equipment.Fruit.equipmentIndex, Run.FixedTimeStamp.positiveInfinity, 1), player.inventory.activeEquipmentLocation);
            Use(game);
            game.Run("wait 0.1");
            Assert.Equal(30, player.inventory.GetItemCountEffective(RoR2Content.Items.BoostDamage));
            // After 15 s both the items and the extra size are gone.
            game.Run("wait 15");
            Assert.Equal(0, player.inventory.GetItemCountEffective(RoR2Content.Items.BoostDamage));
            Assert.Equal(1f, player.currentScale, 2);
            Stop(game);
        }

        [Fact]
        public void PrimordialCubeSwallowsMonstersThenBursts()
        {
            using Game game = Fired(() => RoR2Content.Equipment.Blackhole, 20f, out CharacterBody aimed);
            // A second beetle at 60, beyond the aimed one at 20: within a second it is pulled
            // under 50 along z while the aimed one is Immune; 12 s later the immunity is over and
            // both have lost health.
            CharacterBody pulled = BeetleAhead(game, 60f);
            game.Run("wait 1");
            Assert.True(aimed.HasBuff(RoR2Content.Buffs.Immune));
            Assert.True(pulled.transform.position.z < 50f);
            game.Run("wait 12");
            Assert.False(aimed.HasBuff(RoR2Content.Buffs.Immune));
            Assert.True(Health(aimed) < 100f);
            Assert.True(Health(pulled) < 100f);
            Stop(game);
        }

        [Fact]
        public void PreonAccumulatorFiresAnOrbThatBurstsIntoHuntingBombs()
        {
            using Game game = Fired(() => RoR2Content.Equipment.BFG, 18f, out CharacterBody ahead);
            List<CharacterBody> around = game.Host.Spawn("BeetleBody", 2);
            // The shot is a single PoisonOrbProjectile, not a BeamSphere.
            Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), go => go.name.StartsWith("BeamSphere"));
            Assert.Single(Object.FindObjectsOfType<GameObject>(), go => go.name.StartsWith("PoisonOrbProjectile"));
            game.Run("wait 5");
            Assert.False(ahead);
            // All three beetles, the one ahead and the two spawned after the shot, are dead within
            // 5 s.
            Assert.All(around, beetle => Assert.False(beetle));
            Stop(game);
        }

        [Fact]
        public void GnarledWoodspriteBoostsThePlayerItIsSentTo()
        {
            using Game game = Fired(() => RoR2Content.Equipment.PassiveHealing, 50f, out _);
            // The beetle is not used here; the effect lands on the second player, who gets
            // NoCooldowns and TonicBuff at once and loses every buff when the event stops.
            CharacterBody other = game.Player(2);
            game.Run("wait 0.1");
            Assert.True(other.HasBuff(RoR2Content.Buffs.NoCooldowns));
            Assert.True(other.HasBuff(RoR2Content.Buffs.TonicBuff));
            Stop(game);
            Assert.Equal(0, other.activeBuffsListCount);
        }

        [Fact]
        public void GlowingMeteoriteBowlsAMineThatRollsThroughAndExplodes()
        {
            using Game game = Fired(() => RoR2Content.Equipment.Meteor, 30f, out CharacterBody beetle);
            // The bowled mine is a SolusMineBody on the player team; a second in, it is near the
            // ground past z 40 after killing the beetle at 30, and within ten more seconds it is
            // gone.
            CharacterBody ball = game.Host.Bodies.Single(body => BodyCatalog.GetBodyName(body.bodyIndex) == "SolusMineBody");
            Assert.Equal(TeamIndex.Player, ball.teamComponent.teamIndex);
            game.Run("wait 1");
            Assert.False(beetle);
            Assert.InRange(ball.transform.position.y, 0f, 10f);
            Assert.True(ball.transform.position.z > 40f);
            game.Run("wait 10");
            Assert.False(ball);
            Stop(game);
        }

        [Fact]
        public void TheEquipmentRechargesInAShorterTimeAndTheOwnOneComesBack()
        {
            using Game game = Game.Started(config: HandStarted);
            game.Host.Spawn("BeetleBody");
            CharacterBody player = game.Player(1);
            // The player's own Fruit with one charge, which the event must give back unchanged.
            var own = new EquipmentState(RoR2Content.Equipment.Fruit.equipmentIndex, Run.FixedTimeStamp.positiveInfinity, 1);
            player.inventory.SetEquipment(own, player.inventory.activeEquipmentLocation);
            StartVariant(game, RoR2Content.Equipment.Scanner);
            Use(game);
            game.Run("wait 0.1");
            // A quarter of the 60 s cooldown.
            Assert.Equal(15f, player.inventory.currentEquipmentState.chargeFinishTime.timeUntil, 0);
            // Until the recharge is done a second use fires nothing; after the 15 s wait it fires
            // again.
            Assert.Contains("nothing to fire", game.Run("use 1"));
            game.Run("wait 15");
            Use(game);
            // One who joins while it runs gets it too.
            CharacterMaster joined = Object.Instantiate(GameContent.MasterPrefab(BodyCatalog.FindBodyPrefab("MageBody"), true)).GetComponent<CharacterMaster>();
            joined.teamIndex = TeamIndex.Player;
            joined.SpawnBody(Vector3.zero, Quaternion.identity);
            game.Run("wait 0.1");
            Assert.Equal(RoR2Content.Equipment.Scanner.equipmentIndex, joined.inventory.currentEquipmentIndex);
            // One who picks up another equipment meanwhile keeps it.
            joined.inventory.SetEquipmentIndex(RoR2Content.Equipment.Fruit.equipmentIndex);
            game.Run("stop_event ExperimentalEquipment");
            game.Run("wait 0.1");
            // Assert.Equal compares the whole EquipmentState, so the player's own Fruit must come
            // back exactly as it was set.
            Assert.Equal(own, player.inventory.currentEquipmentState);
            Assert.Equal(RoR2Content.Equipment.Fruit.equipmentIndex, joined.inventory.currentEquipmentIndex);
        }

        // Picks the variants of many starts.
        private static HashSet<EquipmentDef> Picked(Game game)
        {
            // Because this is a set, the count taken from it is of distinct variants drawn over
            // 100 starts.
            var picked = new HashSet<EquipmentDef>();
            for (int i = 0; i < 100; i++)
            {
                game.Run("start_event ExperimentalEquipment");
                picked.Add(Event(game).Current.EquipmentDef);
                game.Run("stop_event ExperimentalEquipment");
            }
            return picked;
        }

        [Fact]
        public void AVariantIsLeftOutWhenItsExpansionIsOffOrItNeedsAnotherPlayer()
        {
            using Game game = Game.Started(1, HandStarted);
            // With both expansions off and only one player, exactly eight variants turn up, and
            // none of the five listed is ever drawn.
            RoR2.Run.instance.enabledExpansions.Remove(DLC1Content.DLC1);
            RoR2.Run.instance.enabledExpansions.Remove(DLC4Content.DLC4);
            HashSet<EquipmentDef> picked = Picked(game);
            Assert.Equal(8, picked.Count);
            foreach (EquipmentDef left in new[] { DLC1Content.Equipment.Molotov, RoR2Content.Equipment.Lightning, RoR2Content.Equipment.Blackhole, RoR2Content.Equipment.Meteor, RoR2Content.Equipment.PassiveHealing })
            {
                Assert.DoesNotContain(left, picked);
            }
        }

        // Stands for the equipment-only event of the larger program.
        private sealed class EquipmentOnly : AbstractEvent
        {
            /// <summary>
            /// An event with no effects; only its presence in m_activeEvents matters to the draw
            /// below.
            /// </summary>
            public override bool KeepsOwnTime => true;
            public override bool Condition(List<AbstractEvent> activeOtherEvents) => true;
            public override string GetEventConfigName() => "EquipmentOnly";
            public override string GetAnnouncement() => "";
            public override string GetDescription() => "";
            public override string GetPopupDescription() => "";
            public override string GetConditionDescription() => "";
            protected override void AddConfig(BepInEx.Configuration.ConfigFile config) { }
            public override void Preload() { }
            public override void Hook() { }
            public override void Prepare() { }
            public override void Start(List<AbstractEvent> activeOtherEvents) { }
            public override void Stop() { }
        }

        [Fact]
        public void UnderAnEquipmentOnlyEventOnlyFightingVariantsArePickedAndTheEquipmentStays()
        {
            using Game game = Game.Started(config: HandStarted);
            // It is added straight to the active list rather than through start_event, so nothing
            // is announced or started for it.
            game.Plugin.m_activeEvents.Add(new EquipmentOnly());
            HashSet<EquipmentDef> picked = Picked(game);
            Assert.DoesNotContain(RoR2Content.Equipment.Fruit, picked);
            Assert.DoesNotContain(RoR2Content.Equipment.PassiveHealing, picked);
            // Only the per-player effect runs: the gold gun's coin, but no gun to hold.
            do
            {
                // On the first pass this stops an event that Picked has already stopped; the loop
                // ends once GoldGat is drawn.
                game.Run("stop_event ExperimentalEquipment");
                game.Run("start_event ExperimentalEquipment");
            }
            while (Event(game).Current.EquipmentDef != RoR2Content.Equipment.GoldGat);
            game.Run("wait 0.1");
            Assert.Equal(1u, game.Player(1).master.money);
            // The coin arrives but the slot stays empty.
            Assert.Equal(EquipmentIndex.None, game.Player(1).inventory.currentEquipmentIndex);
        }

        [Fact]
        public void AVariantThatKeepsTheStockActionOrADisabledSlotRunsTheGameAction()
        {
            using Game game = Game.Started(config: HandStarted);
            CharacterBody beetle = BeetleAhead(game, 15f);
            StartVariant(game, RoR2Content.Equipment.Scanner);
            // With the slot disabled the use fires nothing, and the beetle ahead keeps all 100
            // health.
            game.Player(1).equipmentSlot.equipmentDisabled = true;
            Assert.Contains("nothing to fire", game.Run("use 1"));
            game.Run("wait 1");
            Assert.Equal(100f, Health(beetle));
            game.Player(1).equipmentSlot.equipmentDisabled = false;
            game.Run("stop_event ExperimentalEquipment");
            // GoldGat keeps the stock action, so firing it puts exactly one GoldGatGun state into
            // the scene.
            StartVariant(game, RoR2Content.Equipment.GoldGat);
            Use(game);
            Assert.Single(Object.FindObjectsOfType<EntityStates.GoldGat.GoldGatGun>());
            Stop(game);
        }

        [Fact]
        public void TheEventWaitsOutBossFightsAndTheArtifactOfEnigma()
        {
            using Game game = Game.Started(config: HandStarted);
            // While a boss master is alive, the start is refused with the condition named in the
            // message.
            CharacterBody boss = game.Host.Spawn("TitanBody").Single();
            boss.master.isBoss = true;
            game.Run("start_event ExperimentalEquipment");
            Assert.True(game.Said("ExperimentalEquipment cannot start: it needs: Not during a boss fight."));
            boss.master.isBoss = false;
            // With Enigma enabled, start_event leaves the event inactive; once Enigma is off, the
            // same command starts it.
            var artifacts = new GameObject("RunArtifactManager").AddComponent<RunArtifactManager>();
            artifacts.SetArtifactEnabled(RoR2Content.Artifacts.Enigma, true);
            game.Run("start_event ExperimentalEquipment");
            Assert.False(Event(game).IsActive());
            artifacts.SetArtifactEnabled(RoR2Content.Artifacts.Enigma, false);
            game.Run("start_event ExperimentalEquipment");
            Assert.True(Event(game).IsActive());
        }
    }
}
