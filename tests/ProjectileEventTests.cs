/*
 * Tests the projectile events and the helpers they use. BorrowedArsenal and RandomProjectiles are
 * started from the console, and monsters are made to shoot with "fire <body> <count>". The
 * projectiles that appear are then compared by prefab name, owner, damage and speed. Other tests
 * call the helpers directly: ProjectileRateLimit, which caps spawns per prefab in a sliding
 * second, MonsterProjectiles.GetMotion, which sorts a prefab by its components, and
 * MonsterProjectiles.Swap, which rewrites a FireProjectileInfo for a new prefab.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace RandomEvents.Tests
{
    public class ProjectileEventTests
    {
        // The projectiles that an example line spawned.
        private static List<ProjectileController> Spawned(Game game, string line)
        {
            // Projectiles that were already live are set aside first, so only the ones spawned by
            // the line are returned.
            var before = new HashSet<ProjectileController>(Object.FindObjectsOfType<ProjectileController>());
            game.Run(line);
            return Object.FindObjectsOfType<ProjectileController>().Where(projectile => !before.Contains(projectile)).ToList();
        }

        /// <summary>
        /// Unity names an instance after its prefab with "(Clone)" added, so removing that suffix
        /// gives the prefab name.
        /// </summary>
        private static string Kind(ProjectileController projectile) => projectile.name.Replace("(Clone)", "");

        [Fact]
        public void BorrowedArsenalFiresAnotherMonstersProjectilesTwiceASecondUntilItStops()
        {
            using Game game = Game.Started();
            CharacterBody lemurian = game.Host.Spawn("LemurianBody").Single();
            game.Run("start_event BorrowedArsenal");
            // Four shots at the same moment give only two projectiles, matching the two per second
            // cap that the test name states.
            List<ProjectileController> borrowed = Spawned(game, "fire LemurianBody 4");
            Assert.Equal(2, borrowed.Count);
            // All borrowed shots are one kind, never the lemurian's own bolt, and each keeps the
            // shooter as owner along with its damage.
            Assert.Single(borrowed.Select(Kind).Distinct());
            Assert.DoesNotContain("LemurianBolt", borrowed.Select(Kind));
            Assert.All(borrowed, projectile => Assert.Same(lemurian.gameObject, projectile.owner));
            Assert.All(borrowed, projectile => Assert.Equal(lemurian.damage, projectile.GetComponent<ProjectileDamage>().damage));
            game.Run("stop_event BorrowedArsenal");
            // Once stopped, there is no cap and no swap: three shots give three of the lemurian's
            // own bolts.
            Assert.Equal(new[] { "LemurianBolt", "LemurianBolt", "LemurianBolt" }, Spawned(game, "fire LemurianBody 3").Select(Kind));
        }

        [Fact]
        public void RandomProjectilesSwapsEachKindForAnotherOfItsMotionAtItsOwnSpeedUntilItStops()
        {
            using Game game = Game.Started();
            game.Host.Spawn("LemurianBody");
            game.Host.Spawn("NullifierBody");
            game.Run("start_event RandomProjectiles");
            List<ProjectileController> swapped = Spawned(game, "fire LemurianBody 3");
            // All three bolts become the same kind, so each kind maps to a single replacement, and
            // the cap again allows only two of them.
            Assert.Equal(new[] { "WispSpark", "WispSpark" }, swapped.Select(Kind));
            // The replacement moves at 30, the speed the test name calls its own, not the bolt's
            // speed.
            Assert.All(swapped, projectile => Assert.Equal(30f, projectile.GetComponent<ProjectileSimple>().desiredForwardSpeed));
            // A projectile no other may stand in for fires unchanged.
            Assert.Equal("NullifierVoidBomb", Kind(Spawned(game, "fire NullifierBody").Single()));
            game.Run("stop_event RandomProjectiles");
            Assert.Equal("LemurianBolt", Kind(Spawned(game, "fire LemurianBody").Single()));
        }

        [Fact]
        public void RandomProjectilesTurnsAVolleyOfBulletsIntoOneStraightProjectileWithTheirDamage()
        {
            using Game game = Game.Started();
            CharacterBody bruiser = game.Host.Spawn("ClayBruiserBody").Single();
            CharacterBody player = game.Host.Bodies[0];
            game.Run("start_event RandomProjectiles");
            // The bruiser's volley normally fires bullets, not projectiles, as the check after the
            // stop shows. While the event runs it becomes one projectile instead.
            ProjectileController projectile = Spawned(game, "fire ClayBruiserBody").Single();
            Assert.Equal(ProjectileMotion.Straight, MonsterProjectiles.GetMotion(GameContent.Projectile(Kind(projectile))));
            // The projectile carries the damage of the whole volley: three bullets times the
            // bruiser's damage.
            Assert.Equal(3 * bruiser.damage, projectile.GetComponent<ProjectileDamage>().damage);
            // No bullet was fired, so the player is still at the full 100 health.
            Assert.Equal(100f, player.healthComponent.health);
            game.Run("stop_event RandomProjectiles");
            Assert.Empty(Spawned(game, "fire ClayBruiserBody"));
            // Without the event the three bullets hit, so health falls by 3 times the bruiser's
            // damage.
            Assert.Equal(100f - 3 * bruiser.damage, player.healthComponent.health);
        }

        [Fact]
        public void TheRateLimitCountsSpawnsOfEachPrefabInASlidingSecond()
        {
            using Game game = Game.Started();
            // Traced with a limit of 2: a bolt at 0 and a bolt at 0.5 are let through, and a third
            // bolt at 0.5 is refused.
            var limit = new ProjectileRateLimit();
            GameObject bolt = GameContent.Projectile("LemurianBolt");
            GameObject mine = GameContent.Projectile("ImpBossMine");
            Assert.True(limit.CanSpawn(bolt, 2f));
            Engine.Run(0.5f);
            Assert.True(limit.CanSpawn(bolt, 2f));
            Assert.False(limit.CanSpawn(bolt, 2f));
            // The mine has its own count, so the two bolts already spawned do not block it.
            Assert.True(limit.CanSpawn(mine, 2f));
            Engine.Run(0.6f);
            // At 1.1 the bolt from 0 has left the one second window, which frees one slot, and
            // only one.
            Assert.True(limit.CanSpawn(bolt, 2f));
            Assert.False(limit.CanSpawn(bolt, 2f));
            // A fractional limit rounds up, and none at all blocks every spawn.
            var fractional = new ProjectileRateLimit();
            // A limit of 2.5 rounds up to 3, so 3 of the 5 attempts pass.
            Assert.Equal(3, Enumerable.Range(0, 5).Count(_ => fractional.CanSpawn(mine, 2.5f)));
            Assert.False(new ProjectileRateLimit().CanSpawn(bolt, 0f));
            // Clear forgets all counts, so the bolt that was refused just before can spawn again.
            limit.Clear();
            Assert.True(limit.CanSpawn(bolt, 2f));
        }

        [Fact]
        public void AProjectilesMotionComesFromItsParts()
        {
            using Game game = Game.Started();
            // These real prefabs cover each motion: a straight bolt, a homing seeker, a lobbed
            // mortar, a stationary bomb, and a void bomb that fits no motion.
            Assert.Equal(ProjectileMotion.Straight, MonsterProjectiles.GetMotion(GameContent.Projectile("LemurianBolt")));
            Assert.Equal(ProjectileMotion.Homing, MonsterProjectiles.GetMotion(GameContent.Projectile("VagrantSeeker")));
            Assert.Equal(ProjectileMotion.Lobbed, MonsterProjectiles.GetMotion(GameContent.Projectile("HermitCrabMortar")));
            Assert.Equal(ProjectileMotion.Stationary, MonsterProjectiles.GetMotion(GameContent.Projectile("TitanBomb")));
            Assert.Equal(ProjectileMotion.Unsuitable, MonsterProjectiles.GetMotion(GameContent.Projectile("NullifierVoidBomb")));
            // Steering wins over gravity, and a falling body is lobbed even with no speed.
            GameObject steered = Made(20f, typeof(ProjectileSteerTowardTarget), typeof(Rigidbody));
            // A body with both steering and a Rigidbody counts as homing.
            Assert.Equal(ProjectileMotion.Homing, MonsterProjectiles.GetMotion(steered));
            // A Rigidbody alone, with no forward speed, counts as lobbed.
            Assert.Equal(ProjectileMotion.Lobbed, MonsterProjectiles.GetMotion(Made(0f, typeof(Rigidbody))));
            // A push from ApplyForceOnStart counts as straight, even when ProjectileSimple is
            // missing.
            Assert.Equal(ProjectileMotion.Straight, MonsterProjectiles.GetMotion(Made(0f, typeof(ApplyForceOnStart))));
            // With no damage, or with a part that no swap may copy, even on a child, it is unsuitable.
            var harmless = new GameObject("Harmless");
            harmless.AddComponent<ProjectileSimple>().desiredForwardSpeed = 10f;
            // Harmless has speed but no ProjectileDamage, and that alone makes it unsuitable.
            Assert.Equal(ProjectileMotion.Unsuitable, MonsterProjectiles.GetMotion(harmless));
            GameObject driven = Made(10f);
            var child = new GameObject("Child");
            child.transform.parent = driven.transform;
            // An EntityStateMachine is a part no swap may copy, and finding it on a child is
            // enough.
            child.AddComponent<EntityStateMachine>();
            Assert.Equal(ProjectileMotion.Unsuitable, MonsterProjectiles.GetMotion(driven));
        }

        // A projectile with damage, the given speed and the given parts.
        private static GameObject Made(float speed, params System.Type[] parts)
        {
            // ProjectileDamage is always added, so only the speed and the parts passed in change
            // the result.
            var projectile = new GameObject("Made");
            projectile.AddComponent<ProjectileDamage>();
            // A speed of 0 adds no ProjectileSimple at all, which leaves the body with no forward
            // drive.
            if (speed > 0f)
            {
                projectile.AddComponent<ProjectileSimple>().desiredForwardSpeed = speed;
            }
            foreach (System.Type part in parts)
            {
                projectile.AddComponent(part);
            }
            return projectile;
        }

        [Fact]
        public void ASwapPassesTheFuseOnlyBetweenStationaryProjectilesAndKeepsTheSpeedOnlyWhenAsked()
        {
            using Game game = Game.Started();
            var info = new FireProjectileInfo { projectilePrefab = GameContent.Projectile("ImpBossMine") };
            // Mine to bomb is stationary to stationary, so the swap sets a fuse override of 3
            // seconds.
            MonsterProjectiles.Swap(ref info, GameContent.Projectile("TitanBomb"));
            Assert.True(info.useFuseOverride);
            Assert.Equal(3f, info.fuseOverride);
            // A zone has no fuse to take the time.
            info = new FireProjectileInfo { projectilePrefab = GameContent.Projectile("TitanBomb") };
            // ClayBossTar is a zone, so no fuse override is set.
            MonsterProjectiles.Swap(ref info, GameContent.Projectile("ClayBossTar"));
            Assert.False(info.useFuseOverride);
            // A fuse the caller set stays.
            info = new FireProjectileInfo { projectilePrefab = GameContent.Projectile("TitanBomb"), fuseOverride = 1f };
            MonsterProjectiles.Swap(ref info, GameContent.Projectile("ImpBossMine"));
            Assert.Equal(1f, info.fuseOverride);
            info = new FireProjectileInfo { projectilePrefab = GameContent.Projectile("LemurianBolt") };
            // A straight bolt swapped for a stationary mine gets neither a fuse override nor a
            // speed override.
            MonsterProjectiles.Swap(ref info, GameContent.Projectile("ImpBossMine"));
            Assert.False(info.useFuseOverride);
            Assert.False(info.useSpeedOverride);
            info = new FireProjectileInfo { projectilePrefab = GameContent.Projectile("LemurianBolt") };
            // By default the swap turns on a speed override, here 60, for the homing seeker.
            MonsterProjectiles.Swap(ref info, GameContent.Projectile("VagrantSeeker"));
            Assert.True(info.useSpeedOverride);
            Assert.Equal(60f, info.speedOverride);
            info = new FireProjectileInfo { projectilePrefab = GameContent.Projectile("LemurianBolt"), speedOverride = 5f };
            // With keepSpeed false there is no speed override, even though the caller set a
            // speedOverride of 5.
            MonsterProjectiles.Swap(ref info, GameContent.Projectile("VagrantSeeker"), keepSpeed: false);
            Assert.False(info.useSpeedOverride);
        }
    }
}
