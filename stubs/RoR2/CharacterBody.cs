// Stand-in for the game's CharacterBody: a character's stats, recalculated from its base values
// when marked dirty (through the RecalculateStats hook), its buff counts and timed buffs (each
// stack runs out on its own; the buff list is what the server sends), and the parts it is made of
// (its motor among them). Start announces it through onBodyStartGlobal and to its master. The
// motor moves the body on a flat floor at y = 0: it falls, lands (telling its own listeners, then
// GlobalEventManager), and jumps when its InputBankTest asks, once more in the air for each Feather.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();

        public static List<CharacterBody> instancesList => instances;

        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = instances.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;

        [Flags]
        public enum BodyFlags
        {
            None = 0,
            IgnoreFallDamage = 1,
            Mechanical = 2
        }

        // Prefabs that many bodies' effects share; blank placeholders here.
        public static class CommonAssets
        {
            public static GameObject knockbackFinEffect;
            public static NetworkSoundEventDef nullifiedBuffAppliedSound;
        }

        public BodyIndex bodyIndex = BodyIndex.None;
        public string baseNameToken = "";
        public float baseMaxHealth = 100f;
        public float levelMaxHealth = 30f;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseMoveSpeed = 7f;
        public float baseAttackSpeed = 1f;
        public float baseArmor;
        public float critChance;
        public HurtBox mainHurtBox;
        public HullClassification hullClassification;
        public BodyFlags bodyFlags;
        public bool isDrone;
        public HurtBoxGroup hurtBoxGroup;
        public bool isChampion;
        // What the director paid for the body; 0 where it was not bought.
        public float cost;
        public float critMultiplier = 2f;

        private const uint BuffsBit = 1u << 1;

        public int[] buffs = new int[0];
        public BuffIndex[] activeBuffsList = new BuffIndex[0];
        public int activeBuffsListCount;
        private bool statsDirty;
        private readonly List<(BuffDef buff, float endTime)> timedBuffs = new List<(BuffDef, float)>();

        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float maxShield { get; set; }
        public float damage { get; set; }
        public float moveSpeed { get; set; }
        public float attackSpeed { get; set; }
        public float armor { get; set; }
        public float crit { get; set; }
        public float currentScale { get; set; } = 1f;
        public float desiredScale { get; private set; } = 1f;

        public CharacterMaster master { get; internal set; }
        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public EquipmentSlot equipmentSlot { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public bool isSprinting;
        public float sprintingSpeedMultiplier = 1.5f;
        public bool isElite;
        public VehicleSeat currentVehicle;
        public bool isBoss => master && master.isBoss;
        public bool IsDrone => isDrone;
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;
        public bool hasCloakBuff => HasBuff(RoR2Content.Buffs.Cloak);
        // The example is the server and hosts every client, so it moves every body.
        public bool hasEffectiveAuthority => true;

        // A body stands two metres tall and one wide at scale 1, and grows with its scale.
        public float radius => 0.5f * currentScale;
        public float height => 2f * currentScale;
        public float bestFitRadius => Mathf.Max(radius, height / 2f);
        public float invCurrentScale => 1f / currentScale;
        // A body with no motor flies, as does one whose motor flies.
        public bool isFlying => !characterMotor || characterMotor.isFlying;

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            skillLocator = GetComponent<SkillLocator>();
            equipmentSlot = GetComponent<EquipmentSlot>();
            characterMotor = GetComponent<CharacterMotor>();
            rigidbody = GetComponent<Rigidbody>();
            modelLocator = GetComponent<ModelLocator>();
            inputBank = GetComponent<InputBankTest>();
            buffs = new int[BuffCatalog.buffCount];
        }

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void Start()
        {
            RecalculateStats();
            healthComponent.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
            if (master)
            {
                master.BodyStarted(this);
            }
        }

        private void FixedUpdate()
        {
            RemoveTimedStacks(timed => timed.endTime <= Time.fixedTime);
            if (statsDirty)
            {
                RecalculateStats();
            }
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // A skill was used; the game's skills themselves are not rebuilt here.
        public void OnSkillActivated(GenericSkill skill) => On.RoR2.CharacterBody.onSkillActivated.Chain<On.RoR2.CharacterBody.orig_OnSkillActivated>((self, s) => { }, (hook, next) => (self, s) => hook(next, self, s))(this, skill);

        public void RecalculateStats() => On.RoR2.CharacterBody.recalculateStats.Chain<On.RoR2.CharacterBody.orig_RecalculateStats>(RecalculateStatsFromBase, (hook, next) => self => hook(next, self))(this);

        // Each FlatHealth adds 25 health, each BoostHp a tenth of the base health, and CutHp
        // divides it by one more than its count; the shield buff adds as much shield as the body
        // has health. A higher maximum health adds its gain to a living body's health; health and
        // shield stay as they are otherwise, unless the new maximum is lower.
        private static void RecalculateStatsFromBase(CharacterBody self)
        {
            self.statsDirty = false;
            float oldMaxHealth = self.maxHealth;
            self.maxHealth = self.baseMaxHealth + self.levelMaxHealth * (self.level - 1f);
            self.damage = self.baseDamage + self.levelDamage * (self.level - 1f);
            self.moveSpeed = self.baseMoveSpeed;
            self.attackSpeed = self.baseAttackSpeed;
            self.armor = self.baseArmor;
            // FullCrit makes every hit a crit.
            self.crit = self.critChance + (self.HasBuff(RoR2Content.Buffs.FullCrit) ? 100f : 0f);
            Inventory inventory = self.inventory;
            if (inventory)
            {
                self.maxHealth += 25f * inventory.GetItemCountEffective(RoR2Content.Items.FlatHealth);
                self.maxHealth *= (1f + inventory.GetItemCountEffective(RoR2Content.Items.BoostHp) / 10f) / (1f + inventory.GetItemCountEffective(RoR2Content.Items.CutHp));
                // The drone upgrade triples the health and doubles the damage.
                if (inventory.GetItemCountEffective(DLC3Content.Items.DroneUpgradeHidden) > 0)
                {
                    self.maxHealth *= 3f;
                    self.damage *= 2f;
                }
                // Each ReduceDamage takes away a hundredth of the damage.
                self.damage *= Mathf.Max(0f, 1f - inventory.GetItemCountEffective(DLC4Content.Items.ReduceDamage) / 100f);
                // The Ritual Helmet's charges go with the helmet.
                if (inventory.GetItemCountEffective(DLC4Content.Items.SprintDamage) == 0 && self.HasBuff(DLC4Content.Buffs.SprintDamageReady))
                {
                    self.SetBuffCount(DLC4Content.Buffs.SprintDamageReady.buffIndex, 0);
                }
                // Each curse stack divides by one hundredth more.
                self.maxHealth /= 1f + self.GetBuffCount(RoR2Content.Buffs.PermanentCurse) / 100f;
                int scaleStacks = inventory.GetItemCountEffective(DLC4Content.Items.BoostCharacterScale) - inventory.GetItemCountEffective(DLC4Content.Items.ReduceCharacterScale);
                self.currentScale = self.desiredScale = Mathf.Max(0f, 1f + scaleStacks / 100f);
            }
            if (self.skillLocator)
            {
                foreach (GenericSkill skill in self.skillLocator.allSkills)
                {
                    skill.cooldownScale = 1f;
                }
            }
            // Each ShieldBooster gives a tenth of the health as shield.
            self.maxShield = (self.HasBuff(RoR2Content.Buffs.EngiShield) ? self.maxHealth : 0f) + (inventory ? self.maxHealth * inventory.GetItemCountEffective(DLC3Content.Items.ShieldBooster) / 10f : 0f);
            if (oldMaxHealth > 0f && self.maxHealth > oldMaxHealth && self.healthComponent.alive)
            {
                self.healthComponent.health += self.maxHealth - oldMaxHealth;
            }
            self.healthComponent.health = Mathf.Min(self.healthComponent.health, self.maxHealth);
            self.healthComponent.shield = Mathf.Min(self.healthComponent.shield, self.maxShield);
        }

        public bool RollCrit() => UnityEngine.Random.Range(0f, 100f) < crit;

        public int GetBuffCount(BuffDef buffDef) => GetBuffCount(buffDef.buffIndex);

        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddBuff(BuffDef buffDef) => SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + 1);

        public void RemoveBuff(BuffDef buffDef) => SetBuffCount(buffDef.buffIndex, Math.Max(0, GetBuffCount(buffDef.buffIndex) - 1));

        // Each stack runs out on its own.
        public void AddTimedBuff(BuffDef buffDef, float duration) => On.RoR2.CharacterBody.addTimedBuff_BuffDef_float.Chain<On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float>(AddTimedBuffStack, (hook, next) => (self, b, d) => hook(next, self, b, d))(this, buffDef, duration);

        // With maxStacks stacks already, the oldest one makes room.
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks) => On.RoR2.CharacterBody.addTimedBuff_BuffDef_float_int.Chain<On.RoR2.CharacterBody.orig_AddTimedBuff_BuffDef_float_int>((self, b, d, max) =>
        {
            int oldest = self.timedBuffs.FindIndex(timed => timed.buff == b);
            if (self.GetBuffCount(b) >= max && oldest >= 0)
            {
                self.timedBuffs.RemoveAt(oldest);
                self.RemoveBuff(b);
            }
            AddTimedBuffStack(self, b, d);
        }, (hook, next) => (self, b, d, max) => hook(next, self, b, d, max))(this, buffDef, duration, maxStacks);

        private static void AddTimedBuffStack(CharacterBody self, BuffDef buffDef, float duration)
        {
            self.timedBuffs.Add((buffDef, Time.fixedTime + duration));
            self.AddBuff(buffDef);
        }

        // Cleansing takes the timed stacks off too.
        internal void RemoveTimedBuffs(Func<BuffDef, bool> which) => RemoveTimedStacks(timed => which(timed.buff));

        private void RemoveTimedStacks(Func<(BuffDef buff, float endTime), bool> which)
        {
            foreach ((BuffDef buff, float endTime) in timedBuffs.Where(which).ToList())
            {
                timedBuffs.Remove((buff, endTime));
                RemoveBuff(buff);
            }
        }

        // The dirty bits, then the buff list: its length, then each buff and its count.
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            if (!initialState)
            {
                writer.WritePackedUInt32(syncVarDirtyBits);
                if ((syncVarDirtyBits & BuffsBit) == 0)
                {
                    return false;
                }
            }
            writer.Write(activeBuffsListCount);
            for (int i = 0; i < activeBuffsListCount; i++)
            {
                writer.Write((int)activeBuffsList[i]);
                writer.Write(buffs[(int)activeBuffsList[i]]);
            }
            return true;
        }

        // A client would take the buff list read as its body's own; the clients here have no
        // bodies of their own, so the list is only read past, and their connection keeps it.
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (!initialState && (reader.ReadPackedUInt32() & BuffsBit) == 0)
            {
                return;
            }
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                reader.ReadInt32();
                reader.ReadInt32();
            }
        }

        public void AddUnmanagedBuff(BuffDef buffDef, int count) => SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + count);

        public void RemoveUnmanagedBuff(BuffDef buffDef, int count) => SetBuffCount(buffDef.buffIndex, Math.Max(0, GetBuffCount(buffDef.buffIndex) - count));

        public void SetBuffCount(BuffIndex buffIndex, int count) => On.RoR2.CharacterBody.setBuffCount.Chain<On.RoR2.CharacterBody.orig_SetBuffCount>((self, b, c) => self.SetBuffCountPlain(b, c), (hook, next) => (self, b, c) => hook(next, self, b, c))(this, buffIndex, count);

        // activeBuffsList holds the buffs with a count above zero, in index order.
        private void SetBuffCountPlain(BuffIndex buffIndex, int count)
        {
            bool wasActive = buffs[(int)buffIndex] > 0;
            buffs[(int)buffIndex] = count;
            if (wasActive != count > 0)
            {
                var active = new List<BuffIndex>();
                for (int i = 0; i < buffs.Length; i++)
                {
                    if (buffs[i] > 0)
                    {
                        active.Add((BuffIndex)i);
                    }
                }
                activeBuffsList = active.ToArray();
                activeBuffsListCount = active.Count;
            }
            SetDirtyBit(BuffsBit);
            MarkAllStatsDirty();
        }
    }

    public enum HullClassification
    {
        Human,
        Golem,
        BeetleQueen
    }

    public interface IPhysMotor
    {
        float mass { get; }

        void ApplyForceImpulse(ref PhysForceInfo forceInfo);
    }

    // Moves a body on the ground or, for a flyer, in the air; gravityScale scales its gravity. A
    // push changes its velocity by the force over its mass, or by the force where mass counts as
    // one.
    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        private const float JumpSpeed = 12f;

        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
        }

        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);

        // Told of each landing, before the server is.
        public event HitGroundDelegate onHitGroundAuthority;

        public bool isFlying;
        public float gravityScale = 1f;
        public float mass = 100f;
        public Vector3 velocity;
        private int jumpCount;
        private CharacterBody body;
        private InputBankTest inputBank;

        // The example is the server and hosts every client, so it moves every body.
        public bool hasEffectiveAuthority => true;

        public bool isGrounded => transform.position.y <= 0f && velocity.y <= 0f;

        float IPhysMotor.mass => mass;

        // With massIsOne the force is the change of velocity itself. Nothing holds a grounded motor
        // to the floor here and none steers in the air, so the other flags change nothing.
        public void ApplyForceImpulse(ref PhysForceInfo forceInfo) => velocity += forceInfo.massIsOne ? forceInfo.force : forceInfo.force / mass;

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) => velocity += force / mass;

        public KinematicCharacterController.KinematicCharacterMotor Motor { get; private set; }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();
            Motor = gameObject.EnsureComponent<KinematicCharacterController.KinematicCharacterMotor>();
        }

        // A flyer stays at its height. Each step follows the arc exactly, and a landing puts the
        // body where the arc meets the floor.
        private void FixedUpdate()
        {
            if (inputBank && inputBank.jump.down)
            {
                inputBank.jump.down = false;
                if (isGrounded || jumpCount <= (body.inventory ? body.inventory.GetItemCountEffective(RoR2Content.Items.Feather) : 0))
                {
                    velocity.y = JumpSpeed;
                    jumpCount++;
                }
            }
            if (isGrounded || isFlying && velocity == Vector3.zero)
            {
                velocity = Vector3.zero;
                jumpCount = 0;
                return;
            }
            float dt = Time.fixedDeltaTime;
            Vector3 gravity = Physics.gravity * gravityScale;
            Vector3 from = transform.position;
            Vector3 position = from + velocity * dt + gravity * (0.5f * dt * dt);
            velocity += gravity * dt;
            if (position.y > 0f)
            {
                transform.position = position;
                return;
            }
            position = from.y > 0f ? Vector3.Lerp(from, position, from.y / (from.y - position.y)) : position;
            transform.position = new Vector3(position.x, 0f, position.z);
            var hitGroundInfo = new HitGroundInfo { velocity = velocity, position = transform.position };
            velocity = Vector3.zero;
            onHitGroundAuthority?.Invoke(ref hitGroundInfo);
            GlobalEventManager.instance.OnCharacterHitGroundServer(body, hitGroundInfo);
        }
    }

    // What the body's player or AI asks it to do.
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;

            public void PushState(bool newState) => down = newState;
        }

        public Vector3 moveVector;
        public ButtonState jump;
        public ButtonState sprint;
        public ButtonState rawSprintInput;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public GenericSkill primaryBonusStockSkill => primary;
        public GenericSkill secondaryBonusStockSkill => secondary;
        public GenericSkill utilityBonusStockSkill => utility;
        public GenericSkill specialBonusStockSkill => special;

        internal IEnumerable<GenericSkill> allSkills => new[] { primary, secondary, utility, special };
    }

    public class GenericSkill : MonoBehaviour
    {
        public float cooldownScale = 1f;
        public bool isCombatSkill = true;
        public Skills.SkillFamily skillFamily;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    // The segments of a worm's body; no body here is a worm.
    public class WormBodyPositions2 : MonoBehaviour
    {
    }

    // The size of the launch effect for each hull, and the knock-up's other values; all are the
    // stand-in's own.
    public static class KnockbackFinUtil
    {
        public static float humanLaunchEffectScale = 1f;
        public static float golemLaunchEffectScale = 2f;
        public static float queenLaunchEffectScale = 3f;
        public const float StunDuration = 1f;
        public const float victimMassMultiplier = 20f;
        public const float bossImpulseModifier = 0.5f;
        public const float championImpulseModifier = 0.5f;
        public const float juggleModifier01 = 0.5f;
        public const float knockBackardsRatio = 0.5f;
    }
}
