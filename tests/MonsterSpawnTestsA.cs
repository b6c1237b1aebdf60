/*
 * These tests run monster events by console command in a freshly started game, then check how the
 * stage's monster pool and the spawned bodies change. Each test reads the pool through
 * ItemEventTests.Pool and ends by stopping the event and comparing the pool to StagePool, so every
 * event must restore exactly what it changed. The helpers SetCredits and SetPool write directly to
 * the single CombatDirector and to ClassicStageInfo.instance, and MonsterSpawnTestsB imports them
 * statically. A test that needs a chosen pool or budget must call them before start_event, because
 * the events check their conditions when they start.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace RandomEvents.Tests
{
    // The events that change which monsters spawn, and the monster pool and conditions they rest on.
    public class MonsterSpawnTestsA
    {
        /// <summary>
        /// These are the card names, in order, that a started game's pool holds when no event is
        /// running; every test expects the pool to return to exactly this after its event stops.
        /// </summary>
        private static readonly string[] StagePool = { "cscBeetle", "cscLemurian", "cscGolem", "cscWisp", "cscGreaterWisp" };

        /// <summary>
        /// Single throws unless the scene holds exactly one CombatDirector, so a stray director
        /// fails the test instead of silently getting the credits.
        /// </summary>
        internal static void SetCredits(float credits) => Object.FindObjectsOfType<CombatDirector>().Single().monsterCredit = credits;

        // The stage's pool, with only the cards named, each of that weight.
        private static void SetPool(params (string card, float weight)[] cards)
        {
            // Each card is looked up in the current pool, so only cards already on the stage can
            // be used; a missing or duplicated name makes Single throw. For example, beetle 1 and
            // greater wisp 3 gives a total of 4, with the beetle holding a quarter.
            var pool = new WeightedSelection<DirectorCard>();
            foreach ((string card, float weight) in cards)
            {
                pool.AddChoice(MonsterPool.GetChoices().Single(choice => choice.value.spawnCard.name == card).value, weight);
            }
            // Replacing the selection outright means later Pool calls and event start conditions
            // see only these cards.
            ClassicStageInfo.instance.monsterSelection = pool;
        }

        [Fact]
        public void BlightedCorpsesLeavesCorpsesInAcidThatBlightPlayersNearby()
        {
            using Game game = Game.Started();
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event BlightedCorpses");
            // Starting the event narrows the pool to the first three cards and drops both wisps.
            Assert.Equal(new[] { "cscBeetle", "cscLemurian", "cscGolem" }, ItemEventTests.Pool());
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            // The 10000 damage kills the beetle outright; the next assert then shows its body
            // stays behind as a corpse.
            game.Host.Hit(player, beetle, 10000f);
            player.transform.position = beetle.transform.position;
            // Standing on the corpse for 1.5 s is enough for the blight to land and deal damage.
            game.Run("wait 1.5");
            Assert.True(beetle);
            Assert.True(player.GetComponent<DotController>().HasDotActive(DotController.DotIndex.Blight));
            Assert.True(player.healthComponent.health < player.healthComponent.fullHealth);
            game.Run("stop_event BlightedCorpses");
            // Stopping the event destroys the corpse it left, which Unity's object test reports as
            // false.
            Assert.False(beetle);
            Assert.Equal(StagePool, ItemEventTests.Pool());
        }

        [Fact]
        public void ChestMimicsAddsAQuarterOfMimicsThatDropTheirDisguise()
        {
            using Game game = Game.Started();
            game.Run("start_event ChestMimics");
            // The mimic card is appended after the stage's five cards rather than replacing any of
            // them.
            Assert.Equal(StagePool.Append("cscMimic"), ItemEventTests.Pool());
            // Five cards of weight 1: a mimic weight of 5 / 3 is a quarter of the whole.
            Assert.Equal(5f / 3f, MonsterPool.GetChoices().Last().weight, 3);
            CharacterBody mimic = game.Host.Spawn("MimicBody").Single();
            // A mimic that dropped its disguise is in some state other than the chest idle state
            // on its "Body" machine.
            Assert.IsNotType<EntityStates.Mimic.Chest.Idle>(EntityStateMachine.FindByCustomName(mimic.gameObject, "Body").state);
            game.Run("stop_event ChestMimics");
            Assert.Equal(StagePool, ItemEventTests.Pool());
        }

        [Fact]
        public void FamilyReunionSpawnsWeakMiniFinalBossesOnceTheCreditsPayForThree()
        {
            using Game game = Game.Started();
            // Over the event's 90 s the waves pay 90 × (1 + 0.4) × (0.5 + 0.5 × 2) = 189 credits
            // for two players at difficulty 1: 450 in all needs 261 more.
            SetCredits(260f);
            game.Run("start_event FamilyReunion");
            // 260 + 189 = 449 falls short of 450, so the event refuses; 262 gives 451 and it
            // starts.
            Assert.True(game.Said("FamilyReunion cannot start"));
            SetCredits(262f);
            game.Run("start_event FamilyReunion");
            // With 450 credits the director can pay for the three bosses at once.
            SetCredits(450f);
            game.Run("director");
            game.Run("wait 0.1");
            // Only masters carrying the MiniFinalBoss component count, so the two players and any
            // ordinary spawns are left out.
            List<CharacterBody> bosses = game.Host.Bodies.Where(body => body.master.GetComponent<EventFamilyReunion.MiniFinalBoss>()).ToList();
            Assert.Equal(3, bosses.Count);
            foreach (CharacterBody boss in bosses)
            {
                // Each boss is shrunk to 0.4 scale, has no adaptive armor, and refuses the Immune
                // buff.
                Assert.Equal(0.4f, boss.currentScale, 3);
                Assert.Equal(0, boss.inventory.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor));
                boss.AddBuff(RoR2Content.Buffs.Immune);
                Assert.False(boss.HasBuff(RoR2Content.Buffs.Immune));
            }
            game.Run("stop_event FamilyReunion");
            Assert.Equal(StagePool, ItemEventTests.Pool());
        }

        [Fact]
        public void MitosisLetsOnlyStrongMonstersSpawnAndSplitsThemWhenTheyDie()
        {
            using Game game = Game.Started();
            SetCredits(40f);
            game.Run("start_event Mitosis");
            // Mitosis leaves only the greater wisp in the pool; 40 credits are enough for the
            // director to buy one.
            Assert.Equal(new[] { "cscGreaterWisp" }, ItemEventTests.Pool());
            game.Run("director");
            game.Run("wait 0.1");
            CharacterBody greaterWisp = MonsterEventTests2.Named(game, "GreaterWispBody").Single();
            // Killing the greater wisp splits it into two wisps, which spawn with the Immune buff.
            game.Host.Hit(game.Host.Bodies[0], greaterWisp, 10000f);
            game.Run("wait 0.1");
            List<CharacterBody> wisps = MonsterEventTests2.Named(game, "WispBody");
            Assert.Equal(2, wisps.Count);
            Assert.All(wisps, wisp => Assert.True(wisp.HasBuff(RoR2Content.Buffs.Immune)));
            game.Run("stop_event Mitosis");
            Assert.Equal(StagePool, ItemEventTests.Pool());
        }

        [Fact]
        public void TwoEventsChangesToThePoolStackAndComeOffInEitherOrder()
        {
            // Each order runs in a fresh game, so the first pass cannot leave state behind for the
            // second.
            foreach (string firstToStop in new[] { "ChestMimics", "Mitosis" })
            {
                using Game game = Game.Started();
                SetCredits(40f);
                game.Run("start_event ChestMimics");
                game.Run("start_event Mitosis");
                // Mitosis starts after ChestMimics and narrows the pool to the greater wisp,
                // dropping the mimic as well.
                Assert.Equal(new[] { "cscGreaterWisp" }, ItemEventTests.Pool());
                game.Run($"stop_event {firstToStop}");
                // Stopping Mitosis first brings back the mimic pool, while stopping ChestMimics
                // first leaves Mitosis's single card untouched.
                Assert.Equal(firstToStop == "Mitosis" ? StagePool.Append("cscMimic") : new[] { "cscGreaterWisp" }, ItemEventTests.Pool());
                // "all" stops whichever event is still running, and the stage pool must come back
                // either way.
                game.Run("stop_event all");
                Assert.Equal(StagePool, ItemEventTests.Pool());
            }
        }

        [Fact]
        public void ConditionsRefuseAPoolWithoutTheMonstersTheEventsNeed()
        {
            using Game game = Game.Started();
            SetCredits(40f);
            // A quarter of the weight leaves corpses, and the greater wisp has no wisp to split into.
            SetPool(("cscBeetle", 1f), ("cscGreaterWisp", 3f));
            game.Run("start_event BlightedCorpses");
            game.Run("start_event Mitosis");
            Assert.True(game.Said("BlightedCorpses cannot start"));
            Assert.True(game.Said("Mitosis cannot start"));
            // A refused start leaves nothing in the plugin's active list.
            Assert.Empty(game.Plugin.m_activeEvents);
        }
    }
}
