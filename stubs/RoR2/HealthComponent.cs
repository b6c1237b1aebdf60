// Stand-in for the game's health and damage: HealthComponent takes damage (barrier, then shield,
// then health, through the TakeDamage hook), heals, gains barrier, pushes its body, and kills it
// at zero; a hit that leaves less than a quarter of the health breaks a Delicate Watch, and the
// victim's SetStateOnHurt reacts to it. GlobalEventManager tells the listeners of each hit, each
// death and each landing. DamageTypeCombo holds a hit's damage types and the skill it came from.
using System;
using UnityEngine;

namespace RoR2
{
    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield;
        public float barrier;

        // The counts of the items a hit reads.
        public struct ItemCounts
        {
            public int goldOnHurt;
        }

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
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) => On.RoR2.HealthComponent.heal.Chain<On.RoR2.HealthComponent.orig_Heal>(HealPlain, (hook, next) => (self, a, p, n) => hook(next, self, a, p, n))(this, amount, procChainMask, nonRegen);

        private static float HealPlain(HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
        {
            if (!self.alive || amount <= 0f)
            {
                return 0f;
            }
            float healed = Mathf.Min(amount, self.fullHealth - self.health);
            self.health += healed;
            return healed;
        }

        // Barrier reaches the full combined health at most.
        public void AddBarrier(float value) => On.RoR2.HealthComponent.addBarrier.Chain<On.RoR2.HealthComponent.orig_AddBarrier>((self, v) =>
        {
            if (self.alive)
            {
                self.barrier = Mathf.Clamp(self.barrier + v, 0f, self.fullCombinedHealth);
            }
        }, (hook, next) => (self, v) => hook(next, self, v))(this, value);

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
            if (TryGetComponent(out SetStateOnHurt setStateOnHurt))
            {
                setStateOnHurt.OnTakeDamageServer(report);
            }
            if (alive && health < fullHealth / 4f && body.inventory)
            {
                var breaking = new Inventory.ItemTransformation { originalItemIndex = DLC1Content.Items.FragileDamageBonus.itemIndex, newItemIndex = DLC1Content.Items.FragileDamageBonusConsumed.itemIndex };
                breaking.TryTransform(body.inventory, out _);
            }
            if (!alive)
            {
                GlobalEventManager.ServerCharacterDeath(report);
                Artifacts.SacrificeArtifactManager.OnServerCharacterDeath(report);
                if (TryGetComponent(out EntityStateMachine machine))
                {
                    machine.EnterDeathState();
                }
                if (body.master)
                {
                    body.master.OnBodyDeath(body);
                }
                Destroy(gameObject);
            }
        }
    }

    [Flags]
    public enum DamageType : ulong
    {
        Generic = 0,
        BypassArmor = 1,
        BypassBlock = 2,
        Stun1s = 4,
        Shock5s = 8
    }

    // The skill a hit came from; none marks item and other damage.
    [Flags]
    public enum DamageSource
    {
        NoneSpecified = 0,
        Primary = 1,
        Secondary = 2,
        Utility = 4,
        Special = 8,
        SkillMask = Primary | Secondary | Utility | Special
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };

        public static DamageTypeCombo operator &(DamageTypeCombo combo, DamageType type) => new DamageTypeCombo { damageType = combo.damageType & type, damageSource = combo.damageSource };

        public static explicit operator ulong(DamageTypeCombo combo) => (ulong)combo.damageType;
    }

    public static class DotController
    {
        public enum DotIndex
        {
            None = -1,
            Bleed,
            Burn,
            Poison,
            Blight,
            SuperBleed
        }
    }

    // How a body reacts to hits: a stun, freeze or shock takes control away for a while, and a hit
    // that stuns says so in its damage type. Only bodies that can be stunned are.
    public class SetStateOnHurt : MonoBehaviour
    {
        public bool canBeStunned = true;

        // The state a hit put the body in, and until when.
        public string hurtState;
        public float hurtStateEnd;

        public void OnTakeDamageServer(DamageReport damageReport) => On.RoR2.SetStateOnHurt.onTakeDamageServer.Chain<On.RoR2.SetStateOnHurt.orig_OnTakeDamageServer>((self, report) =>
        {
            if ((report.damageInfo.damageType.damageType & DamageType.Shock5s) != 0)
            {
                self.SetShock(5f * report.damageInfo.procCoefficient);
            }
            else if ((report.damageInfo.damageType.damageType & DamageType.Stun1s) != 0 && self.canBeStunned)
            {
                self.SetStun(report.damageInfo.procCoefficient);
            }
        }, (hook, next) => (self, report) => hook(next, self, report))(this, damageReport);

        public void SetStun(float duration) => On.RoR2.SetStateOnHurt.setStun.Chain<On.RoR2.SetStateOnHurt.orig_SetStun>((self, d) => self.EnterPlain("stun", d), (hook, next) => (self, d) => hook(next, self, d))(this, duration);

        public void OverrideStun(float duration) => On.RoR2.SetStateOnHurt.overrideStun.Chain<On.RoR2.SetStateOnHurt.orig_OverrideStun>((self, d) => self.EnterPlain("stun", d), (hook, next) => (self, d) => hook(next, self, d))(this, duration);

        public void SetFrozen(float duration) => On.RoR2.SetStateOnHurt.setFrozen.Chain<On.RoR2.SetStateOnHurt.orig_SetFrozen>((self, d) => self.EnterPlain("frozen", d), (hook, next) => (self, d) => hook(next, self, d))(this, duration);

        public void SetShock(float duration) => On.RoR2.SetStateOnHurt.setShock.Chain<On.RoR2.SetStateOnHurt.orig_SetShock>((self, d) => self.EnterPlain("shock", d), (hook, next) => (self, d) => hook(next, self, d))(this, duration);

        public void SetImmobilize(GameObject attacker, GameObject inflictor) => On.RoR2.SetStateOnHurt.setImmobilize.Chain<On.RoR2.SetStateOnHurt.orig_SetImmobilize>((self, a, i) => self.EnterPlain("immobilized", 2f), (hook, next) => (self, a, i) => hook(next, self, a, i))(this, attacker, inflictor);

        private void EnterPlain(string state, float duration)
        {
            hurtState = state;
            hurtStateEnd = Time.fixedTime + duration;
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
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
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
