/*
 * Replaces the disposable missile launcher with a volley of electric orbs that hunt nearby
 * enemies. Fire creates a standalone Launcher. On Start it queues up to ten living enemy bodies
 * within 200 units, nearest first, and pads the queue with nulls to at least four. On the server
 * it then releases one orb every 0.2 seconds until the queue empties or the owner dies. Each orb
 * is the loaded prefab with its own flight, collisions and damage switched off and a Spiral added.
 * Spiral corkscrews toward a target, chain-zaps every quarter second, and strikes on arrival or
 * blasts where it is when its lifetime ends.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents {
	public class ExperimentalDisposableMissileLauncher : ExperimentalEquipment
    {
        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.CommandMissile;
        /// <summary>
        /// A quarter of the normal cooldown, below the base default of half.
        /// </summary>
        public override float CooldownScale => 0.25f;
        public override string PopupDescription => "Zaps every monster nearby with chain lightning and a lightning strike.";
        /// <summary>
        /// Loaded in Preload and awaited with WaitForCompletion at each launch, so Preload must
        /// have started the load before the first Fire.
        /// </summary>
        static AsyncOperationHandle<GameObject> ElectricOrb;
        /// <summary>
        /// Up to MaxOrbs targets are queued; shortfalls below MinOrbs are filled with null entries,
        /// whose orbs pick or roam for targets later.
        /// </summary>
        const int MinOrbs = 4, MaxOrbs = 10;
        const float LaunchInterval = 0.2f, Range = 200f;
        public override void Preload()
        {
			ElectricOrb = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ElectricWorm/ElectricOrbProjectile.prefab");
        }
        /// <summary>
        /// Always reports success; the launcher is a separate object that destroys itself.
        /// </summary>
        public override bool Fire(EquipmentSlot slot)
        {
            var owner = slot.characterBody;
            new GameObject("RandomEventsElectricOrbLauncher").AddComponent<Launcher>().owner = owner;
            return true;
        }
        public class Launcher : MonoBehaviour
        {
            public CharacterBody owner;
            readonly Queue<CharacterBody> queue = new();
            int launched;
            float timer;
            void Start()
            {
                // With a null owner the queue stays empty and the first FixedUpdate destroys the
                // launcher.
                if (owner != null)
                {
                    // Example: with 2 enemies in range the queue holds them nearest first plus 2
                    // nulls, giving 4 orbs; with 15 in range only the nearest 10 are taken.
                    foreach (var body in Targets(owner, owner.corePosition).Take(MaxOrbs))
                        queue.Enqueue(body);
                    while (queue.Count < MinOrbs)
                        queue.Enqueue(null);
                }
            }
            void FixedUpdate()
            {
                // Clients destroy their launcher at once; on the server it ends when the owner
                // dies or every queued orb is out.
                if (!NetworkServer.active || owner == null || !owner.healthComponent.alive || queue.Count == 0)
                {
                    Destroy(gameObject);
                    return;
                }
                // The timer starts at 0, so the first orb launches on the first server step and
                // the rest follow 0.2 seconds apart.
                timer -= Time.fixedDeltaTime;
                if (timer > 0)
                    return;
                timer = LaunchInterval;
                Launch(queue.Dequeue(), launched++);
            }
            void Launch(CharacterBody target, int index)
            {
                // Orbs appear 0.75 units above the owner's core, facing up.
                var position = owner.corePosition + Vector3.up * 0.75f;
                var orb = Instantiate(ElectricOrb.WaitForCompletion(), position, Util.QuaternionSafeLookRotation(Vector3.up));
                // The prefab's own flight, impact explosion and colliders are turned off, so only
                // Spiral moves the orb and only its zaps and strikes do damage.
                foreach (var behaviour in new Behaviour[] { orb.GetComponent<ProjectileSimple>(), orb.GetComponent<ProjectileImpactExplosion>() })
                    if (behaviour != null)
                        behaviour.enabled = false;
                foreach (var collider in orb.GetComponents<Collider>())
                    collider.enabled = false;
                // Gravity is off so the velocity Spiral sets each step is not pulled downward.
                if (orb.TryGetComponent(out Rigidbody rigidbody))
                    rigidbody.useGravity = false;
                if (orb.TryGetComponent(out ProjectileController projectile))
                    projectile.owner = owner.gameObject;
                if (orb.TryGetComponent(out TeamFilter teamFilter))
                    teamFilter.teamIndex = owner.teamComponent.teamIndex;
                if (orb.TryGetComponent(out ProjectileDamage damage))
                    damage.damage = 0;
                var spiral = orb.AddComponent<Spiral>();
                spiral.owner = owner;
                spiral.target = target;
                // Example: orb 0 first zaps 0.25 s after launch and orb 3 after 0.325 s.
                spiral.zapTimer = 0.25f + index * 0.025f;
                // Spawned only after configuration; Spiral itself acts only on the server.
                NetworkServer.Spawn(orb);
            }
        }
        /// <summary>
        /// Valid enemies within Range (compared squared, 200² = 40000), sorted nearest first; the
        /// query is lazy, so it reads the current body list each time it is enumerated.
        /// </summary>
        static IEnumerable<CharacterBody> Targets(CharacterBody owner, Vector3 position) => CharacterBody.readOnlyInstancesList.Where(body => IsTarget(owner, body) && (body.corePosition - position).sqrMagnitude <= Range * Range).OrderBy(body => (body.corePosition - position).sqrMagnitude);
        static bool IsTarget(CharacterBody owner, CharacterBody body)
        {
            // Allies and Neutral-team bodies are both excluded, as are dead bodies or bodies
            // without a main hurt box.
            return body != null && body.mainHurtBox != null && body.healthComponent != null && body.healthComponent.alive && body.teamComponent.teamIndex != owner.teamComponent.teamIndex && body.teamComponent.teamIndex != TeamIndex.Neutral;
        }
        /// <summary>
        /// Drives one orb on the server: each step it ages, retargets, zaps on a timer, then
        /// strikes its target, roams, or blasts at end of life.
        /// </summary>
        public class Spiral : MonoBehaviour
        {
            public const float ZapInterval = 0.25f;
            public CharacterBody owner;
            public CharacterBody target;
            public float zapTimer;
            const float Speed = 8f;
            const float SpiralRadius = 3f;
            const float SpiralRate = 3f;
            const float ConvergeDistance = 10f;
            const float Lifetime = 30f;
            const float ReachDistance = 1.5f;
            const float RoamTurnRate = 90f;
            /// <summary>
            /// Strikes and end-of-life blasts deal 15× the owner's damage; each zap deals 0.8× and
            /// bounces twice.
            /// </summary>
            const float StrikeDamage = 15f;
            const float ZapDamage = 0.8f;
            const int ZapBounces = 2;
            /// <summary>
            /// The orb's Rigidbody; if absent, SetVelocity only turns the transform and the orb
            /// does not move.
            /// </summary>
            Rigidbody body;
            float age, lifetime;
            Vector3 roamDirection;
            float roamTurn;
            void Awake()
            {
                body = GetComponent<Rigidbody>();
                // Each orb lives 31 to 33 seconds, so stray orbs expire at slightly different
                // times.
                lifetime = Lifetime + UnityEngine.Random.Range(1f, 3f);
                roamDirection = UnityEngine.Random.onUnitSphere;
                roamDirection.y = 0;
                // A near-vertical random direction flattens to almost zero, so forward is used
                // instead.
                roamDirection = roamDirection.sqrMagnitude > 0.01f ? roamDirection.normalized : Vector3.forward;
                // The random sign makes a roaming orb circle either way at 90° per second, one
                // full turn every 4 seconds.
                roamTurn = UnityEngine.Random.value < 0.5f ? -RoamTurnRate : RoamTurnRate;
            }
            void FixedUpdate()
            {
                if (!NetworkServer.active)
                    return;
                age += Time.fixedDeltaTime;
                // With the owner gone the orb is removed without a final blast, since every damage
                // path reads the owner's stats.
                if (owner == null)
                {
                    Destroy(gameObject);
                    return;
                }
                if (age >= lifetime)
                {
                    StrikeHere();
                    Destroy(gameObject);
                    return;
                }
                // A lost or invalid target is replaced by the enemy nearest the orb itself, not
                // the owner.
                if (target == null || !IsTarget(owner, target))
                    target = Targets(owner, transform.position).FirstOrDefault();
                // Zapping continues whether or not a target exists, including while roaming.
                zapTimer -= Time.fixedDeltaTime;
                if (zapTimer <= 0)
                {
                    zapTimer = ZapInterval;
                    Zap();
                }
                if (target == null)
                {
                    roamDirection = Quaternion.Euler(0, roamTurn * Time.fixedDeltaTime, 0) * roamDirection;
                    Move(roamDirection, SpiralRadius);
                    return;
                }
                var offset = target.corePosition - transform.position;
                // The arrival distance grows with the target: a body of radius 2 is struck within
                // 3.5 units.
                if (offset.sqrMagnitude <= (ReachDistance + target.radius) * (ReachDistance + target.radius))
                {
                    Strike();
                    Destroy(gameObject);
                    return;
                }
                // The spiral tightens while closing in: radius 3 at 10 or more units, 1.5 at 5
                // units, near 0 at contact.
                var radius = SpiralRadius * Mathf.Clamp01(offset.magnitude / ConvergeDistance);
                Move(offset.normalized, radius);
            }
            void Move(Vector3 forward, float radius)
            {
                // Builds a frame around forward with a horizontal right; a vertical forward makes
                // the cross product degenerate, so world right is used.
                var right = Vector3.Cross(Vector3.up, forward);
                right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
                var up = Vector3.Cross(forward, right);
                var angle = SpiralRate * age;
                // Circling at radius r and SpiralRate radians per second needs sideways speed r ×
                // rate: radius 3 adds 9 units per second to the 8 forward.
                SetVelocity(forward * Speed + (up * Mathf.Cos(angle) - right * Mathf.Sin(angle)) * (radius * SpiralRate));
            }
            void SetVelocity(Vector3 velocity)
            {
                if (body != null)
                    body.velocity = velocity;
                // Rotation is kept at near-zero speed, where a look direction would be undefined.
                if (velocity.sqrMagnitude > 0.01f)
                    transform.rotation = Util.QuaternionSafeLookRotation(velocity);
            }
            void Zap()
            {
                var orb = new LightningOrb
                {
                    origin = transform.position,
                    damageValue = owner.damage * ZapDamage,
                    isCrit = owner.RollCrit(),
                    bouncesRemaining = ZapBounces,
                    teamIndex = owner.teamComponent.teamIndex,
                    attacker = owner.gameObject,
                    bouncedObjects = [],
                    procCoefficient = 0.2f,
                    lightningType = LightningOrb.LightningType.Ukulele,
                    damageColorIndex = DamageColorIndex.Bleed
                };
                // The same cast type and source values are used on the blast and strike below, so
                // all three damage paths carry them.
                orb.damageType.damageTypeExtended = (DamageTypeExtended)8192;
                orb.damageType.damageSource = (DamageSource)64;
                orb.procChainMask.AddProc((ProcType)3);
                // When no target is found near the orb no zap is sent, but that interval is still
                // used up.
                var next = orb.PickNextTarget(transform.position);
                if (next != null)
                {
                    orb.target = next;
                    OrbManager.instance.AddOrb(orb);
                }
            }
            void StrikeHere()
            {
                // End-of-life blast: a radius-3 area with no falloff and a strong downward push,
                // centred on the orb.
                EffectManager.SpawnEffect(LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/ImpactEffects/SimpleLightningStrikeImpact"), new EffectData { origin = transform.position }, true);
                var mask = new ProcChainMask();
                mask.AddProc((ProcType)18);
                var blast = new BlastAttack
                {
                    attacker = owner.gameObject,
                    baseDamage = owner.damage * StrikeDamage,
                    bonusForce = Vector3.down * 1500,
                    crit = owner.RollCrit(),
                    damageColorIndex = DamageColorIndex.Bleed,
                    falloffModel = BlastAttack.FalloffModel.None,
                    position = transform.position,
                    procChainMask = mask,
                    procCoefficient = 1f,
                    radius = SpiralRadius,
                    teamIndex = owner.teamComponent.teamIndex
                };
                blast.damageType.damageTypeExtended = (DamageTypeExtended)8192;
                blast.damageType.damageSource = (DamageSource)64;
                blast.Fire();
            }
            void Strike()
            {
                var hurtbox = target.mainHurtBox;
                // A random hurt box from the group is used when there is one, otherwise the main
                // hurt box, so strikes land on varied parts of large bodies.
                if (target.hurtBoxGroup != null && target.hurtBoxGroup.hurtBoxes.Length > 0)
                    hurtbox = target.hurtBoxGroup.hurtBoxes[UnityEngine.Random.Range(0, target.hurtBoxGroup.hurtBoxes.Length)];
                var mask = new ProcChainMask();
                mask.AddProc((ProcType)18);
                OrbManager.instance.AddOrb(new SimpleLightningStrikeOrb
                {
                    attacker = owner.gameObject,
                    damageColorIndex = DamageColorIndex.Bleed,
                    damageValue = owner.damage * StrikeDamage,
                    damageType = new DamageTypeCombo(DamageType.Generic, (DamageTypeExtended)8192, (DamageSource)64),
                    isCrit = owner.RollCrit(),
                    procChainMask = mask,
                    procCoefficient = 1f,
                    target = hurtbox
                });
                
            }
        }
    }
}
