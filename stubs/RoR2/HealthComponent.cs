// Stand-in for the game's health and damage: HealthComponent takes damage (barrier, then shield,
// then health, through the TakeDamage hook; none while the body is immune), heals, gains barrier,
// pushes its body, executes a frozen body at low health, lets a drone fall in its death state
// (any other body enters its own, if it has one; the generic death destroys the body itself),
// decays a body's health by its decay items, and kills a body at zero, or at once
// by suicide; a hit that leaves less than a quarter of the health breaks a Delicate Watch, and the
// victim's SetStateOnHurt reacts to it. DotController keeps the damage over time on a body;
// GlobalEventManager tells the listeners of each hit, each death and each landing; a BulletAttack
// hits the nearest enemy along each bullet's line. DamageTypeCombo holds a hit's damage types and
// the skill it came from. Blast attacks.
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
        public bool godMode;
        public bool destroyModelOnDeath;
        // A frozen body is executed once a hit leaves it below 30% health.
        public bool isInFrozenState;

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
        public float combinedHealthFraction => combinedHealth / fullCombinedHealth;
        public GameObject lastHitAttacker { get; private set; }

        public static class AssetReferences
        {
            public static readonly GameObject damageRejectedPrefab = GameObject.CreatePrefab("DamageRejected");
        }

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

        // Nothing here is immune to pushes.
        public bool IsImmuneToPhysicsForces() => false;

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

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

        // A push: the body's motor changes speed by the force over its mass.
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (body.characterMotor)
            {
                body.characterMotor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
            }
        }

        // Kills at once, past every hook, credited to the killer.
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            ApplyDamage(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = combinedHealth, procCoefficient = 0f, damageType = damageType });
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

        private void ApplyDamage(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected || godMode || body.HasBuff(RoR2Content.Buffs.Immune))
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
            if (isInFrozenState && health < fullHealth * 0.3f)
            {
                health = 0f;
            }
            if (damageInfo.force != Vector3.zero)
            {
                TakeDamageForce(damageInfo.force);
            }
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
                if (TryGetComponent(out DeathRewards rewards))
                {
                    rewards.OnKilledServer(report);
                }
                Artifacts.SacrificeArtifactManager.OnServerCharacterDeath(report);
                if (body.master)
                {
                    body.master.OnBodyDeath(report.attackerBody);
                }
                if (TryGetComponent(out CharacterDeathBehavior death))
                {
                    death.OnDeath();
                }
                if (body.IsDrone)
                {
                    EntityStates.Drone.DeathState.Fall(body);
                }
                // The generic death destroys the body itself, or leaves its corpse.
                if (!(GetComponent<EntityStateMachine>()?.state is EntityStates.GenericCharacterDeath))
                {
                    Destroy(gameObject);
                }
            }
        }
    }

    [Flags]
    public enum DamageType : ulong
    {
        Generic = 0,
        BypassArmor = 1,
        BypassBlock = 2,
        BypassOneShotProtection = 4,
        DoT = 8,
        VoidDeath = 16,
        Stun1s = 32,
        Shock5s = 64,
        Silent = 1UL << 31
    }

    public enum ProcType
    {
    }

    public enum DamageTypeExtended : ulong
    {
        Generic = 0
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
        SkillMask = Primary | Secondary | Utility | Special,
        Equipment = 1 << 5
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };

        public static DamageTypeCombo operator &(DamageTypeCombo combo, DamageType type) => new DamageTypeCombo { damageType = combo.damageType & type, damageSource = combo.damageSource };

        public static DamageTypeCombo operator |(DamageTypeCombo combo, DamageType damageType) => new DamageTypeCombo(combo.damageType | damageType, combo.damageTypeExtended, combo.damageSource);

        public static explicit operator ulong(DamageTypeCombo combo) => (ulong)combo.damageType;
    }

    // How a body reacts to hits: a stun, freeze or shock puts it in that state for a while (kept
    // here; the stand-in takes no control away), and a hit that stuns says so in its damage type.
    // Only bodies that can be stunned are.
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

        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
    }

    public struct PhysForceInfo
    {
        public Vector3 force;
        public bool massIsOne;
        public bool ignoreGroundStick;
        public bool disableAirControlUntilCollision;
        public bool respectKnockupImmune;

        public static PhysForceInfo Create() => new PhysForceInfo();

        // Heavy bodies count as lighter than they are, so a push still moves them.
        public static float GetSimplifiedMassCoefficient(float mass) => Mathf.Min(mass, 100f);
    }

    public enum DamageColorIndex
    {
        Default,
        Item,
        Void,
        Bleed,
        Blight,
        DeathMark,
        DoppelgangerRoyalHoof,
        Error,
        FallDamage,
        GravitationalAnomaly,
        Heavybody,
        Poison,
        ProcBonusCoefficient,
        ProcFruit,
        Stack,
        WormAfterburner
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
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
        public PhysForceFlags physForceFlags;
        public HurtBox inflictedHurtbox;
    }

    // The damage over time on one body: each dot deals its damage per second until it runs out.
    public class DotController : MonoBehaviour
    {
        public enum DotIndex
        {
            None = -1,
            StrongerBurn,
            Poison,
            Blight,
            SuperBleed
        }

        private const float TickInterval = 0.2f;

        private readonly List<(DotIndex dot, GameObject attacker, float damagePerSecond, float end)> dots = new List<(DotIndex, GameObject, float, float)>();
        private float tickTimer;

        // A dot given its total damage and no duration lasts as long as that damage takes.
        public static void InflictDot(ref InflictDotInfo inflictDotInfo)
        {
            if (!inflictDotInfo.victimObject)
            {
                return;
            }
            CharacterBody attacker = inflictDotInfo.attackerObject ? inflictDotInfo.attackerObject.GetComponent<CharacterBody>() : null;
            float damagePerSecond = inflictDotInfo.damageMultiplier * (attacker ? attacker.damage : 0f);
            float duration = inflictDotInfo.duration <= 0f && inflictDotInfo.totalDamage.HasValue && damagePerSecond > 0f ? inflictDotInfo.totalDamage.Value / damagePerSecond : inflictDotInfo.duration;
            inflictDotInfo.victimObject.EnsureComponent<DotController>().dots.Add((inflictDotInfo.dotIndex, inflictDotInfo.attackerObject, damagePerSecond, Time.fixedTime + duration));
        }

        public static void InflictDot(GameObject victimObject, GameObject attackerObject, HurtBox hitHurtBox, ProcChainMask procChainMask, DotIndex dotIndex, float duration)
        {
            var inflictDotInfo = new InflictDotInfo { victimObject = victimObject, attackerObject = attackerObject, hitHurtBox = hitHurtBox, dotIndex = dotIndex, duration = duration, damageMultiplier = 1f };
            InflictDot(ref inflictDotInfo);
        }

        // A dot that deals the multiplier times the attacker's damage each second.
        public static void InflictDot(GameObject victimObject, GameObject attackerObject, DotIndex dotIndex, float duration, float damageMultiplier)
        {
            var inflictDotInfo = new InflictDotInfo { victimObject = victimObject, attackerObject = attackerObject, dotIndex = dotIndex, duration = duration, damageMultiplier = damageMultiplier };
            InflictDot(ref inflictDotInfo);
        }

        public bool HasDotActive(DotIndex dotIndex) => dots.Any(entry => entry.dot == dotIndex && entry.end > Time.fixedTime);

        private void FixedUpdate()
        {
            dots.RemoveAll(entry => entry.end <= Time.fixedTime);
            tickTimer -= Time.fixedDeltaTime;
            if (tickTimer > 0f)
            {
                return;
            }
            tickTimer = TickInterval;
            HealthComponent health = GetComponent<HealthComponent>();
            foreach ((DotIndex dot, GameObject attacker, float damagePerSecond, float _) in dots.ToList())
            {
                if (damagePerSecond > 0f && health)
                {
                    health.TakeDamage(new DamageInfo { damage = damagePerSecond * TickInterval, attacker = attacker, dotIndex = dot, damageType = DamageType.DoT, position = transform.position });
                }
            }
        }
    }

    public struct InflictDotInfo
    {
        public GameObject victimObject;
        public GameObject attackerObject;
        public DotController.DotIndex dotIndex;
        public float duration;
        public float damageMultiplier;
        public float? totalDamage;
        public HurtBox hitHurtBox;
    }

    [Flags]
    public enum PhysForceFlags
    {
        None = 0,
        IgnoreMass = 1,
        SimplifiedMassCoefficient = 2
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

        // Raised after an attack hits; the on-hit effects of items are not rebuilt, so only the
        // hooks act.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => On.RoR2.GlobalEventManager.onHitEnemy.Chain<On.RoR2.GlobalEventManager.orig_OnHitEnemy>((self, info, hit) => { }, (hook, next) => (self, info, hit) => hook(next, self, info, hit))(this, damageInfo, victim);

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject)
        {
        }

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

    public enum AttackerFiltering
    {
        Default,
        AlwaysHit,
        NeverHitSelf
    }

    // Hurts every living body of another team whose centre lies within the radius, each by the
    // full base damage (the falloff model is kept, not applied), pushed away from the centre.
    public class BlastAttack
    {
        public enum FalloffModel
        {
            None,
            Linear,
            SweetSpot,
            Exponential
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient;
        public ProcChainMask procChainMask;
        public FalloffModel falloffModel;
        public AttackerFiltering attackerFiltering;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;

        public int Fire()
        {
            List<CharacterBody> victims = CharacterBody.readOnlyInstancesList
                .Where(body => body && body.healthComponent.alive && body.teamComponent.teamIndex != teamIndex && (body.corePosition - position).magnitude <= radius)
                .Where(body => attackerFiltering != AttackerFiltering.NeverHitSelf || body.gameObject != attacker)
                .ToList();
            foreach (CharacterBody body in victims)
            {
                var damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage,
                    crit = crit,
                    position = body.corePosition,
                    force = (body.corePosition - position).normalized * baseForce + bonusForce,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex
                };
                body.healthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, body.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, body.gameObject);
            }
            return victims.Count;
        }
    }

    public static class PhysicsExtensions
    {
        public static void AddForceWithInfo(this Rigidbody rigidbody, PhysForceInfo info) => rigidbody.AddForce(info.force);
    }
}
