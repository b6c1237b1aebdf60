/*
 * Fires a saw from the holder's aim that hunts enemies instead of flying out and returning. Fire
 * instantiates the preloaded prefab and switches off its boomerang motion and rigidbody physics.
 * It copies owner, team and damage from the firing body, attaches HuntingSaw and spawns the saw on
 * the server. On the server each physics tick, HuntingSaw picks the nearest enemy in range and
 * turns toward it at a capped rate. It flies briefly past each target before turning again, and
 * drifts back above the owner when nothing is in range. Preload must run before Fire, which blocks
 * on the load handle.
 */
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using static UnityEngine.AddressableAssets.Addressables;

namespace RandomEvents {
    public class ExperimentalSawmerang : ExperimentalEquipment {
        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.Saw;
        public override string PopupDescription => "The blades hunt monsters.";

        /// <summary>
        /// Multiplies the owner's damage stat; a body with 12 damage gives a saw dealing 15 per
        /// hit.
        /// </summary>
        const float DamageCoefficient = 1.25f;
        static AsyncOperationHandle<GameObject> Sawmerang;

        /// <summary>
        /// Only starts the async load; the first Fire blocks in WaitForCompletion if the prefab has
        /// not finished loading.
        /// </summary>
        public override void Preload() {
            Sawmerang = LoadAssetAsync<GameObject>("RoR2/Base/Saw/Sawmerang.prefab");
        }

        public override bool Fire(EquipmentSlot slot) {
            CharacterBody owner = slot.characterBody;
            Ray aim = slot.GetAimRay();
            Quaternion rotation = Quaternion.LookRotation(aim.direction);
            GameObject saw = Object.Instantiate(Sawmerang.WaitForCompletion(), aim.origin, rotation);

            // With the stock return behaviour disabled, HuntingSaw is the only thing moving the
            // saw.
            if (saw.TryGetComponent<BoomerangProjectile>(out var returning)) {
                returning.enabled = false;
            }
            // Kinematic, so physics does not push the body while HuntingSaw sets its position
            // directly.
            if (saw.TryGetComponent<Rigidbody>(out var rb)) {
                rb.isKinematic = true;
            }
            if (saw.TryGetComponent<ProjectileController>(out var controller)) {
                controller.owner = owner.gameObject;
            }
            if (saw.TryGetComponent<TeamFilter>(out var team)) {
                team.teamIndex = owner.teamComponent.teamIndex;
            }
            // The crit is rolled once here, so every hit of this saw is either all crits or all
            // normal hits.
            if (saw.TryGetComponent<ProjectileDamage>(out var damage)) {
                damage.damage = owner.damage * DamageCoefficient;
                damage.damageType.damageSource = DamageSource.Equipment;
                damage.crit = owner.RollCrit();
                damage.damageColorIndex = DamageColorIndex.Bleed;
            }

            // The saw's flight starts along the aim ray, because the rotation looks down
            // aim.direction.
            var hunter = saw.AddComponent<HuntingSaw>();
            hunter.owner = owner;
            hunter.direction = rotation * Vector3.forward;
            // Spawned only after every component is configured.
            NetworkServer.Spawn(saw);
            return true;
        }

        public class HuntingSaw : MonoBehaviour {
            public CharacterBody owner;
            public Vector3 direction;
            /// <summary>
            /// Seconds; at Speed 40 the saw covers about 800 units before it is destroyed.
            /// </summary>
            const float Lifetime = 20f;
            const float Speed = 40f;
            /// <summary>
            /// Degrees per second; at a 0.02 s fixed step the saw can turn at most 14.4 degrees per
            /// tick.
            /// </summary>
            const float TurnRate = 720f;
            /// <summary>
            /// Seconds of straight flight past a target; at Speed 40 this is about 10 units.
            /// </summary>
            const float Overshoot = 0.25f;
            const float SearchRadius = 120f;
            CharacterBody target;
            ProjectileOverlapAttack overlapAttack;
            float age;
            float passTimer;

            void Start() {
                overlapAttack = GetComponent<ProjectileOverlapAttack>();
            }

            void FixedUpdate() {
                // Movement, targeting and expiry run only on the server.
                if (!NetworkServer.active) return;
                age += Time.fixedDeltaTime;
                if (age >= Lifetime) {
                    Destroy(gameObject);
                    return;
                }
                // Retargets when the target is gone or dead, and cancels any pass in progress.
                if (target == null || target.healthComponent == null || !target.healthComponent.alive) {
                    target = FindTarget();
                    passTimer = 0f;
                }

                Vector3 position = transform.position;
                if (target != null) {
                    Vector3 toTarget = target.corePosition - position;
                    // While a pass is running the direction is left unchanged, so the saw
                    // overshoots in a straight line.
                    if (passTimer > 0f) {
                        passTimer -= Time.fixedDeltaTime;
                        if (passTimer <= 0f && overlapAttack != null) {
                            overlapAttack.ResetOverlapAttack();
                        }
                    } else if (toTarget.sqrMagnitude <= target.radius * target.radius + 1f
                               || (Vector3.Dot(toTarget, direction) < 0f && toTarget.sqrMagnitude < 5f * 5f)) {
                        // A pass starts when the saw is within the target's radius squared plus 1
                        // (radius 2 gives sqrMagnitude 5, about 2.24 units), or when the target is
                        // behind it and closer than 5 units.
                        passTimer = Overshoot;
                    } else {
                        // A maxMagnitudeDelta of 0 keeps direction's length, so the speed stays
                        // constant while only the heading changes.
                        direction = Vector3.RotateTowards(direction, toTarget.normalized,
                            TurnRate * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
                    }
                } else if (owner != null) {
                    // Aims at a point 3 units above the owner's core and stops turning once within
                    // 3 units of it (sqrMagnitude 9).
                    Vector3 toOwner = owner.corePosition + Vector3.up * 3f - position;
                    if (toOwner.sqrMagnitude > 9f) {
                        direction = Vector3.RotateTowards(direction, toOwner.normalized,
                            360f * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
                    }
                }

                // The saw always advances by Speed times the step, so it keeps flying straight
                // when it has neither a target nor an owner.
                transform.SetPositionAndRotation(
                    position + direction * Speed * Time.fixedDeltaTime,
                    Util.QuaternionSafeLookRotation(direction));
            }

            /// <summary>
            /// Returns null without an owner team. Otherwise returns the nearest living body within
            /// 120 units that is neither on the owner's team nor neutral, or null if there is none.
            /// </summary>
            CharacterBody FindTarget() {
                if (owner == null || owner.teamComponent == null) return null;
                Vector3 position = transform.position;
                return CharacterBody.readOnlyInstancesList
                    .Where(body => body != null
                        && body.healthComponent != null
                        && body.healthComponent.alive
                        && body.teamComponent.teamIndex != owner.teamComponent.teamIndex
                        && body.teamComponent.teamIndex != TeamIndex.Neutral
                        && (body.corePosition - position).sqrMagnitude <= SearchRadius * SearchRadius)
                    .OrderBy(body => (body.corePosition - position).sqrMagnitude)
                    .FirstOrDefault();
            }
        }
    }
}
