/*
 * Replaces the scanner's scan with a growing damage sphere centred on the user. Fire makes a
 * ScannerWave object that holds the user. Its Start places 24 networked wave visuals on the
 * ground, with their own damage switched off. On the server, its FixedUpdate grows a radius at the
 * speed the visuals travel and hits each enemy once as the sphere reaches it. It removes itself
 * when the radius reaches the range.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    // The scanner. Instead of scanning, it sends out a shockwave from the user that hurts, stuns and
    // knocks back every monster it reaches as it expands.
    public class ExperimentalRadarScanner : ExperimentalEquipment
    {
        /// <summary>
        /// Speed and range together set the lifetime: 200 / 80 gives 2.5 seconds for both the
        /// visuals and the damage sphere.
        /// </summary>
        private const float ScannerWaveSpeed = 80f;
        private const float ScannerWaveRadius = 200f;
        private const float ScannerWaveDamage = 25f;
        /// <summary>
        /// With 24 copies, each is turned 15 degrees from the last: 0, 15, and so on up to 345.
        /// </summary>
        private const int WaveEffects = 24; // the ring the effect is spawned in, everywhere
        private static AsyncOperationHandle<GameObject> WaveEffect;

        public override EquipmentDef EquipmentDef => RoR2Content.Equipment.Scanner;

        public override float CooldownScale => 0.25f;

        public override string PopupDescription => "Sends out a shockwave instead of scanning, which hurts, stuns and knocks back monsters.";

        public override void Preload()
        {
            WaveEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherSunderWave.prefab");
        }

        public override bool Fire(EquipmentSlot slot)
        {
            // Nothing moves this new object, so it sits at the world origin, and Start falls back
            // to that spot when the slot has no body.
            new GameObject("RandomEventsScannerWave").AddComponent<ScannerWave>().attacker = slot.characterBody;
            return true;
        }

        public class ScannerWave : MonoBehaviour
        {
            public CharacterBody attacker;
            private readonly HashSet<CharacterBody> hit = new HashSet<CharacterBody>();
            private Vector3 origin;
            private float radius;

            private void Start()
            {
                // The wave is measured from the user; the visible rings start on the ground below it.
                origin = attacker != null ? attacker.corePosition : transform.position;
                // Only world geometry within 50 units below counts; with none, the rings start at
                // the user's core position.
                Vector3 landing = Physics.Raycast(origin, Vector3.down, out RaycastHit ground, 50f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? ground.point : origin;
                // A ring of shockwave effects in every direction.
                for (int i = 0; i < WaveEffects; i++)
                {
                    SpawnWave(landing, Quaternion.Euler(0f, 360f * i / WaveEffects, 0f));
                }
            }

            private void SpawnWave(Vector3 position, Quaternion rotation)
            {
                GameObject wave = Instantiate(WaveEffect.WaitForCompletion(), position, rotation);
                // Only the visuals are kept: the projectile's own hit check and damage are switched off.
                if (wave.TryGetComponent(out ProjectileOverlapAttack overlap))
                {
                    overlap.enabled = false;
                }
                if (wave.TryGetComponent(out ProjectileDamage damage))
                {
                    damage.damage = 0f;
                }
                if (wave.TryGetComponent(out ProjectileCharacterController controller))
                {
                    controller.velocity = ScannerWaveSpeed;
                    // The visual dies when it has travelled the range, so it stops where the
                    // damage sphere stops.
                    controller.lifetime = ScannerWaveRadius / ScannerWaveSpeed;
                }
                if (wave.TryGetComponent(out ProjectileController projectileController))
                {
                    if (attacker != null)
                    {
                        projectileController.owner = attacker.gameObject;
                    }
                }
                if (wave.TryGetComponent(out TeamFilter teamFilter) && attacker != null)
                {
                    teamFilter.teamIndex = attacker.teamComponent.teamIndex;
                }
                NetworkServer.Spawn(wave);
            }

            private void FixedUpdate()
            {
                // Damage, crit and team are all read from the attacker, so the wave ends as soon
                // as that body is gone.
                if (!NetworkServer.active || attacker == null)
                {
                    Destroy(gameObject);
                    return;
                }
                // At a 0.02 second step the sphere grows 1.6 units per step and reaches 200 in
                // about 125 steps.
                radius += ScannerWaveSpeed * Time.fixedDeltaTime;
                foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
                {
                    // The hit set makes each body take the wave once, though it stays inside the
                    // sphere on every later step.
                    if (body == null || hit.Contains(body) || body.healthComponent == null || !body.healthComponent.alive
                        || body.teamComponent.teamIndex == attacker.teamComponent.teamIndex || body.teamComponent.teamIndex == TeamIndex.Neutral)
                    {
                        continue;
                    }
                    Vector3 offset = body.corePosition - origin;
                    // The check uses full 3D distance from the user's core, not the ground point,
                    // so monsters above or below are reached too.
                    if (offset.sqrMagnitude > radius * radius)
                    {
                        continue;
                    }
                    hit.Add(body);
                    // Flattened so the push is outward along the ground; for a body straight above
                    // or below, this is the zero vector and only the upward part is left.
                    Vector3 direction = new Vector3(offset.x, 0f, offset.z).normalized;
                    // Mass defaults to 100 and is capped at 1000 in the force. For example, mass
                    // 100 gives 6000 outward and 3000 upward.
                    float mass = body.characterMotor != null ? body.characterMotor.mass : (body.rigidbody != null ? body.rigidbody.mass : 100f);
                    body.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = attacker.gameObject,
                        damage = attacker.damage * ScannerWaveDamage,
                        crit = attacker.RollCrit(),
                        position = body.corePosition,
                        force = (direction * 60f + Vector3.up * 30f) * Mathf.Min(mass, 1000f),
                        damageType = new DamageTypeCombo(DamageType.Shock5s, DamageTypeExtended.Generic, DamageSource.Equipment),
                        procCoefficient = 1f,
                        damageColorIndex = DamageColorIndex.Bleed
                    });
                }
                if (radius >= ScannerWaveRadius)
                {
                    Destroy(gameObject);
                }
            }
        }
    }
}
