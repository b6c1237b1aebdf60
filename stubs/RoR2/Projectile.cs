// Stand-in for the game's projectiles (RoR2.Projectile), beside the parts in Effects.cs: an
// impact explosion goes off at the end of its lifetime, when it touches an enemy or goes below the
// floor, or when told to, and blasts with the projectile's damage (through DetonateServer's hook);
// an overlap attack hits each enemy it touches once until it is reset; a projectile that steers
// toward a target turns to its target component's target.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.Projectile
{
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

    // A lifetime of 0 is no timer.
    public class ProjectileImpactExplosion : ProjectileExplosion
    {
        public float lifetime;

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
            bool touchesEnemy = CharacterBody.readOnlyInstancesList.Any(body => body && body.teamComponent.teamIndex != team && body.healthComponent.alive && (body.corePosition - transform.position).magnitude <= body.radius + 0.5f);
            if (lifetime > 0f && age >= lifetime || transform.position.y < 0f || touchesEnemy)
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

    // Turns the projectile to its target component's target, if it has one.
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        private void FixedUpdate()
        {
            Transform target = TryGetComponent(out ProjectileTargetComponent targetComponent) ? targetComponent.target : null;
            if (target)
            {
                transform.rotation = Util.QuaternionSafeLookRotation(target.position - transform.position);
            }
        }
    }

    /// <summary>
    /// This stub keeps only the fields and never moves the projectile, unlike the game's
    /// controller, which moves it at this velocity for its lifetime.
    /// </summary>
    public class ProjectileCharacterController : MonoBehaviour
    {
        public float velocity;
        public float lifetime;
    }

    public class DeathProjectile : MonoBehaviour
    {
    }

    /// <summary>
    /// This stub's body is empty, so nothing flies out and comes back as the game's boomerang does.
    /// </summary>
    public class BoomerangProjectile : MonoBehaviour
    {
    }
}
