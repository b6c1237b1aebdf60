// Stand-in for the game's health and damage: HealthComponent takes damage (barrier, then shield,
// then health, through the TakeDamage hook), heals, pushes its body, and kills it at zero;
// GlobalEventManager tells the listeners of each hit, each death and each landing.
using System;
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
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;
        public GameObject lastHitAttacker { get; private set; }
        public bool godMode;
        public bool destroyModelOnDeath;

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

        public float Networkbarrier
        {
            get => barrier;
            set => barrier = value;
        }

        public bool NetworkdestroyModelOnDeath
        {
            get => destroyModelOnDeath;
            set => destroyModelOnDeath = value;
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

        // Kills at once, past every hook, credited to the killer.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null)
        {
            ApplyDamage(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = combinedHealth, procCoefficient = 0f });
        }

        // Each decay item stack takes a second off the time in which health decays to nothing.
        private void FixedUpdate()
        {
            int decay = body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.HealthDecay) : 0;
            if (decay > 0 && alive && !godMode)
            {
                float loss = fullHealth / decay * Time.fixedDeltaTime;
                if (loss < health)
                {
                    health -= loss;
                }
                else
                {
                    ApplyDamage(new DamageInfo { damage = health, procCoefficient = 0f });
                }
            }
        }

        // A hit's force pushes the body through its motor, the less the heavier it is.
        private void ApplyDamage(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected || godMode)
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
            if (body.characterMotor)
            {
                body.characterMotor.velocity += damageInfo.force / Mathf.Max(1f, body.characterMotor.mass);
            }
            var report = new DamageReport(damageInfo, this, fromBarrier + fromShield + fromHealth);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive)
            {
                GlobalEventManager.ServerCharacterDeath(report);
                if (body.master)
                {
                    body.master.OnBodyDeath(report.attackerBody);
                }
                if (TryGetComponent(out CharacterDeathBehavior death))
                {
                    death.OnDeath();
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
        BypassBlock = 2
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
