/*
 * Turns the BFG's activation into a poison orb that spawns hunting void bombs, for owners that
 * pass IsExperimental. Preload starts the asset loads, and Hook attaches two handlers. The firing
 * handler swaps the BeamSphere projectile for the orb. The detonation handler replaces the orb's
 * own explosion with a still bomb at the burst point and a Burst object. Burst launches eight
 * bombs over time, each carrying a Hunter that steers toward a chosen target, and detonates the
 * still bomb once every launched bomb is gone.
 */
using BepInEx;

using RoR2;
using RoR2.Projectile;

using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RandomEvents
{
    /// <summary>
    /// Fires a poison orb that bursts into void bombs, each one hunting down an
    /// enemy, bosses first.
    /// </summary>
    public class ExperimentalPreonAccumulator : ExperimentalEquipment
    {
        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.BFG;

        public override string PopupDescription => "Fires a poison orb that bursts into void bombs, each hunting down a monster.";

        /// <summary>
        /// Keeps the stock activation; its sphere is swapped for the orb.
        /// </summary>
        public override bool ReplacesAction => false;

        /// <summary>
        /// BombDamage and ImplosionDamage multiply the owner's damage stat rather than being flat
        /// values; Range is compared as a squared distance in Targets.
        /// </summary>
        const float OrbSpeed = 40f;
        /// <summary>
        /// Bombs is both the number launched per burst and the cap on distinct targets picked; with
        /// fewer targets, they are reused in turn.
        /// </summary>
        const int Bombs = 8;
        const float BombDamage = 10f;
        const float BombSpeed = 30f;
        /// <summary>
        /// Bomb n leaves once the burst's age reaches FirstBombDelay + n * BombInterval, so bomb 0
        /// goes at 0.2 s and bomb 7 at 0.9 s.
        /// </summary>
        const float FirstBombDelay = 0.2f;
        const float BombInterval = 0.1f;
        const float ImplosionDamage = 5f;
        const float ImplosionRadius = 4f;
        const float Range = 100f;

        /// <summary>
        /// These handles are started in Preload and read with WaitForCompletion, which blocks until
        /// the asset is loaded, so Preload must run before either hook fires.
        /// </summary>
        static AsyncOperationHandle<GameObject> PoisonOrb;
        static AsyncOperationHandle<GameObject> Bomb;
        static AsyncOperationHandle<GameObject> OrbImpact;
        static AsyncOperationHandle<GameObject> StillBomb;
        static AsyncOperationHandle<GameObject> Implosion;

        public override void Preload()
        {
            PoisonOrb = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElitePoison/PoisonOrbProjectile.prefab");
            Bomb = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectile.prefab");
            OrbImpact = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElitePoison/OmniExplosionVFXUrchin.prefab");
            StillBomb = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidJailer/VoidJailerDeathBombProjectileStill.prefab");
            Implosion = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidJailer/VoidJailerDeathBombExplosion.prefab");
        }

        public override void Hook()
        {
            On.RoR2.Projectile.ProjectileManager.FireProjectileWithoutDamageType += ProjectileManager_FireProjectileWithoutDamageType;
            On.RoR2.Projectile.ProjectileExplosion.DetonateServer += ProjectileExplosion_DetonateServer;
        }

        void ProjectileManager_FireProjectileWithoutDamageType(On.RoR2.Projectile.ProjectileManager.orig_FireProjectileWithoutDamageType orig, ProjectileManager self, GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex, GameObject target, float speedOverride)
        {
            var owningBody = owner != null ? owner.GetComponent<CharacterBody>() : null;
            // Any other prefab or owner passes through unchanged; for a match, orig is never
            // called, so no sphere is created at all.
            if (prefab == null || !prefab.name.StartsWith("BeamSphere") || !IsExperimental(owningBody))
            {
                orig(self, prefab, position, rotation, owner, damage, force, crit, damageColorIndex, target, speedOverride);
                return;
            }

            // The poison orb is fired in place of the sphere.
            var orb = Object.Instantiate(PoisonOrb.WaitForCompletion(), position, rotation);

            // Gravity is turned off so the orb keeps a straight line at OrbSpeed.
            if (orb.TryGetComponent<Rigidbody>(out var rigidbody))
                rigidbody.useGravity = false;
            if (orb.TryGetComponent<ProjectileSimple>(out var simple))
                simple.desiredForwardSpeed = OrbSpeed;
            if (orb.TryGetComponent<ProjectileController>(out var controller))
                controller.owner = owner;
            if (orb.TryGetComponent<TeamFilter>(out var teamFilter))
                teamFilter.teamIndex = owningBody.teamComponent.teamIndex;
            if (orb.TryGetComponent<ProjectileDamage>(out var projectileDamage))
            {
                // Damage comes from the body's damage stat, not the damage argument passed to the
                // hook, while crit keeps the caller's roll.
                projectileDamage.damage = owningBody.damage;
                projectileDamage.crit = crit;
                projectileDamage.damageType.damageSource = DamageSource.Equipment;
            }

            // The orb is spawned on the network directly rather than through ProjectileManager, so
            // this hook does not see it again.
            NetworkServer.Spawn(orb);
        }

        /// <summary>
        /// The orb bursting releases the bombs, turned toward different things
        /// to chase.
        /// </summary>
        void ProjectileExplosion_DetonateServer(On.RoR2.Projectile.ProjectileExplosion.orig_DetonateServer orig, ProjectileExplosion self)
        {
            var owner = self.projectileController != null && self.projectileController.owner != null ? self.projectileController.owner.GetComponent<CharacterBody>() : null;
            // Unity names instances after their prefab plus "(Clone)", hence the prefix check;
            // matched orbs skip orig, so their normal explosion never happens.
            if (!self.name.StartsWith("PoisonOrbProjectile") || !IsExperimental(owner))
            {
                orig(self);
                return;
            }

            // Everything from the burst is placed 1.5 units above the orb's final position.
            var position = self.transform.position + Vector3.up * 1.5f;
            EffectManager.SpawnEffect(OrbImpact.WaitForCompletion(), new EffectData
            {
                origin = position,
                scale = 7f
            }, true);

            var burst = new GameObject("RandomEventsVoidBombBurst").AddComponent<Burst>();
            // The still bomb is created first and handed to Burst, which sets it off later;
            // targets are picked only once, at burst time.
            burst.center = Implode(owner, position);
            burst.owner = owner;
            burst.position = position;
            burst.targets = Targets(owner, position);
        }

        /// <summary>
        /// Leaves a still void bomb where the orb burst, set off once the burst
        /// is over.
        /// </summary>
        static GameObject Implode(CharacterBody owner, Vector3 position)
        {
            EffectManager.SpawnEffect(Implosion.WaitForCompletion(), new EffectData
            {
                origin = position,
                scale = ImplosionRadius
            }, true);

            var bomb = Object.Instantiate(StillBomb.WaitForCompletion(), position, Quaternion.identity);
            if (bomb.TryGetComponent<ProjectileImpactExplosion>(out var explosion))
            {
                // Burst normally sets this bomb off through Detonate once the hunting bombs are
                // gone; the lifetime bounds how long it otherwise waits.
                explosion.lifetime = 6.833333f;
                explosion.blastRadius = ImplosionRadius;
                // NeverHitSelf keeps the blast from hurting the owner.
                explosion.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
            }
            if (bomb.TryGetComponent<ProjectileController>(out var controller))
                controller.owner = owner.gameObject;
            if (bomb.TryGetComponent<TeamFilter>(out var teamFilter))
                teamFilter.teamIndex = owner.teamComponent.teamIndex;
            if (bomb.TryGetComponent<ProjectileDamage>(out var damage))
            {
                damage.damage = owner.damage * ImplosionDamage;
                damage.damageType.damageSource = DamageSource.Equipment;
                damage.crit = owner.RollCrit();
                damage.damageColorIndex = DamageColorIndex.Item;
            }

            NetworkServer.Spawn(bomb);
            return bomb;
        }

        /// <summary>
        /// Live enemies in range, bosses first, then champions, then the
        /// healthiest, at most 8.
        /// </summary>
        static List<CharacterBody> Targets(CharacterBody owner, Vector3 position)
        {
            // Squared distances avoid a square root: 100 becomes 10000. Booleans sort true first,
            // so a boss with 500 health outranks a non-boss champion with 5000.
            return CharacterBody.readOnlyInstancesList
                .Where(body => IsTarget(owner, body) && (body.corePosition - position).sqrMagnitude <= Range * Range)
                .OrderByDescending(body => body.isBoss)
                .ThenByDescending(body => body.isChampion)
                .ThenByDescending(body => body.healthComponent.fullCombinedHealth)
                .Take(Bombs)
                .ToList();
        }

        static bool IsTarget(CharacterBody owner, CharacterBody body)
        {
            // Excludes the owner's team and Neutral; Hunter also uses this to decide whether its
            // current target is still worth chasing.
            return body != null
                && body.mainHurtBox != null
                && body.healthComponent != null
                && body.healthComponent.alive
                && body.teamComponent.teamIndex != owner.teamComponent.teamIndex
                && body.teamComponent.teamIndex != TeamIndex.Neutral;
        }

        /// <summary>
        /// One bomb, launched in the given direction and made to chase the
        /// target it was given.
        /// </summary>
        static GameObject LaunchBomb(CharacterBody owner, Vector3 position, Vector3 direction, CharacterBody target)
        {
            var bomb = Object.Instantiate(Bomb.WaitForCompletion(), position, Util.QuaternionSafeLookRotation(direction));
            // The prefab's own sphere search is disabled so only Hunter chooses what the bomb
            // follows.
            if (bomb.TryGetComponent<ProjectileSphereTargetFinder>(out var targetFinder))
                targetFinder.enabled = false;
            if (bomb.TryGetComponent<ProjectileSimple>(out var simple))
                simple.desiredForwardSpeed = BombSpeed;
            if (bomb.TryGetComponent<ProjectileImpactExplosion>(out var explosion))
            {
                explosion.lifetime = 5.333333f;
                explosion.blastAttackerFiltering = AttackerFiltering.NeverHitSelf;
            }
            if (bomb.TryGetComponent<ProjectileController>(out var controller))
                controller.owner = owner.gameObject;
            if (bomb.TryGetComponent<TeamFilter>(out var teamFilter))
                teamFilter.teamIndex = owner.teamComponent.teamIndex;
            if (bomb.TryGetComponent<ProjectileDamage>(out var damage))
            {
                // Each bomb deals ten times the owner's damage stat and rolls crit independently.
                damage.damage = owner.damage * BombDamage;
                damage.damageType.damageSource = DamageSource.Equipment;
                damage.crit = owner.RollCrit();
                damage.damageColorIndex = DamageColorIndex.Item;
            }

            // Hunter is attached and given its target before the spawn, so it is in place from the
            // bomb's first physics step.
            var hunter = bomb.AddComponent<Hunter>();
            hunter.owner = owner;
            hunter.SetTarget(target);

            NetworkServer.Spawn(bomb);
            return bomb;
        }

        /// <summary>
        /// Releases the bombs one at a time after the orb bursts, and sets off
        /// the still bomb once they are all spent or the owner is gone.
        /// </summary>
        public class Burst : MonoBehaviour
        {
            /// <summary>
            /// Destroyed bombs compare equal to null under Unity's overloaded equality, which is
            /// what the TrueForAll check relies on.
            /// </summary>
            readonly List<GameObject> bombs = [];

            public CharacterBody owner;
            public Vector3 position;
            public List<CharacterBody> targets;
            public GameObject center;
            int launched;
            float age;

            void FixedUpdate()
            {
                if (!NetworkServer.active)
                {
                    Destroy(gameObject);
                    return;
                }

                age += Time.fixedDeltaTime;

                // A while loop rather than an if lets several bombs leave in one step when a long
                // physics step crosses more than one launch time.
                while (owner != null && launched < Bombs && age >= FirstBombDelay + launched * BombInterval)
                {
                    // Yaw steps by 360 / 8 = 45 degrees per bomb, so bomb 2 heads 90 degrees
                    // round; the -30 pitch tilts each one upward.
                    var direction = Quaternion.Euler(-30f, 360f * launched / Bombs, 0f) * Vector3.forward;
                    // Targets are reused round-robin: with 3 targets, bomb 4 chases targets[1].
                    // With none, the bomb starts with a null target and Hunter looks for one
                    // itself.
                    bombs.Add(LaunchBomb(owner, position, direction, targets.Count > 0 ? targets[launched % targets.Count] : null));
                    launched++;
                }

                // If the owner is gone before any launch, the list is empty, TrueForAll returns
                // true, and the still bomb goes off immediately.
                if ((owner == null || launched >= Bombs) && bombs.TrueForAll(bomb => bomb == null))
                {
                    if (center != null && center.TryGetComponent<ProjectileImpactExplosion>(out var explosion))
                        explosion.Detonate();
                    Destroy(gameObject);
                }
            }

        }

        /// <summary>
        /// A bomb trying to reach the target it was given.
        /// </summary>
        public class Hunter : MonoBehaviour
        {
            /// <summary>
            /// The reach test adds the target's radius, so a body of radius 1 triggers the bomb
            /// within 3 units.
            /// </summary>
            const float ReachDistance = 2f;

            /// <summary>
            /// Flies straight for a moment before homing in.
            /// </summary>
            const float StraightTime = 0.3f;

            /// <summary>
            /// Read from the prefab in Awake; without a ProjectileTargetComponent this Hunter does
            /// nothing at all.
            /// </summary>
            ProjectileTargetComponent targetComponent;
            ProjectileImpactExplosion explosion;
            CharacterBody target;
            float age;

            public CharacterBody owner;

            void Awake()
            {
                targetComponent = GetComponent<ProjectileTargetComponent>();
                explosion = GetComponent<ProjectileImpactExplosion>();
            }

            public void SetTarget(CharacterBody body)
            {
                target = body;
            }

            /// <summary>
            /// Steers toward the target and goes off once close enough.
            /// </summary>
            void FixedUpdate()
            {
                if (!NetworkServer.active || targetComponent == null)
                    return;
                age += Time.fixedDeltaTime;

                // Picks the best remaining target when the one it had is gone.
                if (owner != null && (target == null || !IsTarget(owner, target)))
                    target = Targets(owner, transform.position).FirstOrDefault();

                // Until StraightTime has passed the target is left null, so the bomb keeps its
                // launch direction before homing.
                targetComponent.target = age >= StraightTime && target != null ? target.mainHurtBox.transform : null;

                // Within reach of the target, it goes off on its own.
                if (target != null && explosion != null && (target.corePosition - transform.position).sqrMagnitude <= (ReachDistance + target.radius) * (ReachDistance + target.radius))
                    explosion.Detonate();
            }
        }
    }
}
