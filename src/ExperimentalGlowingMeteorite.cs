/*
 * Replaces the meteor equipment with a bowled Solus Mine. Fire spawns the mine without AI in front
 * of the aim ray, gives it items, and attaches BowlingBall. On each server tick, BowlingBall moves
 * the ball itself as a sphere with gravity, bounces and friction, and damages each enemy within
 * reach once. Two hooks connect the ball to the health system. TakeDamage drops every hit on a
 * ball except the ball's own hit cost, and the server runs Explode in place of the ball's normal
 * death. Each enemy hit costs just over an eighth of full health, and a ball that stays slow for
 * half a second kills itself.
 */
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using static RoR2.GlobalEventManager;

namespace RandomEvents
{
    public class ExperimentalGlowingMeteorite : ExperimentalEquipment
    {
        /// <summary>
        /// This is the cooldown in seconds. CooldownScale divides it by the base cooldown, so a
        /// base of 60 gives .05. A missing def or a zero cooldown also gives .05.
        /// </summary>
        private const float Cooldown = 3;

        private const float Speed = 60;
        private const float HitDamageCoefficient = 10;
        private const float HitForce = 6000;
        /// <summary>
        /// The number of enemy hits that use up a full health bar; see TakeHitCost.
        /// </summary>
        private const int HitsPerMine = 8;
        private const int Lifetime = 10;
        private const float BlastDamageCoefficient = 10;
        private const float BlastRadius = 12;
        /// <summary>
        /// This multiplies the prefab's collider radius, and MeasureShape also compares the body's
        /// current scale against it.
        /// </summary>
        private const float Scale = 10;
        private static AsyncOperationHandle<GameObject> SolusMineMaster;
        private static AsyncOperationHandle<GameObject> SolusMineBody;
        private static GameObject blastEffect;
        private static AsyncOperationHandle<GameObject> FireEffect;

        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.Meteor;
        public override float CooldownScale => EquipmentDef != null && EquipmentDef.cooldown > 0 ? Cooldown / EquipmentDef.cooldown : .05f;
        public override string PopupDescription => "Bowl a giant black Solus Mine that rolls through the monsters and explodes.";
        /// <summary>
        /// The equipment is offered only when both expansions exist and are enabled in the current
        /// run.
        /// </summary>
        public override bool IsAvailable => DLC3Content.DLC3 != null && DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC3Content.DLC3) && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);

        public override void Preload()
        {
            SolusMineMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/SolusMine/SolusMineMaster.prefab");
            SolusMineBody = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/SolusMine/SolusMineBody.prefab");
            FireEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Scav/OmniExplosionVFXScavCannonImpactExplosion.prefab");
        }

        public override void Hook()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            On.RoR2.CharacterDeathBehavior.OnDeath += CharacterDeathBehavior_OnDeath;
        }

        private void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // TakeHitCost raises takingHitCost around its own damage. Every other damage aimed at
            // a ball is dropped before the original runs.
            if (self.TryGetComponent<BowlingBall>(out var ball) && !ball.takingHitCost) return;
            orig(self, damageInfo);
        }

        private void CharacterDeathBehavior_OnDeath(On.RoR2.CharacterDeathBehavior.orig_OnDeath orig, CharacterDeathBehavior self)
        {
            // On the server, a dying ball explodes in place of the original death behaviour.
            // Clients and other bodies run the original.
            if (NetworkServer.active && self.TryGetComponent<BowlingBall>(out var ball)) ball.Explode();
            else orig(self);
        }

        public override bool Fire(EquipmentSlot slot)
        {
            CharacterBody owner = slot.characterBody;
            GameObject master = SolusMineMaster.WaitForCompletion(), body = SolusMineBody.WaitForCompletion();
            // Returns false without spawning when there is no owner, either prefab failed to load,
            // or Helper refuses either prefab.
            if (owner == null || master == null || body == null || !Helper.CanSpawnOnClients(master) || !Helper.CanSpawnOnClients(body)) return false;
            // Cached once on the first fire.
            if (blastEffect == null) blastEffect = (GameObject)EntityStates.SolusMine.Detonate.blastEffectPrefabPlayer;
            Ray aim = slot.GetAimRay();
            Vector3 direction = aim.direction.normalized;
            // A collider radius of .5, the same as the fallback, becomes 5 after scaling.
            float radius = (body.TryGetComponent<CapsuleCollider>(out var collider) ? collider.radius : .5f) * Scale;
            // The centre starts 2 + radius ahead of the aim origin, so the ball's surface begins
            // about 2 units from it.
            Vector3 boardPosition = aim.origin + (direction * (2 + radius));
            CharacterMaster ball = Helper.SpawnWithoutAI(master, body, boardPosition, Util.QuaternionSafeLookRotation(direction), TeamIndex.Player, summoned =>
            {
                summoned.inventory.GiveItemPermanent(DLC4Content.Items.Doppelganger, 1);
                summoned.inventory.GiveItemPermanent(RoR2Content.Items.HealthDecay, Lifetime);
                // The summoned master gets one Doppelganger, Lifetime stacks of HealthDecay and
                // 900 BoostCharacterScale.
                summoned.inventory.GiveItemPermanent(DLC4Content.Items.BoostCharacterScale, 900);
            }, true);
            CharacterBody ballBody = ball != null ? ball.GetBody() : null;
            if (ballBody == null) return false;
            // The ball is launched along the full aim direction at 60 units per second.
            ballBody.gameObject.AddComponent<BowlingBall>().Setup(owner, direction * Speed, radius, boardPosition);
            var impact = FireEffect.WaitForCompletion();
            if (impact != null) EffectManager.SpawnEffect(impact, new EffectData { origin = aim.origin + (direction * 2), scale = 2 }, true);
            return true;
        }

        public class BowlingBall : MonoBehaviour
        {
            private const float Gravity = 30;
            private const float Restitution = .6f;
            private const float BounceSpeed = 8;
            private const float Friction = 6;
            private const float RestSpeed = 2;
            private const float RestDuration = .5f;
            private const float HitRadius = 2.5f;

            private CharacterBody body;
            private CharacterBody owner;
            private Vector3 velocity;
            private float radius;
            private Vector3 offset;
            /// <summary>
            /// Once true, MeasureShape stops remeasuring the model.
            /// </summary>
            private bool shapeSettled;
            /// <summary>
            /// Caps the measured radius at 1.5 times the radius given to Setup.
            /// </summary>
            private float maxRadius;
            private Renderer[] renderers = new Renderer[0];
            /// <summary>
            /// A trigger sphere on the noCollision layer, used only as the shape for
            /// ComputePenetration. It lives on its own object, so OnDestroy removes it.
            /// </summary>
            private SphereCollider probe;
            /// <summary>
            /// Each HealthComponent is damaged at most once per ball.
            /// </summary>
            private readonly HashSet<HealthComponent> hit = new();
            private float restTimer;
            private bool exploded;
            /// <summary>
            /// Read by the TakeDamage hook to let the ball's own hit cost through.
            /// </summary>
            internal bool takingHitCost;

            public void Setup(CharacterBody owner, Vector3 velocity, float radius, Vector3 center)
            {
                this.owner = owner;
                this.velocity = velocity;
                this.radius = Mathf.Max(.5f, radius);
                maxRadius = this.radius * 1.5f;
                body = GetComponent<CharacterBody>();
                var probeObject = new GameObject("RandomEventsBowlingProbe");
                probeObject.layer = LayerIndex.noCollision.intVal;
                probe = probeObject.AddComponent<SphereCollider>();
                probe.isTrigger = true;
                var model = body != null && body.modelLocator != null ? body.modelLocator.modelTransform : null;
                // Only mesh and skinned mesh renderers count toward the measured bounds.
                if (model != null) renderers = model.GetComponentsInChildren<Renderer>().Where(renderer => renderer is MeshRenderer || renderer is SkinnedMeshRenderer).ToArray();
                MeasureShape();
                // Placed so that the rendered centre, not the pivot, lands on the requested point.
                transform.position = center - offset;
                // The motor is switched off so that only BowlingBall moves the body.
                if (body != null && body.characterMotor != null)
                {
                    body.characterMotor.enabled = false;
                    if (body.characterMotor.Motor != null) body.characterMotor.Motor.enabled = false;
                }
            }

            private void MeasureShape()
            {
                if (shapeSettled) return;
                bool hasBounds = false;
                Bounds bounds = new();
                foreach (var renderer in renderers)
                {
                    if (renderer == null || !renderer.enabled) continue;
                    if (hasBounds) bounds.Encapsulate(renderer.bounds);
                    else
                    {
                        bounds = renderer.bounds;
                        hasBounds = true;
                    }
                }
                // New values are adopted only when the bounds are non-trivial. The radius is the
                // mean extent, clamped: extents (4,6,5) give 5, within .5 to 7.5 for a starting
                // radius of 5.
                if (hasBounds && bounds.extents.sqrMagnitude > .01f)
                {
                    offset = bounds.center - transform.position;
                    radius = Mathf.Clamp((bounds.extents.x + bounds.extents.y + bounds.extents.z) / 3, .5f, maxRadius);
                }
                // Remeasuring goes on every tick while the body grows, and stops once currentScale
                // is within .01 of Scale.
                shapeSettled = body != null && body.currentScale >= Scale - .01f;
            }
            private Vector3 Center => transform.position + offset;

            private void Depenetrate()
            {
                // Pushes the sphere out of any world geometry it overlaps and strips velocity
                // heading into it.
                var probeCenter = Center;
                probe.radius = radius;
                foreach (var other in Physics.OverlapSphere(probeCenter, radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                {
                    if (!Physics.ComputePenetration(probe, probeCenter, Quaternion.identity, other, other.transform.position, other.transform.rotation, out var direction, out var distance)) continue;
                    // The extra .01 keeps the sphere just clear of the surface.
                    probeCenter += direction * (distance + .01f);
                    var inward = Vector3.Dot(velocity, direction);
                    // Only the inward part is removed. Velocity (0,-5,0) against an upward push
                    // direction gives inward -5, so the vertical speed becomes 0.
                    if (inward < 0) velocity -= inward * direction;
                }
                transform.position = probeCenter - offset;
            }

            private void OnDestroy()
            {
                if (probe != null) Destroy(probe.gameObject);
            }

            private void FixedUpdate()
            {
                if (!NetworkServer.active || body == null || exploded || body.healthComponent == null || !body.healthComponent.alive) return;
                // The shape is measured first so that Depenetrate, Move and HitEnemies all use
                // this tick's radius and offset.
                MeasureShape();
                Depenetrate();
                Move(Time.fixedDeltaTime);
                HitEnemies();
                // The rest timer resets whenever the speed is back at RestSpeed or above. Below it
                // for 0.5 seconds in a row, the body is killed.
                if (velocity.magnitude < RestSpeed)
                {
                    restTimer += Time.fixedDeltaTime;
                    if (restTimer >= RestDuration)
                    {
                        body.healthComponent.Suicide();
                        return;
                    }
                }
                else restTimer = 0;
            }

            private void Move(float deltaTime)
            {
                velocity += Vector3.down * Gravity * deltaTime;
                var probeCenter = Center;
                var remaining = velocity.magnitude * deltaTime;
                // Up to three sweeps per tick let the ball keep moving along a surface after a
                // contact.
                for (int bounce = 0; bounce < 3 && remaining > .001f && velocity.sqrMagnitude > 0; bounce++)
                {
                    var direction = velocity.normalized;
                    if (!Physics.SphereCast(probeCenter, radius, direction, out var hit, remaining, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    {
                        probeCenter += direction * remaining;
                        break;
                    }
                    // Stops .01 short of the hit so the next cast does not start inside the
                    // surface.
                    var travel = Mathf.Max(0, hit.distance - .01f);
                    probeCenter += direction * travel;
                    remaining -= travel;
                    var inward = Vector3.Dot(velocity, hit.normal);
                    // Inward speeds above BounceSpeed are reflected with restitution; slower
                    // contacts only cancel the normal part, so the ball slides. For example,
                    // inward -20 adds 32 along the normal and leaves 12 outward.
                    if (inward < 0) velocity -= (inward < -BounceSpeed ? 1 + Restitution : 1) * inward * hit.normal;
                    // Floor-like contacts (normal.y above .6) shave 6 units per second off the
                    // speed, once per contact in the sweep.
                    if (hit.normal.y > .6f) velocity = Vector3.MoveTowards(velocity, Vector3.zero, Friction * deltaTime);
                }
                transform.position = probeCenter - offset;
                // Faces the horizontal direction of travel once the ball is moving.
                if (velocity.sqrMagnitude > .01f) transform.rotation = Util.QuaternionSafeLookRotation(new Vector3(velocity.x, 0, velocity.z));
            }

            private void HitEnemies()
            {
                // Searches radius + 2.5 around the centre for hurtboxes of the player team's
                // enemies, keeping one hurtbox per entity.
                var search = new SphereSearch
                {
                    origin = Center,
                    radius = radius + HitRadius,
                    mask = LayerIndex.entityPrecise.mask,
                    queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
                }.RefreshCandidates().FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(TeamIndex.Player)).FilterCandidatesByDistinctHurtBoxEntities();
                var hurtboxes = search.GetHurtBoxes();
                foreach (var hurtbox in hurtboxes)
                {
                    var health = hurtbox.healthComponent;
                    // Skips dead targets and any already hit; hit.Add also records new ones.
                    if (health == null || !health.alive || !hit.Add(health)) continue;
                    // Knockback goes along the motion with a slight upward tilt, or along forward
                    // when the ball is nearly still.
                    var away = velocity.sqrMagnitude > .01f ? velocity.normalized : transform.forward;
                    // Uses the owner's damage, or the ball's own damage if the owner is gone.
                    var baseDamage = owner != null ? owner.damage : body.damage;
                    var info = new DamageInfo
                    {
                        attacker = owner != null ? owner.gameObject : gameObject,
                        inflictor = gameObject,
                        damage = baseDamage * HitDamageCoefficient,
                        crit = owner != null && owner.RollCrit(),
                        position = hurtbox.transform.position,
                        force = (away + (Vector3.up * .3f)).normalized * HitForce,
                        procCoefficient = 1,
                        damageColorIndex = DamageColorIndex.Default,
                        damageType = DamageType.Generic,
                    };
                    health.TakeDamage(info);
                    // Raises the global on-hit events so that on-hit item effects run for this
                    // damage.
                    GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
                    GlobalEventManager.instance.OnHitAll(info, health.gameObject);
                    TakeHitCost();
                    // Stops once the hit cost has killed or exploded the ball.
                    if (exploded || !body.healthComponent.alive) return;
                }
            }

            private void TakeHitCost()
            {
                takingHitCost = true;
                try
                {
                    // Each hit deals fullCombinedHealth / 8 + .01. With 800 health, each hit is
                    // 100.01, so the eighth hit totals 800.08 and exceeds the bar. The bypass
                    // flags stop armor, block or one-shot protection from reducing it.
                    body.healthComponent.TakeDamage(new DamageInfo { damage = (body.healthComponent.fullCombinedHealth / HitsPerMine) + .01f, position = transform.position, procCoefficient = 0, damageType = (DamageType.BypassArmor | DamageType.BypassOneShotProtection | DamageType.BypassBlock | DamageType.Silent) });
                }
                finally { takingHitCost = false; }
            }

            public void Explode()
            {
                // Guards against a second blast if death and other paths both reach here.
                if (exploded) return;
                exploded = true;
                // The blast does 10 times the base damage over 12 units with exponential falloff,
                // and it never hits the ball itself.
                if (blastEffect != null) EffectManager.SpawnEffect(blastEffect, new EffectData { origin = Center, scale = BlastRadius }, true);
                new BlastAttack
                {
                    attacker = owner != null ? owner.gameObject : gameObject,
                    inflictor = gameObject,
                    teamIndex = TeamIndex.Player,
                    baseDamage = (owner != null ? owner.damage : body.damage) * BlastDamageCoefficient,
                    baseForce = 3000,
                    position = Center,
                    radius = BlastRadius,
                    falloffModel = BlastAttack.FalloffModel.Exponential,
                    attackerFiltering = AttackerFiltering.NeverHitSelf,
                    crit = owner != null && owner.RollCrit(),
                    procCoefficient = 1,
                    damageColorIndex = DamageColorIndex.Default,
                }.Fire();
                // The master is read before the body is destroyed, then removed with it.
                var master = body != null ? body.master : null;
                Destroy(gameObject);
                if (master != null) Destroy(master.gameObject);
            }
        }
    }
}
