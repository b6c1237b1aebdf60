// Stand-in for the game's objects in the world: the layers rays are cast against, team filters,
// ownership, the Grandparent's sun (it burns the bodies of other teams in its reach until it has no
// owner), oil puddles, and the parts that the placeholder prefabs of some asset paths carry.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 22 };
        public static readonly LayerIndex noCollision = new LayerIndex { intVal = 20 };

        public int intVal;

        public LayerMask mask => 1 << intVal;
    }

    public class TeamFilter : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public class GenericOwnership : MonoBehaviour
    {
        public GameObject ownerObject;
    }

    public class ApplyTorqueOnStart : MonoBehaviour
    {
    }

    public class DestroyOnTimer : MonoBehaviour
    {
    }

    public class OilController : MonoBehaviour
    {
    }

    public class GrandParentSunController : MonoBehaviour
    {
        public GameObject buffApplyEffect;
        public float cycleInterval = 1f;
        public float maxDistance = 100f;
        public float burnDamage = 10f;

        private float cycleTimer;

        private void FixedUpdate() => On.RoR2.GrandParentSunController.serverFixedUpdate.Chain<On.RoR2.GrandParentSunController.orig_ServerFixedUpdate>(ServerFixedUpdate, (hook, next) => self => hook(next, self))(this);

        // A sun whose owner is gone goes out; else each cycle it burns the bodies of other teams
        // within reach.
        private static void ServerFixedUpdate(GrandParentSunController self)
        {
            GenericOwnership ownership = self.GetComponent<GenericOwnership>();
            if (ownership && !ownership.ownerObject)
            {
                Destroy(self.gameObject);
                return;
            }
            self.cycleTimer -= Time.fixedDeltaTime;
            if (self.cycleTimer > 0f)
            {
                return;
            }
            self.cycleTimer = self.cycleInterval;
            TeamFilter team = self.GetComponent<TeamFilter>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body && body.healthComponent.alive && (!team || body.teamComponent.teamIndex != team.teamIndex) && Vector3.Distance(body.corePosition, self.transform.position) <= self.maxDistance)
                {
                    body.healthComponent.TakeDamage(new DamageInfo { damage = self.burnDamage, inflictor = self.gameObject, position = body.corePosition });
                }
            }
        }
    }

    // The parts a placeholder prefab gets, by its file name, where the plug-in reaches for them.
    internal static class GamePrefabs
    {
        // A projectile that flies and explodes, or with an overlap attack instead, one that hurts
        // what it passes through.
        private static Action<GameObject> Projectile(bool overlap) => prefab =>
        {
            prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            prefab.AddComponent<Projectile.ProjectileController>();
            prefab.AddComponent<Projectile.ProjectileDamage>();
            prefab.AddComponent<TeamFilter>();
            prefab.AddComponent<Rigidbody>().useGravity = false;
            prefab.AddComponent<Projectile.ProjectileSimple>();
            if (overlap)
            {
                prefab.AddComponent<Projectile.ProjectileOverlapAttack>();
                prefab.AddComponent<Projectile.BoomerangProjectile>();
            }
            else
            {
                prefab.AddComponent<Projectile.ProjectileImpactExplosion>();
            }
        };

        private static readonly Dictionary<string, Action<GameObject>> parts = new Dictionary<string, Action<GameObject>>
        {
            ["BeamSphere"] = Projectile(false),
            ["ElectricOrbProjectile"] = Projectile(false),
            ["MolotovSingleProjectile"] = prefab =>
            {
                Projectile(false)(prefab);
                prefab.GetComponent<Rigidbody>().useGravity = true;
            },
            ["PoisonOrbProjectile"] = Projectile(false),
            ["VoidJailerDeathBombProjectile"] = prefab =>
            {
                Projectile(false)(prefab);
                prefab.AddComponent<Projectile.ProjectileSphereTargetFinder>();
                prefab.AddComponent<Projectile.ProjectileTargetComponent>();
            },
            ["VoidJailerDeathBombProjectileStill"] = Projectile(false),
            ["Sawmerang"] = Projectile(true),
            ["GrandParentSun"] = prefab =>
            {
                prefab.AddComponent<GrandParentSunController>().buffApplyEffect = GameObject.CreatePrefab("GrandParentSunBuffApply");
                prefab.AddComponent<GenericOwnership>();
                prefab.AddComponent<TeamFilter>();
            },
            ["MolotovProjectileDotZone"] = prefab =>
            {
                prefab.AddComponent<Projectile.ProjectileController>();
                prefab.AddComponent<Projectile.ProjectileDamage>().damage = 1f;
                prefab.AddComponent<Projectile.ProjectileDotZone>();
                prefab.AddComponent<TeamFilter>();
            },
        };

        internal static void Fill(GameObject prefab)
        {
            if (parts.TryGetValue(prefab.name, out Action<GameObject> fill))
            {
                fill(prefab);
            }
        }
    }
}
