/*
 * Covers events that move, hunt, hide or arm monsters, and mirrored monsters that turn hits back
 * on players. Each test starts a game, spawns bodies, starts an event by console command and
 * advances time with wait. It then checks positions, AI targets, buffs, items and health, and most
 * tests end by checking what the stop undoes. Named filters the host's bodies by catalog name.
 * FirstMirror spawns twenty beetles and starts MirroredEnemies for the mirror tests.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;

namespace RandomEvents.Tests
{
    public class MonsterEventTests2
    {
        /// <summary>
        /// Compares each body's catalog name, so it returns every body of that kind in host order,
        /// or an empty list.
        /// </summary>
        internal static List<CharacterBody> Named(Game game, string bodyName) => game.Host.Bodies.Where(body => BodyCatalog.GetBodyName(body.bodyIndex) == bodyName).ToList();

        [Fact]
        public void TeleportingMonstersBlinkToTheGroundNearby()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            // Placing the beetle at (30, 0, 30) makes any blink visible.
            beetle.transform.position = new Vector3(30f, 0f, 30f);
            game.Run("start_event TeleportingMonsters");
            game.Run("wait 10.5");
            Vector3 moved = beetle.transform.position;
            // After 10.5 s the beetle has moved but stays on the ground at y 0, while the player
            // at the origin has not moved.
            Assert.NotEqual(new Vector3(30f, 0f, 30f), moved);
            Assert.Equal(0f, moved.y);
            Assert.Equal(Vector3.zero, game.Host.Bodies[0].transform.position);
            game.Run("stop_event TeleportingMonsters");
            game.Run("wait 20");
            // During the 20 s after the stop the beetle does not blink again.
            Assert.Equal(moved, beetle.transform.position);
        }

        [Fact]
        public void HuntedSendsEveryMonsterAfterOnePlayerAndHastensTheFarOnes()
        {
            using Game game = Game.Started();
            CharacterBody near = game.Host.Spawn("BeetleBody").Single();
            CharacterBody far = game.Host.Spawn("BeetleBody").Single();
            // The far beetle is about 100 m from the players; the near one stays where it spawned.
            far.transform.position = new Vector3(1f, 0f, -100f);
            game.Run("start_event Hunted");
            game.Run("wait 1");
            // The hunted player is the one whose display name appears in a chat line ending
            // ">name</color>!". Single fails if no player or more than one matches.
            CharacterBody hunted = game.Host.Bodies.Single(body => body.isPlayerControlled && game.Said($">{body.master.playerCharacterMasterController.GetDisplayName()}</color>!"));
            foreach (CharacterBody monster in new[] { near, far })
            {
                Assert.Equal(hunted.gameObject, monster.master.GetComponent<BaseAI>().currentEnemy.gameObject);
            }
            // 100 m away is 60 beyond the 40 m: four steps of three stacks.
            Assert.Equal(12, far.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed));
            // The near beetle, inside 40 m, gets no stacks, and the stop clears the far one's
            // stacks.
            Assert.Equal(0, near.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed));
            game.Run("stop_event Hunted");
            Assert.Equal(0, far.GetBuffCount(DLC1Content.Buffs.KillMoveSpeed));
        }

        [Fact]
        public void StealthMissionCloaksEveryoneUntilAnAttackRevealsTheAttacker()
        {
            using Game game = Game.Started();
            CharacterBody player = game.Host.Bodies[0];
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            game.Run("start_event StealthMission");
            // A beetle spawned after the start is cloaked too.
            CharacterBody late = game.Host.Spawn("BeetleBody").Single();
            game.Run("wait 0.5");
            Assert.All(game.Host.Bodies, body => Assert.True(body.HasBuff(RoR2Content.Buffs.Cloak)));
            // Within 1.5 s of hitting, the attacker is uncloaked while others stay cloaked. One
            // second later the attacker is cloaked again.
            game.Host.Hit(player, beetle, 10f);
            game.Run("wait 1.5");
            Assert.False(player.HasBuff(RoR2Content.Buffs.Cloak));
            Assert.True(late.HasBuff(RoR2Content.Buffs.Cloak));
            game.Run("wait 1");
            Assert.True(player.HasBuff(RoR2Content.Buffs.Cloak));
            game.Run("stop_event StealthMission");
            game.Run("wait 0.5");
            // Half a second after the stop no body is cloaked.
            Assert.DoesNotContain(game.Host.Bodies, body => body.HasBuff(RoR2Content.Buffs.Cloak));
        }

        [Fact]
        public void SeriousLemuriansChargeAtPlayersAndExplodeOnContact()
        {
            using Game game = Game.Started(players: 1);
            CharacterBody lemurian = game.Host.Spawn("LemurianBody").Single();
            game.Run("start_event SeriousLemurians");
            // At the start the lemurian gets one CutHp and has 50 full health.
            Assert.Equal(1, lemurian.inventory.GetItemCountEffective(RoR2Content.Items.CutHp));
            Assert.Equal(50f, lemurian.healthComponent.fullHealth);
            game.Run("wait 0.2");
            // Within 0.2 s its speed is 10.5, and it closes more than 4 m on the player in the
            // next 0.3 s.
            Assert.Equal(10.5f, lemurian.moveSpeed, 3);
            CharacterBody player = game.Host.Bodies[0];
            float before = Vector3.Distance(lemurian.transform.position, player.transform.position);
            game.Run("wait 0.3");
            Assert.True(Vector3.Distance(lemurian.transform.position, player.transform.position) < before - 4f);
            game.Run("wait 2");
            // Within 2 more seconds it has reached the player and exploded: 100 − 3 × 12 = 64.
            Assert.False(lemurian);
            Assert.Equal(64f, player.healthComponent.health, 3);
            game.Run("stop_event SeriousLemurians");
            // The stop removes CutHp from any remaining lemurian.
            Assert.All(Named(game, "LemurianBody"), body => Assert.Equal(0, body.inventory.GetItemCountEffective(RoR2Content.Items.CutHp)));
        }

        [Fact]
        public void ARecruitedLemurianExplodesOnDeathHurtingOnlyItsEnemiesNearby()
        {
            using Game game = Game.Started();
            CharacterBody lemurian = game.Host.Spawn("LemurianBody").Single();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody near = game.Host.Bodies[0];
            CharacterBody far = game.Host.Bodies[1];
            game.Run("start_event SeriousLemurians");
            // On the x axis, near is 8 m from the lemurian and the beetle 4 m. Far is 12 m away
            // along z.
            lemurian.transform.position = new Vector3(100f, 0f, 0f);
            near.transform.position = new Vector3(108f, 0f, 0f);
            beetle.transform.position = new Vector3(96f, 0f, 0f);
            far.transform.position = new Vector3(100f, 0f, 12f);
            game.Host.Hit(near, lemurian, 1000f);
            // Three times the lemurian's damage of 12.
            Assert.Equal(64f, near.healthComponent.health, 3);
            // The player 12 m away and the beetle, which is not the lemurian's enemy, keep 100.
            Assert.Equal(100f, far.healthComponent.health);
            Assert.Equal(100f, beetle.healthComponent.health);
            game.Run("stop_event SeriousLemurians");
            CharacterBody plain = game.Host.Spawn("LemurianBody").Single();
            plain.transform.position = new Vector3(100f, 0f, 0f);
            game.Host.Hit(near, plain, 1000f);
            // After the stop, a plain lemurian killed at the same spot does not explode, so near
            // stays at 64.
            Assert.Equal(64f, near.healthComponent.health, 3);
        }

        [Fact]
        public void UmbraAmbushSendsAToughSlowSurvivorAfterEachPlayer()
        {
            using Game game = Game.Started();
            game.Run("start_event UmbraAmbush");
            game.Run("wait 0.1");
            List<CharacterBody> hunters = game.Host.Bodies.Where(body => !body.isPlayerControlled).ToList();
            // Two players bring exactly two hunters.
            Assert.Equal(2, hunters.Count);
            foreach (CharacterBody hunter in hunters)
            {
                // Each hunter is a survivor body on the Monster team, with the checked item
                // counts, attack speed 0.25 and move speed 3.5.
                Assert.Contains(BodyCatalog.GetBodyName(hunter.bodyIndex), GameContent.survivorBodies);
                Assert.Equal(TeamIndex.Monster, hunter.teamComponent.teamIndex);
                Assert.Equal(90, hunter.inventory.GetItemCountEffective(RoR2Content.Items.BoostHp));
                Assert.Equal(75, hunter.inventory.GetItemCountEffective(DLC4Content.Items.ReduceDamage));
                Assert.Equal(1, hunter.inventory.GetItemCountEffective(DLC4Content.Items.Doppelganger));
                Assert.Equal(0.25f, hunter.attackSpeed, 3);
                Assert.Equal(3.5f, hunter.moveSpeed, 3);
                GameObject target = hunter.master.GetComponent<BaseAI>().currentEnemy.gameObject;
                // It appears 20 to 40 m from the player it targets.
                Assert.InRange(Vector3.Distance(hunter.transform.position, target.transform.position), 20f, 40f);
            }
            // The two hunters target different players.
            Assert.NotEqual(hunters[0].master.GetComponent<BaseAI>().currentEnemy.gameObject, hunters[1].master.GetComponent<BaseAI>().currentEnemy.gameObject);
            game.Run("stop_event UmbraAmbush");
            game.Run("wait 0.1");
            // A tenth of a second after the stop both hunters are gone.
            Assert.All(hunters, hunter => Assert.False(hunter));
        }

        [Fact]
        public void FallingTotemsLandExplodeBounceAndGoAfterTheirLastLanding()
        {
            using Game game = Game.Started(players: 1);
            game.Run("start_event FallingTotems");
            // One totem appears just under 50 m up, on the Neutral team.
            CharacterBody totem = Named(game, "TotemMergedBody").Single();
            Assert.InRange(totem.transform.position.y, 49.9f, 50f);
            Assert.Equal(TeamIndex.Neutral, totem.teamComponent.teamIndex);
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            // The beetle stands on the ground 5 m from the point below the totem.
            beetle.transform.position = new Vector3(totem.transform.position.x + 5f, 0f, totem.transform.position.z);
            game.Run("wait 2.3");
            // Within 2.3 s the totem lands and its blast kills the beetle. Then 0.3 s later it is
            // above 1 m again, bouncing.
            Assert.False(beetle);
            game.Run("wait 0.3");
            Assert.True(totem.transform.position.y > 1f);
            game.Run("stop_event FallingTotems");
            game.Run("wait 4");
            // Four seconds after the stop the totem is gone.
            Assert.False(totem);
        }

        [Fact]
        public void PoltergeistsThrowOpenedChestsThatVanishWhenTheyLandOrTheirPoltergeistDies()
        {
            using Game game = Game.Started(players: 1);
            game.Run("start_event Poltergeist");
            // After 3.1 s one poltergeist carries one haunted chest as its passenger. The chest
            // can no longer be bought.
            game.Run("wait 3.1");
            List<CharacterBody> poltergeists = Named(game, "PoltergeistBody");
            Assert.Single(poltergeists);
            EventPoltergeist.HauntedObject haunted = Object.FindObjectsOfType<EventPoltergeist.HauntedObject>().Single();
            Assert.False(haunted.GetComponent<PurchaseInteraction>().available);
            Assert.Equal(poltergeists[0].GetComponent<VehicleSeat>().passengerBodyObject, haunted.gameObject);
            game.Host.Hit(game.Host.Bodies[0], poltergeists[0], 1000f);
            game.Run("wait 0.1");
            // Killing the poltergeist makes its chest vanish within 0.1 s.
            Assert.False(haunted);
            // The next one is thrown within two seconds and lands within two more.
            EventPoltergeist.HauntedObject thrown = null;
            // Polls every 0.1 s, for up to 15 s, for the next haunted object.
            for (int i = 0; i < 150 && thrown == null; i++)
            {
                game.Run("wait 0.1");
                thrown = Object.FindObjectsOfType<EventPoltergeist.HauntedObject>().FirstOrDefault();
            }
            Assert.NotNull(thrown);
            game.Run("wait 4");
            // Four seconds later that object has landed and vanished.
            Assert.False(thrown);
            game.Run("stop_event Poltergeist");
            game.Run("wait 0.1");
            // After the stop no haunted object remains.
            Assert.Empty(Object.FindObjectsOfType<EventPoltergeist.HauntedObject>());
        }

        private static bool IsMirrored(CharacterBody body) => body.HasBuff(RoR2Content.Buffs.LunarShell);

        // Twenty beetles, of which MirroredEnemies mirrors some; the first of those.
        private static CharacterBody FirstMirror(Game game)
        {
            List<CharacterBody> beetles = game.Host.Spawn("BeetleBody", 20);
            game.Run("start_event MirroredEnemies");
            // First throws if none of the twenty beetles is mirrored.
            return beetles.First(IsMirrored);
        }

        [Fact]
        public void MirroredMonstersHealThePlayersTheyHitAndHurtThePlayersWhoHitThem()
        {
            using Game game = Game.Started();
            CharacterBody mirror = FirstMirror(game);
            // A mirror carries 60 HealthDecay and 10 shield.
            Assert.Equal(60, mirror.inventory.GetItemCountEffective(RoR2Content.Items.HealthDecay));
            Assert.Equal(10f, mirror.healthComponent.shield, 3);
            CharacterBody player = game.Host.Bodies[0];
            // The player starts at 50 so that a heal shows.
            player.healthComponent.health = 50f;
            float before = mirror.healthComponent.combinedHealth;
            // The mirror's 20 hit heals the player from 50 to 70 instead of hurting.
            game.Host.Hit(mirror, player, 20f);
            Assert.Equal(70f, player.healthComponent.health, 3);
            // A fifth of its 100 health and 10 shield.
            Assert.Equal(before - 22f, mirror.healthComponent.combinedHealth, 3);
            before = mirror.healthComponent.combinedHealth;
            // A 10 hit from the player takes 10 from the player and nothing from the mirror.
            game.Host.Hit(player, mirror, 10f);
            Assert.Equal(60f, player.healthComponent.health, 3);
            Assert.Equal(before, mirror.healthComponent.combinedHealth, 3);
            // Sixty decay stacks take its 100 health in sixty seconds.
            float health = mirror.healthComponent.health;
            game.Run("wait 3");
            // Three seconds of 100/60 per second is 5, compared to whole units.
            Assert.Equal(health - 5f, mirror.healthComponent.health, 0);
            // With less health than a hit costs, the shield pays its share, and the next hit kills.
            CharacterBody other = game.Host.Bodies.First(body => IsMirrored(body) && body != mirror);
            // The cost of 22 first takes all 10 shield, then 12 of the 20 health, leaving 8. The
            // next cost exceeds 8, so the second hit kills it.
            other.healthComponent.health = 20f;
            other.healthComponent.Networkshield = 10f;
            game.Host.Hit(other, player, 20f);
            Assert.Equal(0f, other.healthComponent.shield, 3);
            Assert.Equal(8f, other.healthComponent.health, 3);
            game.Host.Hit(other, player, 20f);
            Assert.False(other.healthComponent.alive);
            game.Run("stop_event MirroredEnemies");
            game.Run("wait 0.1");
            Assert.DoesNotContain(game.Host.Bodies, IsMirrored);
            // The stop removes the shell buff from every body and the decay items.
            Assert.Equal(0, mirror.inventory.GetItemCountEffective(RoR2Content.Items.HealthDecay));
        }

        [Fact]
        public void AboutThreeInTenMonstersAndNoPlayerAreMirrored()
        {
            using Game game = Game.Started();
            List<CharacterBody> beetles = game.Host.Spawn("BeetleBody", 200);
            game.Run("start_event MirroredEnemies");
            // Three in ten of 200 would be 60; the range of 45 to 75 allows for the random roll.
            Assert.InRange(beetles.Count(IsMirrored), 45, 75);
            Assert.DoesNotContain(game.Host.Bodies.Where(body => body.isPlayerControlled), IsMirrored);
        }

        [Fact]
        public void AReflectedHitIsAtLeastATwentiethAndASecondsHitsAtMostAFifthOfThePlayersHealth()
        {
            using Game game = Game.Started();
            CharacterBody mirror = FirstMirror(game);
            CharacterBody player = game.Host.Bodies[0];
            // 1 is raised to 5; 3 stays 3; 30 is cut to the 12 left of 20; then nothing is left.
            foreach ((float hit, float health) in new[] { (1f, 95f), (3f, 92f), (30f, 80f), (10f, 80f) })
            {
                game.Host.Hit(player, mirror, hit);
                Assert.Equal(health, player.healthComponent.health, 3);
            }
            // After 1 s the cap is available again, so a 10 hit takes the player from 80 to 70.
            game.Run("wait 1");
            game.Host.Hit(player, mirror, 10f);
            Assert.Equal(70f, player.healthComponent.health, 3);
        }

        [Fact]
        public void ABlastCreditedToAPlayerHurtsAMirroredMonsterAndSparesThePlayer()
        {
            using Game game = Game.Started();
            CharacterBody mirror = FirstMirror(game);
            CharacterBody player = game.Host.Bodies[0];
            float before = mirror.healthComponent.combinedHealth;
            // As a falling totem's blast is credited to the nearest player.
            mirror.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, damage = 30f, procCoefficient = 0f, damageColorIndex = DamageColorIndex.Item });
            Assert.Equal(before - 30f, mirror.healthComponent.combinedHealth, 3);
            Assert.Equal(100f, player.healthComponent.health, 3);
        }
    }
}
