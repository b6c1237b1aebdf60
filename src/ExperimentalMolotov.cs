using BepInEx;

using RoR2;
using RoR2.Audio;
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
    /// A bottle that flares up like a sun: blasting everything near it back and
    /// setting what it sees ablaze.
    /// </summary>
    public class ExperimentalMolotov : ExperimentalEquipment
    {
        public override EquipmentDef EquipmentDef => DLC1Content.Equipment.Molotov;

        public override string PopupDescription => "One bottle that flares up like a sun, blasting everything nearby and setting what it sees ablaze.";

        /// <summary>
        /// Preload only starts this load; Fire blocks on WaitForCompletion if it has not finished
        /// yet.
        /// </summary>
        static AsyncOperationHandle<GameObject> MolotovBottle;

        public override void Preload()
        {
            MolotovBottle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/Molotov/MolotovSingleProjectile.prefab");
            Flare.Preload();
        }

        public override void Hook()
        {
            On.RoR2.Projectile.ProjectileExplosion.DetonateServer += ProjectileExplosion_DetonateServer;
        }

        public override bool Fire(EquipmentSlot slot)
        {
            var aimRay = slot.GetAimRay();
            // The bottle is thrown at a fixed 40 instead of the prefab's own speed.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = MolotovBottle.WaitForCompletion(),
                owner = slot.characterBody.gameObject,
                position = aimRay.origin,
                rotation = Quaternion.LookRotation(aimRay.direction),
                damage = slot.characterBody.damage,
                crit = slot.characterBody.RollCrit(),
                useSpeedOverride = true,
                speedOverride = 40f
            });

            return true;
        }

        void ProjectileExplosion_DetonateServer(On.RoR2.Projectile.ProjectileExplosion.orig_DetonateServer orig, ProjectileExplosion self)
        {
            var owner = self.projectileController != null && self.projectileController.owner != null ? self.projectileController.owner.GetComponent<CharacterBody>() : null;
            // Instantiated projectiles carry a "(Clone)" suffix, so the name is matched by prefix.
            // Any other projectile, or an owner without the experimental form, explodes as usual.
            if (!IsExperimental(owner) || !self.name.StartsWith("MolotovSingleProjectile"))
            {
                orig(self);
                return;
            }

            Vector3 center;
            // Casts down 30 from just above the break point so the sun hangs over the ground
            // rather than over a wall or ceiling hit. With no ground within reach it stays where
            // the bottle broke.
            if (Physics.Raycast(self.transform.position + Vector3.up, Vector3.down, out var hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                center = hit.point;
            else
                center = self.transform.position;

            // orig is never called for this bottle, so its usual explosion does not happen and one
            // flare takes its place per detonation.
            var flare = new GameObject("RandomEventsFlare").AddComponent<Flare>();
            flare.owner = owner;
            flare.center = center;
        }

        /// <summary>
        /// The bottle's own doing: at the spot where it broke, a ball of fire
        /// hangs in the air, flinging everything in a wide radius away from
        /// itself, then laying its heat down among whoever it can see.
        /// </summary>
        public class Flare : MonoBehaviour
        {
            const float SunHeight = 4f;
            const float Radius = 40f;
            const float SweetSpot = 6f;
            /// <summary>
            /// Share of blast strength lost between the sweet spot and the edge. Strength is 1 up
            /// to 6 and falls to 0.75 at 40.
            /// </summary>
            const float EdgeShare = 0.25f;
            const float BlastDamage = 20f;
            const float BlastSpeed = 30f;
            /// <summary>
            /// Spread over BurnStacks, so each ignition carries 20 / 10 = 2 times the owner's
            /// damage, and a full 10 stacks adds up to 20 times.
            /// </summary>
            const float BurnDamage = 20f;
            const int BurnStacks = 10;
            const float BurnRange = 100f;
            /// <summary>
            /// Ten stacks at 0.1 apart take one second to land.
            /// </summary>
            const float BurnInterval = 0.1f;

            static AsyncOperationHandle<GameObject> HeatEffect;
            static AsyncOperationHandle<GameObject> SunBurst;

            public static void Preload()
            {
                FireEffects.Preload();
                HeatEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Grandparent/IgniteDirectionalExplosionVFX.prefab");
                SunBurst = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Grandparent/GrandParentSunSpawn.prefab");
            }

            /// <summary>
            /// Ignitions left to land for each body, counted down every
            /// interval.
            /// </summary>
            readonly Dictionary<CharacterBody, int> pendingStacks = new();

            public CharacterBody owner;
            public Vector3 center;
            float burnTimer;

            /// <summary>
            /// Where the sun is, hanging above where the bottle broke.
            /// </summary>
            Vector3 SunPosition => center + Vector3.up * SunHeight;

            void Start()
            {
                // Clients do nothing here, and FixedUpdate then removes the object.
                if (!NetworkServer.active)
                    return;

                FireEffects.SpawnEffect(FireEffects.Ignition, center, 20f);
                FireEffects.SpawnEffect(SunBurst, SunPosition, 1f);

                // Blast compares teams against the owner, so without a team component nobody is
                // hit or marked. The flare then goes away on its next tick.
                if (owner != null && owner.teamComponent != null)
                    Blast();
            }

            /// <summary>
            /// Every interval, burns each marked body once and counts its
            /// stacks down; goes away once nothing is left to burn or the owner
            /// is gone.
            /// </summary>
            void FixedUpdate()
            {
                // The flare is removed when nothing was marked, which can happen on the very first
                // tick after Start.
                if (!NetworkServer.active || owner == null || pendingStacks.Count == 0)
                {
                    Destroy(gameObject);
                    return;
                }

                // burnTimer starts at 0, so the first round of burns lands on the first tick.
                burnTimer -= Time.fixedDeltaTime;
                if (burnTimer > 0f)
                    return;
                burnTimer = BurnInterval;

                // Iterates a copy because the dictionary is changed inside the loop.
                foreach (var (body, stacks) in pendingStacks.ToList())
                {
                    // A body is removed one interval after its count reaches 0, so each body takes
                    // exactly the number of burns it was marked with. Dead or destroyed bodies are
                    // dropped early.
                    if (body == null || body.healthComponent == null || !body.healthComponent.alive || stacks <= 0)
                        pendingStacks.Remove(body);
                    else
                    {
                        Burn(body);
                        pendingStacks[body] = stacks - 1;
                    }
                }
            }

            void Burn(CharacterBody body)
            {
                EffectManager.SpawnEffect(HeatEffect.WaitForCompletion(), new EffectData
                {
                    origin = body.corePosition,
                    rotation = Util.QuaternionSafeLookRotation(SunPosition - body.corePosition),
                    scale = body.bestFitRadius
                }, true);

                var inflictDotInfo = new InflictDotInfo
                {
                    attackerObject = owner.gameObject,
                    victimObject = body.gameObject,
                    dotIndex = DotController.DotIndex.StrongerBurn,
                    damageMultiplier = 1f,
                    totalDamage = owner.damage * BurnDamage / BurnStacks,
                    hitHurtBox = body.mainHurtBox
                };
                DotController.InflictDot(ref inflictDotInfo);
            }

            /// <summary>
            /// Enemies within the radius take the blast, at full strength in the
            /// sweet spot and weaker toward the edge. Whoever the sun can see
            /// within burn range gets marked to be burned, longer the closer
            /// they are.
            /// </summary>
            void Blast()
            {
                // Iterates a copy because the damage dealt here can kill bodies and change the
                // instance list.
                foreach (var body in CharacterBody.readOnlyInstancesList.ToList())
                {
                    if (body == null || body.healthComponent == null || !body.healthComponent.alive
                        || body.teamComponent.teamIndex == owner.teamComponent.teamIndex || body.teamComponent.teamIndex == TeamIndex.Neutral)
                        continue;

                    // Measured to the body's surface, and 0 when the centre lies inside it. Burn
                    // stacks use the same distance: 10 up to 6, 5 at 53 ((53 - 6) / 94 = 0.5), and
                    // never fewer than 1 up to 100. Bodies killed by the blast are not marked.
                    var distance = Mathf.Max(0f, (body.corePosition - center).magnitude - body.radius);

                    if (distance <= Radius)
                    {
                        // At 23 the blast is at 1 - 0.25 * (17 / 34) = 0.875.
                        var proximity = 1f - EdgeShare * Mathf.Clamp01((distance - SweetSpot) / (Radius - SweetSpot));

                        // Flung up and out, away from the centre.
                        var offset = body.corePosition - center;
                        // A body straight above the centre has no horizontal offset and is pushed
                        // only upward.
                        var direction = new Vector3(offset.x, 0f, offset.z).normalized + Vector3.up * 0.5f;
                        // Force scales with mass, so bodies up to 1000 get about the same speed.
                        // Heavier ones are pushed less, and a body with neither motor nor
                        // rigidbody counts as 10.
                        var mass = body.characterMotor != null ? body.characterMotor.mass : body.rigidbody != null ? body.rigidbody.mass : 10f;
                        body.healthComponent.TakeDamage(new DamageInfo
                        {
                            attacker = owner.gameObject,
                            inflictor = gameObject,
                            damage = owner.damage * BlastDamage * proximity,
                            damageType = new DamageTypeCombo(DamageType.BypassArmor, default, DamageSource.Equipment),
                            force = direction.normalized * BlastSpeed * proximity * Mathf.Min(mass, 1000f),
                            crit = owner.RollCrit(),
                            position = body.corePosition,
                            procCoefficient = 1f,
                            damageColorIndex = DamageColorIndex.Item
                        });
                    }

                    // The sun burns wherever it has a clear view of someone,
                    // with fewer stacks the farther away they are.
                    if (distance <= BurnRange && body.healthComponent.alive && !Physics.Linecast(SunPosition, body.corePosition, LayerIndex.world.mask))
                        pendingStacks[body] = Mathf.Max(1, Mathf.RoundToInt(BurnStacks * (1f - Mathf.Clamp01((distance - SweetSpot) / (BurnRange - SweetSpot)))));
                }
            }
        }
    }
}
