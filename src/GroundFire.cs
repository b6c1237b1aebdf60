/*
 * Runs a burning area. Start spawns ignition and fireball effects, a harmless sun above the center
 * and a fixed set of fire objects, all tracked in one list. Center, team and the timings must be
 * set before Start runs. On the server, FixedUpdate ages the area and releases the sun after
 * sunDuration. It drops a fireball effect every two seconds and destroys the object after
 * duration. OnDestroy then releases the sun and destroys the tracked fires.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Random = System.Random;

namespace RandomEvents {
    public class GroundFire : MonoBehaviour {
        public Vector3 center;
        public TeamIndex teamIndex;
        public float radius = 12f;
        public float duration = 10f;
        public float sunHeight = 4f;
        public float sunDuration = 5f;
        const float FireballInterval = 2f;
        const int FirePools = 10;
        const int OilPuddles = 2;

        /// <summary>
        /// One pool sits at the center, 10 pools within 0.85 of radius (10.2 units at radius 12)
        /// and 2 oil puddles within 0.7 of radius (8.4), each dropped to ground.
        /// </summary>
        readonly List<GameObject> fires = new List<GameObject>();
        GenericOwnership sun;
        float age;
        float fireballTimer;

        void Start() {
            FireEffects.SpawnEffect(FireEffects.Ignition, center, radius);
            FireEffects.SpawnEffect(FireEffects.Fireball, center, radius * 0.5f);
            sun = FireEffects.SpawnSun(center + Vector3.up * sunHeight, teamIndex);
            fires.Add(FireEffects.SpawnFire(FireEffects.FirePool, center, null, teamIndex));
            for (int i = 0; i < FirePools; ++i) {
                fires.Add(FireEffects.SpawnFire(FireEffects.FirePool, FireEffects.OnGround(center + FireEffects.RandomHorizontal(radius * 0.85f)), null, teamIndex));
            }
            for (int i = 0; i < OilPuddles; ++i) {
                fires.Add(FireEffects.SpawnFire(FireEffects.BurningOil, FireEffects.OnGround(center + FireEffects.RandomHorizontal(radius * 0.7f)), null, teamIndex));
            }
        }

        void FixedUpdate() {
            if (!NetworkServer.active) return;
            age += Time.fixedDeltaTime;
            if (age >= sunDuration) PutOutSun();
            fireballTimer -= Time.fixedDeltaTime;
            // fireballTimer starts at 0, so the first fireball appears on the first server tick.
            if (fireballTimer <= 0f) {
                fireballTimer = FireballInterval;
                FireEffects.SpawnEffect(FireEffects.Fireball, FireEffects.OnGround(center + FireEffects.RandomHorizontal(radius)), 4f);
            }
            // Cleanup of the sun and fires happens in OnDestroy.
            if (age >= duration) Destroy(gameObject);
        }

        void PutOutSun() {
            // Clearing the field makes repeated calls from FixedUpdate and OnDestroy no-ops.
            if (sun != null) sun.ownerObject = null;
            sun = null;
        }

        void OnDestroy() {
            PutOutSun();
            foreach (var fire in fires) {
                if (fire != null) Destroy(fire);
            }
            fires.Clear();
        }
    }
}
