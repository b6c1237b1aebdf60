using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // The black hole, hungry. It places an altar where you aim that drags everything nearby toward it.
    // Monsters it reaches are swallowed, held in place and shrunk, then hidden. When they have grown
    // back, or after a while anyway, it lets them go and bursts, hurting everything near: the more it
    // ate, the bigger and harder it hits.
    public class ExperimentalPrimordialCube : ExperimentalEquipment
    {
        /// <summary>
        /// Longest distance the aim ray looks for a surface or entity.
        /// </summary>
        private const float AimRange = 200f;
        /// <summary>
        /// Height of the altar's center above the aimed point; swallowed bodies are teleported
        /// there and the burst starts there.
        /// </summary>
        private const float HoverHeight = 2f;
        private static AsyncOperationHandle<GameObject> Swallow;
        private static AsyncOperationHandle<GameObject> Nova;
        private static AsyncOperationHandle<GameObject> Fireball;
        private static AsyncOperationHandle<GameObject> BurstEffect;
        // Shock pulses the altar throws while it waits to swallow.
        private static AsyncOperationHandle<GameObject> ShockNova;
        private static AsyncOperationHandle<GameObject> ShockRing;

        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.Blackhole;

        // Needs the DLC4 expansion enabled in the run.
        public override bool IsAvailable => DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);

        public override string PopupDescription => "Opens a rift that swallows monsters, then bursts.";

        /// <summary>
        /// All loads start here. Every later use calls WaitForCompletion, which blocks if a load
        /// has not finished yet.
        /// </summary>
        public override void Preload()
        {
            FireEffects.Preload();
            Swallow = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC4/SpawnAltar/ChargeUpEffect.prefab");
            Nova = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantNovaExplosion.prefab");
            Fireball = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/FusionCellDestructible/FusionCellExplosion.prefab");
            BurstEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Jellyfish/JellyfishNova.prefab");
            ShockNova = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Captain/CaptainTazerSupplyDropNova.prefab");
            ShockRing = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Captain/CaptainTazerNova.prefab");
        }

        // Places the altar a little above the aimed point. Fails if the aim hits nothing.
        public override bool Fire(EquipmentSlot slot)
        {
            CharacterBody body = slot.characterBody;
            if (!Aim(slot.GetAimRay(), body, out Vector3 point))
            {
                return false;
            }
            // The altar destroys itself after bursting, and all its work runs only where the
            // network server is active.
            var altar = new GameObject("RandomEventsPullSpot").AddComponent<Altar>();
            altar.owner = body;
            altar.team = body.teamComponent.teamIndex;
            altar.center = point + Vector3.up * HoverHeight;
            return true;
        }

        // The nearest point the aim ray hits on the world or on an entity, skipping the user itself.
        private static bool Aim(Ray ray, CharacterBody body, out Vector3 point)
        {
            point = Vector3.zero;
            float best = float.PositiveInfinity;
            // RaycastAll returns hits in no set order, so the nearest accepted hit is tracked by
            // hand.
            foreach (RaycastHit hit in Physics.RaycastAll(ray, AimRange, LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance >= best)
                {
                    continue;
                }
                // Hits on the user's own hurtboxes are skipped, so aiming through itself never
                // plants the altar on the user.
                if (hit.collider.TryGetComponent(out HurtBox box) && box.healthComponent == body.healthComponent)
                {
                    continue;
                }
                best = hit.distance;
                point = hit.point;
            }
            // False when nothing was hit or every hit was the user.
            return best < float.PositiveInfinity;
        }

        public class Altar : MonoBehaviour
        {
            /// <summary>
            /// This is added to a body's own radius. A body with radius 2 is swallowed once its
            /// core is within 5.
            /// </summary>
            private const float SwallowRadius = 3f;
            // How far it reaches for monsters, and how hard it drags them before they're swallowed.
            private const float PullRadius = 100f;
            private const float PullForce = 3000f;
            private const float PullDamping = 0.5f;
            /// <summary>
            /// The two effects alternate on each tick of this timer, so each one plays every 0.4
            /// seconds.
            /// </summary>
            private const float SpotInterval = 0.2f;
            /// <summary>
            /// Every swallow resets this, so the burst comes at least this long after the last one.
            /// </summary>
            private const float QuietTime = 5f;
            private const float SmallScale = 0.05f;
            /// <summary>
            /// The quiet timer may run this far below zero, so the burst comes at most 10 seconds
            /// after the last swallow.
            /// </summary>
            private const float MaxGrowWait = 5f;
            // Share of the swallowed health that the burst deals.
            private const float DamageShare = 0.3f;
            public CharacterBody owner;
            public TeamIndex team;
            public Vector3 center;
            private readonly List<CharacterBody> swallowed = new List<CharacterBody>();
            private readonly HashSet<CharacterBody> hidden = new HashSet<CharacterBody>();
            private readonly HashSet<CharacterBody> heldPlayers = new HashSet<CharacterBody>();
            /// <summary>
            /// For each body, the shrink stacks it was given and the item scale it had when
            /// swallowed. Hide and Release take back exactly these stacks, and the grow checks
            /// compare against this scale.
            /// </summary>
            private readonly Dictionary<CharacterBody, (int stacks, float scale)> shrinks = new Dictionary<CharacterBody, (int, float)>();
            private bool spotRing;
            private float power;
            private float spotTimer;
            /// <summary>
            /// Starts full, so an altar that swallows nothing bursts after 5 seconds. With no
            /// power, that burst only removes it.
            /// </summary>
            private float quietTimer = QuietTime;

            private void FixedUpdate()
            {
                if (!NetworkServer.active)
                {
                    return;
                }
                // Follows the owner's team.
                if (owner != null)
                {
                    team = owner.teamComponent.teamIndex;
                }
                spotTimer -= Time.fixedDeltaTime;
                if (spotTimer <= 0f)
                {
                    spotTimer = SpotInterval;
                    spotRing = !spotRing;
                    // Alternates between the two shock effects.
                    FireEffects.SpawnEffect(spotRing ? ShockRing : ShockNova, center, spotRing ? 6f : 4f);
                }
                // The loop runs over a copy, since bodies can be created or destroyed while it
                // runs.
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
                {
                    if (!CanSwallow(body))
                    {
                        continue;
                    }
                    // Squared distance, compared with squared radii, which avoids a square root.
                    float sqrDistance = (body.corePosition - center).sqrMagnitude;
                    if (sqrDistance <= (SwallowRadius + body.radius) * (SwallowRadius + body.radius))
                    {
                        Eat(body);
                    }
                    else if (sqrDistance <= PullRadius * PullRadius)
                    {
                        Pull(body);
                    }
                }
                // Destroyed bodies stay in this list. Hold and the check below both skip null.
                foreach (CharacterBody body in swallowed)
                {
                    Hold(body);
                    // Once a target has mostly shrunk, it is hidden.
                    if (body != null && !hidden.Contains(body) && IsSmall(body))
                    {
                        Hide(body);
                    }
                }
                // Ends once the quiet period passes with everything back (or gone). If a target refuses
                // to grow back it bursts anyway after a while rather than sitting forever.
                quietTimer -= Time.fixedDeltaTime;
                // On an empty list the condition holds at once. A swallowed body counts as done
                // when it is destroyed, dead, or hidden and back to its remembered scale.
                if (quietTimer <= -MaxGrowWait || (quietTimer <= 0f && swallowed.All(body => body == null || !body.healthComponent.alive || (hidden.Contains(body) && IsGrownBack(body)))))
                {
                    Burst();
                }
            }

            // "Mostly shrunk": the desired scale has gone down by what the shrink stacks apply, and the
            // body's scale has caught up.
            private bool IsSmall(CharacterBody body)
            {
                // Example: scale 1 with 95 stacks gives a target of 0.05. The small tolerances let
                // float rounding, and a current scale still trailing the desired one, count as
                // reached.
                float target = shrinks[body].scale - shrinks[body].stacks * 0.01f;
                return body.desiredScale <= target + 0.005f && body.currentScale <= body.desiredScale + 0.01f;
            }

            private bool IsGrownBack(CharacterBody body)
            {
                // The mirror of IsSmall: the desired scale is back within 0.005 of the remembered
                // one, and the current scale has caught up within 0.01.
                return body.desiredScale >= shrinks[body].scale - 0.005f && body.currentScale >= body.desiredScale - 0.01f;
            }

            // Anything alive with a master that is not on the altar's team, bosses excepted.
            private bool CanSwallow(CharacterBody body)
            {
                // A master is required because Eat reaches into the master's AI. The swallowed
                // check means each body is eaten once, so its health is counted once.
                return body != null && body.healthComponent != null && body.healthComponent.alive
                    && body.master != null && !body.isBoss
                    && body.teamComponent.teamIndex != TeamIndex.Neutral && body.teamComponent.teamIndex != TeamIndex.None
                    && body.teamComponent.teamIndex != team
                    && !swallowed.Contains(body);
            }

            // Drags nearby monsters toward the center, harder the farther out they are, with a damping
            // that grows toward the center so they don't overshoot it.
            private void Pull(CharacterBody body)
            {
                // Such bodies are not dragged, but they are still swallowed if they come within
                // reach.
                if (body.healthComponent.IsImmuneToPhysicsForces())
                {
                    return;
                }
                Vector3 offset = body.corePosition - center;
                // Proximity is 0 at the edge of reach and 1 at the center. At 75 m out it is 0.25:
                // the pull is 3000 × 0.75 = 2250, and the damping is the velocity times 0.5 × mass
                // × 0.25.
                float proximity = 1f - Mathf.Clamp(offset.magnitude / PullRadius, 0f, 1f);
                Vector3 velocity = body.characterMotor != null ? body.characterMotor.velocity : (body.rigidbody != null ? body.rigidbody.velocity : Vector3.zero);
                // With neither a motor nor a rigidbody, the mass is 0 and only the pull applies.
                float mass = body.characterMotor != null ? body.characterMotor.mass : (body.rigidbody != null ? body.rigidbody.mass : 0f);
                // Counts in the gravity of this physics step, so the damping works against it too.
                velocity.y += Physics.gravity.y * Time.fixedDeltaTime;
                Vector3 force = -offset.normalized * PullForce * (1f - proximity) - velocity * (PullDamping * mass * proximity);
                var info = PhysForceInfo.Create();
                info.force = force;
                // Motors take the force as an impulse; plain rigidbodies get it through
                // AddForceWithInfo.
                if (body.TryGetComponent(out IPhysMotor motor))
                {
                    motor.ApplyForceImpulse(ref info);
                }
                else if (body.rigidbody != null)
                {
                    body.rigidbody.AddForceWithInfo(info);
                }
            }

            private void Eat(CharacterBody body)
            {
                swallowed.Add(body);
                // The full combined health of everything eaten, read at the moment each body is
                // swallowed.
                power += body.healthComponent.fullCombinedHealth;
                quietTimer = QuietTime;
                // Remembers the current item scale and the shrink stacks that bring it down to SmallScale.
                float scale = Helper.ItemScale(body.inventory);
                int stacks = Helper.ShrinkStacks(body.inventory, SmallScale);
                shrinks[body] = (stacks, scale);
                // These stacks are taken back exactly once: in Hide if the body gets hidden,
                // otherwise in Release.
                body.inventory.GiveItemPermanent(DLC4Content.Items.ReduceCharacterScale, stacks);
                // Untouchable for the whole of it.
                body.AddBuff(RoR2Content.Buffs.Immune);
                // Players are also rooted, weightless and have every skill locked.
                if (body.isPlayerControlled && heldPlayers.Add(body))
                {
                    // HashSet.Add above is true only the first time, so these buffs are never
                    // given twice.
                    body.AddBuff(RoR2Content.Buffs.Entangle);
                    body.AddBuff(DLC3Content.Buffs.NoGravity);
                    body.AddBuff(DLC2Content.Buffs.DisableAllSkills);
                }
                // The AI and the movement are switched off while swallowed.
                if (body.master.TryGetComponent(out BaseAI ai))
                {
                    ai.enabled = false;
                }
                // Release switches the motor back on.
                if (body.characterMotor != null)
                {
                    body.characterMotor.velocity = Vector3.zero;
                    body.characterMotor.enabled = false;
                }
                if (body.rigidbody != null)
                {
                    body.rigidbody.velocity = Vector3.zero;
                    body.rigidbody.isKinematic = true;
                }
                TeleportHelper.TeleportBody(body, center);
                EffectManager.SpawnEffect(Swallow.WaitForCompletion(), new EffectData
                {
                    origin = center,
                    scale = SwallowRadius
                }, true);
            }

            // Cloaks the shrunk target and makes it intangible, then takes the shrink stacks back so it
            // grows again while hidden.
            private void Hide(CharacterBody body)
            {
                hidden.Add(body);
                body.AddBuff(RoR2Content.Buffs.Cloak);
                body.AddBuff(RoR2Content.Buffs.Intangible);
                // Taking the stacks back here lets the body grow to its remembered scale while
                // hidden, which IsGrownBack waits for.
                body.inventory.RemoveItemPermanent(DLC4Content.Items.ReduceCharacterScale, shrinks[body].stacks);
            }

            // Keeps a swallowed body in place with no input.
            private void Hold(CharacterBody body)
            {
                // Null is expected, since destroyed bodies stay in the swallowed list.
                if (body == null || body.inputBank == null)
                {
                    return;
                }
                // Held players are snapped back to the center when they drift.
                if (heldPlayers.Contains(body) && (body.corePosition - center).sqrMagnitude > 4f)
                {
                    // 4 is a squared distance, so players more than 2 m from the center are put
                    // back.
                    TeleportHelper.TeleportBody(body, center);
                }
                body.inputBank.moveVector = Vector3.zero;
                // Pushed every tick, so no held button carries through.
                body.inputBank.skill1.PushState(false);
                body.inputBank.skill2.PushState(false);
                body.inputBank.skill3.PushState(false);
                body.inputBank.skill4.PushState(false);
            }

            private void Burst()
            {
                // Bigger the more it ate.
                float scale = Mathf.Sqrt(power);
                // Example: power 400 gives scale 20, radius 20 and force 26. Power 10000 gives
                // 100, 60 and 50. The radius reaches its cap of 100 at power 32400, and the force
                // its cap of 80 at 40000.
                float radius = Mathf.Clamp(10f + scale * 0.5f, 10f, PullRadius);
                float force = Mathf.Clamp(20f + scale * 0.3f, 20f, 80f);
                if (power > 0f)
                {
                    EffectManager.SpawnEffect(Nova.WaitForCompletion(), new EffectData
                    {
                        origin = center,
                        scale = radius
                    }, true);
                    EffectManager.SpawnEffect(Fireball.WaitForCompletion(), new EffectData
                    {
                        origin = center,
                        scale = radius * 0.6f
                    }, true);
                    EffectManager.SpawnEffect(BurstEffect.WaitForCompletion(), new EffectData
                    {
                        origin = center,
                        scale = radius
                    }, true);
                }
                // Lets go of everything it swallowed.
                foreach (CharacterBody body in swallowed)
                {
                    // Released before the damage pass, so Immune is gone and the swallowed bodies
                    // take the burst too.
                    Release(body);
                }
                if (power > 0f)
                {
                    foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
                    {
                        // Unlike swallowing, this hits bosses and bodies without a master. Only
                        // neutral bodies and the altar's own team are spared.
                        if (body == null || body.healthComponent == null || !body.healthComponent.alive
                            || body.teamComponent.teamIndex == TeamIndex.Neutral || body.teamComponent.teamIndex == team)
                        {
                            continue;
                        }
                        Vector3 offset = body.corePosition - center;
                        float distance = offset.magnitude;
                        // The body's radius counts, so a body touching the edge is hit. Beyond the
                        // radius, attenuation stays at 0.5.
                        if (distance > radius + body.radius)
                        {
                            continue;
                        }
                        // Full damage at the center, half at the edge. Example: power 1000 deals
                        // 300 at the center and 150 at the edge.
                        float attenuation = 1f - 0.5f * Mathf.Clamp01(distance / radius);
                        // Swallowed bodies sit at the center, where the offset gives no direction,
                        // so they fly off in a random upward-leaning one.
                        Vector3 direction = (swallowed.Contains(body) || distance < 0.5f) ? (Random.onUnitSphere + Vector3.up).normalized : offset.normalized;
                        // Force is scaled by mass up to 1000, so heavier bodies move less. 100 is
                        // used when there is no motor or rigidbody.
                        float mass = body.characterMotor != null ? body.characterMotor.mass : (body.rigidbody != null ? body.rigidbody.mass : 100f);
                        body.healthComponent.TakeDamage(new DamageInfo
                        {
                            attacker = owner != null ? owner.gameObject : null,
                            inflictor = gameObject,
                            damage = power * DamageShare * attenuation,
                            crit = owner != null && owner.RollCrit(),
                            position = body.corePosition,
                            force = direction * force * attenuation * Mathf.Min(mass, 1000f),
                            damageType = new DamageTypeCombo(DamageType.BypassArmor, DamageTypeExtended.Generic, DamageSource.Equipment),
                            procCoefficient = 0f,
                            damageColorIndex = DamageColorIndex.Bleed
                        });
                    }
                }
                // Cleared before Destroy, so OnDestroy finds nothing left to release.
                swallowed.Clear();
                hidden.Clear();
                shrinks.Clear();
                // Destroy waits for the end of the frame, and another physics step may run first;
                // disabled, the altar bursts only once.
                enabled = false;
                Destroy(gameObject);
            }

            private void Release(CharacterBody body)
            {
                if (body == null)
                {
                    return;
                }
                // Hidden bodies already had their shrink stacks taken back in Hide; the rest still
                // carry them.
                if (hidden.Contains(body))
                {
                    body.RemoveBuff(RoR2Content.Buffs.Cloak);
                    body.RemoveBuff(RoR2Content.Buffs.Intangible);
                }
                else
                {
                    body.inventory?.RemoveItemPermanent(DLC4Content.Items.ReduceCharacterScale, shrinks[body].stacks);
                }
                if (body.HasBuff(RoR2Content.Buffs.Immune))
                {
                    body.RemoveBuff(RoR2Content.Buffs.Immune);
                }
                // Remove is true only for a held player, so these buffs come off once.
                if (heldPlayers.Remove(body))
                {
                    body.RemoveBuff(RoR2Content.Buffs.Entangle);
                    body.RemoveBuff(DLC3Content.Buffs.NoGravity);
                    body.RemoveBuff(DLC2Content.Buffs.DisableAllSkills);
                }
                if (body.characterMotor != null)
                {
                    body.characterMotor.enabled = true;
                }
                else if (body.rigidbody != null && body.characterMotor == null)
                {
                    body.rigidbody.isKinematic = false;
                }
                if (body.master != null && body.master.TryGetComponent(out BaseAI ai))
                {
                    ai.enabled = true;
                }
            }

            // Lets go of anything still held if the altar is removed early.
            private void OnDestroy()
            {
                // Releases without any burst or damage. Bodies are only left here when the altar
                // goes away other than through Burst.
                foreach (CharacterBody body in swallowed)
                {
                    Release(body);
                }
                swallowed.Clear();
            }
        }
    }
}
