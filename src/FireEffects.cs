/*
 * Shared helpers for fire visuals. Preload loads five prefabs, and the spawn helpers block on
 * those handles, so it must run first. SpawnFire creates fire objects with their damage parts
 * disabled and zeroed. SpawnSun creates a Grandparent sun marked with HarmlessSun. Hook swaps the
 * sun's server update for marked suns only: each cycle interval they play the buff-apply effect on
 * nearby players in line of sight. Unmarked suns keep their normal behaviour.
 */
using System;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using static UnityEngine.AddressableAssets.Addressables;

namespace RandomEvents {
    public static class FireEffects {
        public static AsyncOperationHandle<GameObject> FirePool;
        public static AsyncOperationHandle<GameObject> BurningOil;
        public static AsyncOperationHandle<GameObject> Ignition;
        public static AsyncOperationHandle<GameObject> Fireball;
        public static AsyncOperationHandle<GameObject> Sun;
        static bool hooked;

        public static void Preload() {
            // A valid FirePool handle means the loads were already started, so repeated calls do
            // not load again.
            if (FirePool.IsValid()) return;
            FirePool = LoadAssetAsync<GameObject>("RoR2/DLC1/Molotov/MolotovProjectileDotZone.prefab");
            BurningOil = LoadAssetAsync<GameObject>("RoR2/DLC2/Chef/ChefImpactOilBoosted.prefab");
            Ignition = LoadAssetAsync<GameObject>("RoR2/DLC1/Molotov/MolotovClusterIgniteExplosionVFX.prefab");
            Fireball = LoadAssetAsync<GameObject>("RoR2/DLC2/Chef/BoostedSearFireballProjectileExplosionVFX.prefab");
            Sun = LoadAssetAsync<GameObject>("RoR2/Base/Grandparent/GrandParentSun.prefab");
        }

        public static void Hook() {
            // Keeps repeated Hook calls from subscribing the handler more than once.
            if (hooked) return;
            hooked = true;
            On.RoR2.GrandParentSunController.ServerFixedUpdate += GrandParentSunController_ServerFixedUpdate;
        }

        static void GrandParentSunController_ServerFixedUpdate(On.RoR2.GrandParentSunController.orig_ServerFixedUpdate orig, GrandParentSunController self) {
            if (!self.TryGetComponent<HarmlessSun>(out var harmless)) {
                orig(self);
                return;
            }
            harmless.burstTimer -= Time.fixedDeltaTime;
            // burstTimer starts at 0, so the first tick plays the effect and later ones wait a
            // full cycleInterval.
            if (harmless.burstTimer > 0f || self.buffApplyEffect == null) return;
            harmless.burstTimer = self.cycleInterval;
            var origin = self.transform.position;
            foreach (var body in Helper.GetLivingPlayerBodies()) {
                var position = body.corePosition;
                // Skips players without a main hurtbox, players beyond maxDistance, and players
                // with world geometry between them and the sun.
                if (body.mainHurtBox == null || (position - origin).sqrMagnitude > self.maxDistance * self.maxDistance
                    || Physics.Linecast(origin, position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                var effect = new EffectData {
                    origin = position,
                    rotation = Util.QuaternionSafeLookRotation(origin - position),
                    scale = body.bestFitRadius
                };
                effect.SetHurtBoxReference(body.mainHurtBox);
                EffectManager.SpawnEffect(self.buffApplyEffect, effect, transmit: true);
            }
        }

        /// <summary>
        /// Blocks until the prefab is loaded, then transmits the effect to clients.
        /// </summary>
        public static void SpawnEffect(AsyncOperationHandle<GameObject> effect, Vector3 position, float scale) {
            EffectManager.SpawnEffect(effect.WaitForCompletion(), new EffectData { origin = position, scale = scale }, transmit: true);
        }

        public static GameObject SpawnFire(AsyncOperationHandle<GameObject> prefab, Vector3 position, GameObject owner, TeamIndex teamIndex) {
            var fire = UnityEngine.Object.Instantiate(prefab.WaitForCompletion(), position, Quaternion.identity);
            // Oil, damage zones and overlap attacks are disabled and damage zeroed, so the object
            // only shows fire.
            if (fire.TryGetComponent<OilController>(out var oil)) oil.enabled = false;
            foreach (var behaviour in new Behaviour[] { fire.GetComponent<ProjectileDotZone>(), fire.GetComponent<ProjectileOverlapAttack>() }) {
                if (behaviour != null) behaviour.enabled = false;
            }
            if (fire.TryGetComponent<ProjectileDamage>(out var damage)) damage.damage = 0f;
            // The prefab's own owner is kept when no owner is passed.
            if (fire.TryGetComponent<ProjectileController>(out var controller) && owner != null) controller.owner = owner;
            if (fire.TryGetComponent<TeamFilter>(out var team)) team.teamIndex = teamIndex;
            NetworkServer.Spawn(fire);
            return fire;
        }

        public static GenericOwnership SpawnSun(Vector3 position, TeamIndex teamIndex) {
            var sun = UnityEngine.Object.Instantiate(Sun.WaitForCompletion(), position, Quaternion.identity);
            sun.AddComponent<HarmlessSun>();
            if (sun.TryGetComponent<TeamFilter>(out var team)) team.teamIndex = teamIndex;
            NetworkServer.Spawn(sun);
            var ownership = sun.GetComponent<GenericOwnership>();
            // The sun is made its own owner. Returns null when the prefab has no GenericOwnership.
            if (ownership != null) ownership.ownerObject = sun;
            return ownership;
        }

        public static Vector3 RandomHorizontal(float radius) {
            // A uniform point in a flat disc around the origin; radius 10 gives x and z offsets
            // within 10 units and y 0.
            var circle = UnityEngine.Random.insideUnitCircle * radius;
            return new Vector3(circle.x, 0f, circle.y);
        }

        public static Vector3 OnGround(Vector3 position) {
            // Casts from 5 units above, 15 units down, so ground up to 10 units below is found;
            // with no hit the position is returned unchanged.
            return Physics.Raycast(position + Vector3.up * 5f, Vector3.down, out var hit, 15f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? hit.point : position;
        }

        class HarmlessSun : MonoBehaviour {
            /// <summary>
            /// Seconds left until the next effect burst; counted down by the hooked sun update.
            /// </summary>
            public float burstTimer;
        }
    }
}
