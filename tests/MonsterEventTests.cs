/*
 * Spawns monsters through the host, starts each monster event with console commands, and checks
 * the stats, buffs, items and attachments the event gives and what its stop restores. Random rolls
 * are checked on populations of 200 against ranges rather than exact counts. The other tests place
 * bodies at fixed positions and hit them with known damage, so every health value can be traced.
 * game.Credits is read before and after a wait to measure how an event scales what the game earns.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace RandomEvents.Tests
{
    public class MonsterEventTests
    {
        /// <summary>
        /// A body counts as shielded only while it has both buffs; either buff alone fails the
        /// check.
        /// </summary>
        private static bool IsShielded(CharacterBody body) => body.HasBuff(DLC3Content.Buffs.SolusWingInvulnerability) && body.HasBuff(DLC2Content.Buffs.BeadArmor);

        /// <summary>
        /// Joins, with commas, the object names of every NetworkedBodyAttachment under the body. An
        /// empty string means none, and a single name means exactly one.
        /// </summary>
        private static string Attached(CharacterBody body) => string.Join(",", body.GetComponentsInChildren<NetworkedBodyAttachment>().Select(attachment => attachment.name));

        [Fact]
        public void ShieldedMonstersTakeAOneTwentiethAndAKillBreaksTheNearestShield()
        {
            using Game game = Game.Started();
            List<CharacterBody> monsters = game.Host.Spawn("BeetleBody", 12);
            game.Run("start_event Shielded");
            // Of the 12 beetles, the first unshielded one and the first two shielded ones are
            // used. The unshielded one is expected at 25 health once the event starts.
            CharacterBody weak = monsters.First(body => !IsShielded(body));
            List<CharacterBody> shielded = monsters.Where(IsShielded).Take(2).ToList();
            Assert.Equal(25f, weak.healthComponent.health);
            // On a line along x, shielded[0] is 5 m from weak and shielded[1] is 20 m from it, so
            // shielded[0] is the nearest.
            weak.transform.position = new Vector3(50f, 0f, 0f);
            shielded[0].transform.position = new Vector3(55f, 0f, 0f);
            shielded[1].transform.position = new Vector3(70f, 0f, 0f);
            // A 100 hit on a shielded beetle leaves 95, so only a twentieth, 5, gets through.
            game.Host.Hit(game.Host.Bodies[0], shielded[1], 100f);
            Assert.Equal(95f, shielded[1].healthComponent.health);
            // The 100 hit kills weak at 25 health. Within 1 s the nearer shielded beetle loses
            // both buffs and drops to 25 health, while the farther one keeps its shield.
            game.Host.Hit(game.Host.Bodies[0], weak, 100f);
            game.Run("wait 1");
            Assert.False(IsShielded(shielded[0]));
            Assert.Equal(25f, shielded[0].healthComponent.health);
            Assert.True(IsShielded(shielded[1]));
            game.Run("stop_event Shielded");
            Assert.DoesNotContain(game.Host.Bodies, IsShielded);
        }

        [Fact]
        public void AboutThreeQuartersOfTheMonstersButNoSwarmMemberAreShielded()
        {
            using Game game = Game.Started();
            List<CharacterBody> monsters = game.Host.Spawn("BeetleBody", 200);
            // The SwarmMember components are added to the masters before the start, so the event
            // sees these 20 as swarm members when it rolls.
            foreach (CharacterBody member in monsters.Take(20))
            {
                member.master.gameObject.AddComponent<EventSwarmQueen.SwarmMember>();
            }
            game.Run("start_event Shielded");
            Assert.DoesNotContain(monsters.Take(20), IsShielded);
            // Three quarters of the other 180 would be 135. The range of 120 to 150 allows for the
            // random roll, and players are never shielded.
            Assert.InRange(monsters.Skip(20).Count(IsShielded), 120, 150);
            Assert.DoesNotContain(game.Host.Bodies.Where(body => body.isPlayerControlled), IsShielded);
        }

        [Fact]
        public void ShieldedAndVengefulSpiritsWaitForTheEndOfABossFight()
        {
            using Game game = Game.Started();
            CharacterBody boss = game.Host.Spawn("BeetleQueen2Body").Single();
            // While a boss is alive, neither start command leaves an active event.
            boss.master.isBoss = true;
            game.Run("start_event Shielded");
            game.Run("start_event VengefulSpirits");
            Assert.Empty(game.Plugin.m_activeEvents);
            // After the 1000 hit ends the boss fight, the same start command activates the event.
            game.Host.Hit(game.Host.Bodies[0], boss, 1000f);
            game.Run("start_event VengefulSpirits");
            Assert.True(game.Event("VengefulSpirits").IsActive());
        }

        [Fact]
        public void VengefulSpiritsGoToPlainMonstersOnlyAndAreTakenBackInEitherForm()
        {
            using Game game = Game.Started();
            // Two plain beetles, a lemurian owned by a player's master, and a follower body are
            // spawned. A golem spawned after the start checks that late monsters are covered too.
            List<CharacterBody> monsters = game.Host.Spawn("BeetleBody", 2);
            CharacterBody minion = game.Host.Spawn("LemurianBody").Single();
            minion.master.minionOwnership.ownerMaster = game.Host.Bodies[0].master;
            CharacterBody follower = game.Host.Spawn("VengefulSpiritFollowerBody").Single();
            game.Run("start_event VengefulSpirits");
            CharacterBody late = game.Host.Spawn("GolemBody").Single();
            Assert.All(monsters.Append(late), body => Assert.Equal(1, body.inventory.GetItemCountEffective(DLC4Content.Items.VengefulSpirit)));
            // The minion, the follower and the player each get no spirit.
            Assert.All(new[] { minion, follower, game.Host.Bodies[0] }, body => Assert.Equal(0, body.inventory.GetItemCountEffective(DLC4Content.Items.VengefulSpirit)));
            // Two players at difficulty 1 earn 2.1 credits a second, paid whole: 20 in these 10 s,
            // three quarters of it.
            float before = game.Credits;
            game.Run("wait 10");
            // The third argument compares to one decimal place.
            Assert.Equal(15f, game.Credits - before, 1);
            // Swapping one beetle's spirit for its rage form checks that the stop removes either
            // form, leaving every inventory empty.
            monsters[0].inventory.RemoveItemPermanent(DLC4Content.Items.VengefulSpirit);
            monsters[0].inventory.GiveItemPermanent(DLC4Content.Items.VengefulSpiritRageMode);
            game.Run("stop_event VengefulSpirits");
            Assert.All(monsters.Append(late), body => Assert.Empty(body.inventory.itemAcquisitionOrder));
        }

        [Fact]
        public void GiantBalloonsAreInflatedByHullAndDeflatedAtTheStop()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            game.Run("start_event GiantBalloons");
            // The golem is spawned after the start and must still be inflated.
            CharacterBody golem = game.Host.Spawn("GolemBody").Single();
            game.Run("wait 1");
            // After 1 s the beetle reaches scale 12 and the golem scale 8, with the golem at 1000
            // health. The player stays at scale 1.
            Assert.Equal(12f, beetle.currentScale, 2);
            Assert.Equal(8f, golem.currentScale, 2);
            Assert.Equal(1000f, golem.healthComponent.health, 1);
            Assert.Equal(1f, game.Host.Bodies[0].currentScale);
            game.Run("stop_event GiantBalloons");
            game.Run("wait 1");
            // One second after the stop the golem is back to scale 1 and 100 full health.
            Assert.Equal(1f, golem.currentScale);
            Assert.Equal(100f, golem.healthComponent.fullHealth, 1);
        }

        [Fact]
        public void ABalloonsSizeFollowsItsHealth()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            game.Run("start_event GiantBalloons");
            game.Host.Hit(game.Host.Bodies[0], beetle, 500f);
            game.Run("wait 1");
            // Half of its health left: half of the 1100 growth items and of the 90 health items.
            Assert.Equal(550, beetle.inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale));
            Assert.Equal(45, beetle.inventory.GetItemCountEffective(RoR2Content.Items.BoostHp));
            // Health of 500 after a 500 hit means full health was 1000.
            Assert.Equal(500f, beetle.healthComponent.health, 1);
            // A further 250 leaves 250 of 1000, a quarter, so growth drops to 275 of 1100.
            game.Host.Hit(game.Host.Bodies[0], beetle, 250f);
            game.Run("wait 1");
            Assert.Equal(275, beetle.inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale));
        }

        [Fact]
        public void SmallEnemiesAreWeakTwiceAsManyAndTrampledUnderfoot()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody golem = game.Host.Spawn("GolemBody").Single();
            game.Run("start_event SmallEnemies");
            game.Run("wait 1");
            // Expected stats: scale 0.33, full health 100/7, damage 12 × 0.15 = 1.8, speed 7 ×
            // 0.33 = 2.31, and armor -40.
            Assert.Equal(0.33f, beetle.currentScale, 2);
            Assert.Equal(100f / 7f, beetle.healthComponent.fullHealth, 1);
            Assert.Equal(12f * 0.15f, beetle.damage, 1);
            Assert.Equal(7f * 0.33f, beetle.moveSpeed, 2);
            Assert.Equal(-40f, beetle.armor);
            // Twice the 21 whole credits that 10 s pay at 2.1 a second.
            float before = game.Credits;
            game.Run("wait 10");
            Assert.Equal(42f, game.Credits - before, 1);
            CharacterBody player = game.Host.Bodies[0];
            // One second spent at the beetle's position destroys it; a destroyed Unity object
            // converts to false.
            player.transform.position = beetle.transform.position;
            game.Run("wait 1");
            Assert.False(beetle);
            player.transform.position = golem.transform.position;
            // At the golem's position and at half health, the golem still exists a second later.
            game.Host.Hit(player, golem, golem.healthComponent.fullHealth / 2f);
            game.Run("wait 1");
            Assert.True(golem);
            game.Run("stop_event SmallEnemies");
            game.Run("wait 1");
            // After the stop the golem is expected at scale 1, health 50 and armor 0.
            Assert.Equal(1f, golem.currentScale);
            Assert.Equal(50f, golem.healthComponent.health, 0);
            Assert.Equal(0f, golem.armor);
        }

        [Fact]
        public void AFuelArrayBurnsBelowHalfHealthAndExplodesThreeSecondsLater()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody bystander = game.Host.Spawn("GolemBody").Single();
            game.Run("start_event MonsterFuelArrays");
            // After 1 s the monster carries exactly one battery attachment and the player carries
            // none.
            game.Run("wait 1");
            Assert.Equal("QuestVolatileBatteryAttachment(Clone)", Attached(beetle));
            Assert.Empty(Attached(game.Host.Bodies[0]));
            // The bystander golem is 5 m from the beetle and has 300 health, so it survives the
            // blast and shows its size.
            bystander.transform.position = beetle.transform.position + new Vector3(5f, 0f, 0f);
            bystander.baseMaxHealth = 300f;
            bystander.RecalculateStats();
            bystander.healthComponent.health = 300f;
            CharacterBody huntress = game.Host.Bodies[1];
            var killers = new List<GameObject>();
            // From here on, every death records its attacker.
            GlobalEventManager.onCharacterDeathGlobal += report => killers.Add(report.attacker);
            // A 60 hit on the beetle's 100 health leaves 40, below half, so the beetle is on fire
            // after 1 s.
            game.Host.Hit(huntress, beetle, 60f);
            game.Run("wait 1");
            Assert.True(beetle.HasBuff(RoR2Content.Buffs.OnFire));
            game.Run("wait 2.5");
            // By 3.5 s after the hit the carrier has exploded. Its death is credited only to the
            // huntress who set it burning.
            Assert.False(beetle);
            Assert.Equal(new[] { huntress.gameObject }, killers);
            // A monster nearby takes the whole blast: the carrier's full health.
            Assert.Equal(200f, bystander.healthComponent.health, 1);
            // The stop must leave neither an attachment nor a Carrier component on the surviving
            // monster.
            game.Run("stop_event MonsterFuelArrays");
            game.Run("wait 1");
            Assert.Empty(Attached(bystander));
            Assert.Null(bystander.GetComponent<EventMonsterFuelArrays.Carrier>());
        }

        [Fact]
        public void AFuelArrayBlastTakesAtMostHalfOfAPlayersHealth()
        {
            using Game game = Game.Started();
            CharacterBody golem = game.Host.Spawn("GolemBody").Single();
            // With 1000 health, a full-health blast would far exceed the player's 100. The 600 hit
            // leaves 400, below half.
            golem.baseMaxHealth = 1000f;
            golem.RecalculateStats();
            golem.healthComponent.health = 1000f;
            game.Run("start_event MonsterFuelArrays");
            CharacterBody player = game.Host.Bodies[0];
            player.transform.position = golem.transform.position;
            game.Host.Hit(game.Host.Bodies[1], golem, 600f);
            game.Run("wait 4");
            Assert.False(golem);
            // The player ends at 50, so the blast took at most half of its 100.
            Assert.Equal(50f, player.healthComponent.health, 1);
        }

        [Fact]
        public void WingsAreKeptUpForWalkersButNotForFlyersOrGiants()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody wisp = game.Host.Spawn("WispBody").Single();
            CharacterBody queen = game.Host.Spawn("BeetleQueen2Body").Single();
            game.Run("start_event WingedMonsters");
            // After 20 s the beetle and the player each carry one jetpack. The flying wisp and the
            // giant queen carry none.
            game.Run("wait 20");
            Assert.Equal("JetpackController(Clone)", Attached(beetle));
            Assert.Equal("JetpackController(Clone)", Attached(game.Host.Bodies[0]));
            Assert.Empty(Attached(wisp));
            Assert.Empty(Attached(queen));
            // One second after the stop the beetle's jetpack is gone.
            game.Run("stop_event WingedMonsters");
            game.Run("wait 1");
            Assert.Empty(Attached(beetle));
        }

        [Fact]
        public void ReducedGravityHalvesEveryonesGravityUntilItStops()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event ReducedGravity");
            CharacterBody late = game.Host.Spawn("LemurianBody").Single();
            // The lemurian spawned after the start is halved too, and the player gains no buff
            // from it.
            Assert.All(new[] { beetle, late, player }, body => Assert.Equal(0.5f, body.characterMotor.gravityScale));
            Assert.Equal(0, player.activeBuffsListCount);
            game.Run("stop_event ReducedGravity");
            // The stop restores a gravity scale of 1 on every body, the late one included.
            Assert.All(new[] { beetle, late, player }, body => Assert.Equal(1f, body.characterMotor.gravityScale));
        }

        [Fact]
        public void ReflectorBubblesComeAndGoAndSendPlayerProjectilesBack()
        {
            using Game game = Game.Started();
            CharacterBody beetle = game.Host.Spawn("BeetleBody").Single();
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event Reflector");
            game.Run("wait 1");
            // After 1 s the beetle has the bubble buff and 100 shield.
            Assert.True(beetle.HasBuff(RoR2Content.Buffs.EngiShield));
            Assert.Equal(100f, beetle.healthComponent.shield);
            // A projectile is built by hand 1 m above the beetle's core: owned by the player, on
            // the Player team, moving at 40 and dealing 100.
            var shot = new GameObject("Shot");
            shot.transform.position = beetle.corePosition + Vector3.up;
            shot.AddComponent<ProjectileController>().owner = player.gameObject;
            shot.AddComponent<TeamFilter>().teamIndex = TeamIndex.Player;
            shot.AddComponent<Rigidbody>().velocity = new Vector3(0f, 0f, 40f);
            shot.AddComponent<ProjectileDamage>().damage = 100f;
            // A hit with the shot as inflictor leaves the shield at 100.
            beetle.healthComponent.TakeDamage(new DamageInfo { attacker = player.gameObject, inflictor = shot, damage = 100f });
            Assert.Equal(100f, beetle.healthComponent.shield);
            game.Run("wait 0.1");
            // After 0.1 s the shot belongs to the beetle on the Monster team and deals 6. Its
            // speed stays 40, and a positive dot product means it now flies toward the player.
            Assert.Equal(beetle.gameObject, shot.GetComponent<ProjectileController>().owner);
            Assert.Equal(TeamIndex.Monster, shot.GetComponent<TeamFilter>().teamIndex);
            Assert.Equal(6f, shot.GetComponent<ProjectileDamage>().damage);
            Assert.Equal(40f, shot.GetComponent<Rigidbody>().velocity.magnitude, 3);
            Assert.True(Vector3.Dot(shot.GetComponent<Rigidbody>().velocity, player.corePosition - shot.transform.position) > 0f);
            // The bubble is down 5.5 s after the start and back up 5 s later, and the stop removes
            // it at once.
            game.Run("wait 4.5");
            Assert.False(beetle.HasBuff(RoR2Content.Buffs.EngiShield));
            game.Run("wait 5");
            Assert.True(beetle.HasBuff(RoR2Content.Buffs.EngiShield));
            game.Run("stop_event Reflector");
            Assert.False(beetle.HasBuff(RoR2Content.Buffs.EngiShield));
        }
    }
}
