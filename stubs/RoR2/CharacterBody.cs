// Stand-in for the game's CharacterBody: a character's stats, recalculated from its base values
// when marked dirty (through the RecalculateStats hook), its buff counts, and the parts it is made
// of. Start announces it through onBodyStartGlobal. CharacterMotor moves it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();

        public static List<CharacterBody> instancesList => instances;

        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList { get; } = instances.AsReadOnly();

        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f;
        public float levelMaxHealth = 30f;
        public float baseDamage = 12f;
        public float levelDamage = 2.4f;
        public float baseMoveSpeed = 7f;
        public float baseAttackSpeed = 1f;
        public float baseArmor;
        public HurtBox mainHurtBox;
        public HurtBoxGroup hurtBoxGroup;
        public bool isChampion;
        public float radius = 1f;
        public float crit;
        public float critMultiplier = 2f;
        public BodyFlags bodyFlags;
        public HullClassification hullClassification;

        private int[] buffs = new int[0];
        public BuffIndex[] activeBuffsList = new BuffIndex[0];
        public int activeBuffsListCount;
        private bool statsDirty;
        private readonly List<(BuffDef buff, float timeLeft)> timedBuffs = new List<(BuffDef, float)>();

        [Flags]
        public enum BodyFlags
        {
            None = 0
        }

        public static class CommonAssets
        {
            public static readonly GameObject knockbackFinEffect = GameObject.CreatePrefab("KnockbackFinEffect");
        }

        public float level { get; set; } = 1f;
        public float maxHealth { get; set; }
        public float damage { get; set; }
        public float moveSpeed { get; set; }
        public float attackSpeed { get; set; }
        public float armor { get; set; }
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
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;
        public float bestFitRadius => radius;
        public bool isBoss => master && master.isBoss;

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
        }

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                (BuffDef buff, float timeLeft) = timedBuffs[i];
                timedBuffs[i] = (buff, timeLeft - Time.fixedDeltaTime);
                if (timeLeft - Time.fixedDeltaTime <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buff);
                }
            }
            if (statsDirty)
            {
                RecalculateStats();
            }
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        // Players have no user names here, so a body goes by its body's name.
        public string GetUserName() => BodyCatalog.GetBodyName(bodyIndex);

        public void RecalculateStats() => On.RoR2.CharacterBody.recalculateStats.Chain<On.RoR2.CharacterBody.orig_RecalculateStats>(RecalculateStatsFromBase, (hook, next) => self => hook(next, self))(this);

        // Health follows a change of the maximum, so a body keeps the damage it has taken.
        private static void RecalculateStatsFromBase(CharacterBody self)
        {
            self.statsDirty = false;
            float oldMaxHealth = self.maxHealth;
            self.maxHealth = self.baseMaxHealth + self.levelMaxHealth * (self.level - 1f);
            self.damage = self.baseDamage + self.levelDamage * (self.level - 1f);
            self.moveSpeed = self.baseMoveSpeed;
            self.attackSpeed = self.baseAttackSpeed;
            self.armor = self.baseArmor;
            Inventory inventory = self.inventory;
            if (inventory)
            {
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
            if (oldMaxHealth > 0f && self.healthComponent.alive)
            {
                self.healthComponent.health = Mathf.Clamp(self.healthComponent.health + self.maxHealth - oldMaxHealth, 1f, self.maxHealth);
            }
        }

        public int GetBuffCount(BuffDef buffDef) => GetBuffCount(buffDef.buffIndex);

        public int GetBuffCount(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffs.Length ? buffs[(int)buffIndex] : 0;

        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            AddBuff(buffDef);
            timedBuffs.Add((buffDef, duration));
        }

        public bool RollCrit() => UnityEngine.Random.Range(0f, 100f) < crit;

        public void AddBuff(BuffDef buffDef) => SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef.buffIndex) + 1);

        public void RemoveBuff(BuffDef buffDef) => SetBuffCount(buffDef.buffIndex, Math.Max(0, GetBuffCount(buffDef.buffIndex) - 1));

        // activeBuffsList holds the buffs with a count above zero, in index order.
        public void SetBuffCount(BuffIndex buffIndex, int count)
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
            MarkAllStatsDirty();
        }
    }

    public interface IPhysMotor
    {
        float mass { get; }

        void ApplyForceImpulse(ref PhysForceInfo forceInfo);
    }

    // Moves its body by its velocity, under gravity (times the scale) while in the air, and stops
    // it on landing on the floor.
    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        public float mass = 100f;
        public float gravityScale = 1f;
        public Vector3 velocity;

        float IPhysMotor.mass => mass;

        public void ApplyForceImpulse(ref PhysForceInfo forceInfo) => ApplyForce(forceInfo.force);

        public KinematicCharacterController.KinematicCharacterMotor Motor { get; private set; }

        public bool isGrounded => transform.position.y <= 0f && velocity.y <= 0f;

        private void Awake() => Motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false) => velocity += force / mass;

        private void FixedUpdate()
        {
            if (velocity == Vector3.zero && isGrounded)
            {
                return;
            }
            velocity += Physics.gravity * gravityScale * Time.fixedDeltaTime;
            Vector3 position = transform.position + velocity * Time.fixedDeltaTime;
            if (position.y <= 0f)
            {
                position.y = 0f;
                velocity = Vector3.zero;
            }
            transform.position = position;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public GenericSkill secondaryBonusStockSkill => secondary;
        public GenericSkill utilityBonusStockSkill => utility;
        public GenericSkill specialBonusStockSkill => special;

        internal IEnumerable<GenericSkill> allSkills => new[] { primary, secondary, utility, special };
    }

    public class GenericSkill : MonoBehaviour
    {
        public float cooldownScale = 1f;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    // What the body's player or AI asks it to do.
    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;

        public struct ButtonState
        {
            public bool down;

            public void PushState(bool newState) => down = newState;
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            body.transform.position = targetFootPosition;
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
        }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public enum HullClassification
    {
        Human,
        Golem,
        BeetleQueen
    }

    // Values of the knock-up that the mod copies; these are the stand-in's own.
    public static class KnockbackFinUtil
    {
        public const float StunDuration = 1f;
        public const float humanLaunchEffectScale = 1f;
        public const float golemLaunchEffectScale = 2f;
        public const float queenLaunchEffectScale = 3f;
        public const float victimMassMultiplier = 20f;
        public const float bossImpulseModifier = 0.5f;
        public const float championImpulseModifier = 0.5f;
        public const float juggleModifier01 = 0.5f;
        public const float knockBackardsRatio = 0.5f;
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : UnityEngine.MonoBehaviour
    {
    }
}
