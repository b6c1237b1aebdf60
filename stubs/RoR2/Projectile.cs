// Stand-in for the game's projectiles (RoR2.Projectile): a projectile flies forward at its speed,
// turning toward the target of its target component when it has one; an impact explosion goes off
// at the end of its lifetime or when it reaches the floor or an enemy, and blasts with the
// projectile's damage; an overlap attack hits each enemy it touches once until it is reset.
// ProjectileManager fires a projectile from a prefab.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.Projectile
{
    // A rigidbody gets the speed once, at the start, and then flies on its own (falling if it uses
    // gravity); a target makes it turn and go on at the speed toward it.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;

        private void Start()
        {
            if (TryGetComponent(out Rigidbody rigidbody))
            {
                rigidbody.velocity = transform.forward * desiredForwardSpeed;
            }
        }

        private void FixedUpdate()
        {
            Transform target = TryGetComponent(out ProjectileTargetComponent targetComponent) ? targetComponent.target : null;
            bool hasRigidbody = TryGetComponent(out Rigidbody rigidbody);
            if (target)
            {
                transform.rotation = Util.QuaternionSafeLookRotation(target.position - transform.position);
                if (hasRigidbody)
                {
                    rigidbody.velocity = transform.forward * desiredForwardSpeed;
                }
            }
            if (!hasRigidbody)
            {
                transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            }
        }
    }

    public class ProjectileExplosion : MonoBehaviour
    {
        public float blastRadius = 5f;
        public AttackerFiltering blastAttackerFiltering;

        public ProjectileController projectileController => GetComponent<ProjectileController>();

        public void DetonateServer() => On.RoR2.Projectile.ProjectileExplosion.detonateServer.Chain<On.RoR2.Projectile.ProjectileExplosion.orig_DetonateServer>(Blast, (hook, next) => self => hook(next, self))(this);

        private static void Blast(ProjectileExplosion self)
        {
            GameObject owner = self.projectileController ? self.projectileController.owner : null;
            ProjectileDamage damage = self.GetComponent<ProjectileDamage>();
            new BlastAttack
            {
                attacker = owner,
                inflictor = self.gameObject,
                teamIndex = self.TryGetComponent(out TeamFilter team) ? team.teamIndex : TeamIndex.None,
                position = self.transform.position,
                radius = self.blastRadius,
                baseDamage = damage ? damage.damage : 0f,
                crit = damage && damage.crit,
                procCoefficient = 1f,
                attackerFiltering = self.blastAttackerFiltering,
                damageType = damage ? damage.damageType : default
            }.Fire();
        }
    }

    public class ProjectileImpactExplosion : ProjectileExplosion
    {
        public float lifetime = 5f;

        private float age;
        private bool detonated;

        public void Detonate()
        {
            if (detonated)
            {
                return;
            }
            detonated = true;
            DetonateServer();
            Destroy(gameObject);
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            TeamIndex team = TryGetComponent(out TeamFilter filter) ? filter.teamIndex : TeamIndex.None;
            bool touchesEnemy = CharacterBody.readOnlyInstancesList.Any(body => body && body.teamComponent.teamIndex != team && body.healthComponent.alive && (body.corePosition - transform.position).magnitude <= body.radius);
            if (age >= lifetime || transform.position.y <= 0f || touchesEnemy)
            {
                Detonate();
            }
        }
    }

    public class ProjectileOverlapAttack : MonoBehaviour
    {
        public float radius = 2f;

        private readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();

        public void ResetOverlapAttack() => hit.Clear();

        private void FixedUpdate()
        {
            GameObject owner = TryGetComponent(out ProjectileController controller) ? controller.owner : null;
            TeamIndex team = TryGetComponent(out TeamFilter filter) ? filter.teamIndex : TeamIndex.None;
            ProjectileDamage damage = GetComponent<ProjectileDamage>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body && body.teamComponent.teamIndex != team && body.healthComponent.alive && (body.corePosition - transform.position).magnitude <= radius + body.radius && hit.Add(body.healthComponent))
                {
                    var damageInfo = new DamageInfo { attacker = owner, inflictor = gameObject, damage = damage ? damage.damage : 0f, crit = damage && damage.crit, position = body.corePosition, damageType = damage ? damage.damageType : default };
                    body.healthComponent.TakeDamage(damageInfo);
                    GlobalEventManager.instance.OnHitEnemy(damageInfo, body.gameObject);
                }
            }
        }
    }

    public class ProjectileCharacterController : MonoBehaviour
    {
        public float velocity;
        public float lifetime;
    }

    public class DeathProjectile : MonoBehaviour
    {
    }

    public class BoomerangProjectile : MonoBehaviour
    {
    }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public GameObject owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage;
        public float force;
        public bool crit;
        public bool useSpeedOverride;
        public float speedOverride;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();

        public void FireProjectile(FireProjectileInfo info) => FireProjectileWithoutDamageType(info.projectilePrefab, info.position, info.rotation, info.owner, info.damage, info.force, info.crit, DamageColorIndex.Default, null, info.useSpeedOverride ? info.speedOverride : -1f);

        public void FireProjectileWithoutDamageType(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f)
        {
            On.RoR2.Projectile.ProjectileManager.fireProjectileWithoutDamageType.Chain<On.RoR2.Projectile.ProjectileManager.orig_FireProjectileWithoutDamageType>(Fire, (hook, next) => (self, a, b, c, d, e, f, g, h, i, j) => hook(next, self, a, b, c, d, e, f, g, h, i, j))(this, prefab, position, rotation, owner, damage, force, crit, damageColorIndex, target, speedOverride);
        }

        private static void Fire(ProjectileManager self, GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit, DamageColorIndex damageColorIndex, GameObject target, float speedOverride)
        {
            GameObject projectile = Object.Instantiate(prefab, position, rotation);
            if (projectile.TryGetComponent(out ProjectileController controller))
            {
                controller.owner = owner;
            }
            if (projectile.TryGetComponent(out TeamFilter team) && owner && owner.TryGetComponent(out TeamComponent ownerTeam))
            {
                team.teamIndex = ownerTeam.teamIndex;
            }
            if (projectile.TryGetComponent(out ProjectileDamage projectileDamage))
            {
                projectileDamage.damage = damage;
                projectileDamage.force = force;
                projectileDamage.crit = crit;
                projectileDamage.damageColorIndex = damageColorIndex;
            }
            if (speedOverride >= 0f && projectile.TryGetComponent(out ProjectileSimple simple))
            {
                simple.desiredForwardSpeed = speedOverride;
            }
        }
    }
}
