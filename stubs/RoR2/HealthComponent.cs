// Stand-in for the game's health and damage: HealthComponent takes damage (barrier, then shield,
// then health, through the TakeDamage hook), heals, pushes its body, and kills it at zero;
// GlobalEventManager tells the listeners of each hit, each death and each landing; a BulletAttack
// hits the nearest enemy along each bullet's line.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield;
        public float barrier;

        public CharacterBody body { get; private set; }
        public float fullHealth => body.maxHealth;
        public float fullShield => body.maxShield;
        public float combinedHealth => health + shield + barrier;
        public float fullCombinedHealth => fullHealth + fullShield;
        public bool alive => health > 0f;
        public GameObject lastHitAttacker { get; private set; }

        public float Networkhealth
        {
            get => health;
            set => health = value;
        }

        public float Networkshield
        {
            get => shield;
            set => shield = value;
        }

        private void Awake() => body = GetComponent<CharacterBody>();

        public void RechargeShieldFull() => shield = fullShield;

        // Returns how much was healed; the dead and full health heal nothing.
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f)
            {
                return 0f;
            }
            float healed = Mathf.Min(amount, fullHealth - health);
            health += healed;
            return healed;
        }

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.takeDamage.Chain<On.RoR2.HealthComponent.orig_TakeDamage>((self, info) => self.ApplyDamage(info), (hook, next) => (self, info) => hook(next, self, info))(this, damageInfo);

        // A push moves the body through its motor; a body without one stays put.
        public void TakeDamageForce(PhysForceInfo info)
        {
            if (body.characterMotor)
            {
                body.characterMotor.velocity += info.force;
            }
        }

        private void ApplyDamage(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected)
            {
                return;
            }
            lastHitAttacker = damageInfo.attacker;
            float remaining = damageInfo.damage;
            float fromBarrier = Mathf.Min(barrier, remaining);
            barrier -= fromBarrier;
            remaining -= fromBarrier;
            float fromShield = Mathf.Min(shield, remaining);
            shield -= fromShield;
            remaining -= fromShield;
            float fromHealth = Mathf.Min(health, remaining);
            health -= fromHealth;
            var report = new DamageReport(damageInfo, this, fromBarrier + fromShield + fromHealth);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                GlobalEventManager.ServerCharacterDeath(report);
                if (body.master)
                {
                    body.master.OnBodyDeath();
                }
                Destroy(gameObject);
            }
        }
    }

    public struct ProcChainMask
    {
        public uint mask;
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool massIsOne;
        public bool ignoreGroundStick;
        public bool respectKnockupImmune;

        public static PhysForceInfo Create() => new PhysForceInfo();
    }

    [Flags]
    public enum DamageType : ulong
    {
        Generic = 0,
        BypassArmor = 1,
        BypassBlock = 2,
        VoidDeath = 4
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public enum DamageColorIndex
    {
        Default,
        Item
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        public bool crit;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public bool rejected;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    // A hitscan attack of one or more bullets.
    public class BulletAttack
    {
        private const float MaxDistance = 200f;
        private const float Radius = 1f;

        public GameObject owner;
        public Vector3 origin;
        public Vector3 aimVector;
        public float damage;
        public float force;
        public bool isCrit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public uint bulletCount = 1;

        public class FireArgs
        {
            public List<RaycastHit> precollectedRaycasts;
        }

        public void Fire() => Fire(new FireArgs());

        private void Fire(FireArgs args) => On.RoR2.BulletAttack.fire_FireArgs.Chain<On.RoR2.BulletAttack.orig_Fire_FireArgs>(FireBullets, (hook, next) => (self, a) => hook(next, self, a))(this, args);

        // Each bullet hits the nearest living body of another team within a metre of its line.
        private static void FireBullets(BulletAttack self, FireArgs args)
        {
            Vector3 direction = self.aimVector.normalized;
            TeamIndex team = TeamComponent.GetObjectTeam(self.owner);
            for (uint i = 0; i < self.bulletCount; i++)
            {
                CharacterBody target = CharacterBody.readOnlyInstancesList
                    .Where(body => body && body.healthComponent.alive && body.teamComponent.teamIndex != team)
                    .Select(body => (body, along: Vector3.Dot(body.corePosition - self.origin, direction)))
                    .Where(hit => hit.along >= 0f && hit.along <= MaxDistance && Vector3.Distance(self.origin + direction * hit.along, hit.body.corePosition) <= Radius)
                    .OrderBy(hit => hit.along)
                    .Select(hit => hit.body)
                    .FirstOrDefault();
                if (target)
                {
                    target.healthComponent.TakeDamage(new DamageInfo { attacker = self.owner, damage = self.damage, crit = self.isCrit, position = target.corePosition, force = direction * self.force, damageType = self.damageType, damageColorIndex = self.damageColorIndex });
                }
            }
        }
    }

    public class DamageReport
    {
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
            victimBody = victim.body;
            victimMaster = victimBody.master;
            victimTeamIndex = victimBody.teamComponent.teamIndex;
        }

        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly float damageDealt;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
    }

    public class GlobalEventManager
    {
        public static GlobalEventManager instance { get; } = new GlobalEventManager();

        // A body has landed; the game's own landing rules are not rebuilt, so only hooks act.
        public void OnCharacterHitGroundServer(CharacterBody body, CharacterMotor.HitGroundInfo hitGroundInfo) => On.RoR2.GlobalEventManager.onCharacterHitGroundServer.Chain<On.RoR2.GlobalEventManager.orig_OnCharacterHitGroundServer>((self, b, info) => { }, (hook, next) => (self, b, info) => hook(next, self, b, info))(this, body, hitGroundInfo);

        // Assets the game loads at start; the wisp soul is not among the stand-in's bodies.
        public static class CommonAssets
        {
            public static CharacterMaster wispSoulMasterPrefabMasterComponent;
        }

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onCharacterDeathServer;

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);

        internal static void ServerCharacterDeath(DamageReport report)
        {
            onCharacterDeathServer?.Invoke(report);
            onCharacterDeathGlobal?.Invoke(report);
        }
    }
}
