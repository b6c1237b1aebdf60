// Stand-in for the game's skills and entity states: an EntityStateMachine runs one EntityState at
// a time (entered, stepped each fixed update, left for the next), a skill's family names the state
// its use starts, EntityStateCatalog lists every state type, and the states of the Fuel Array
// attachment: Monitor waits until its carrier is at half health or less, then CountDown (through
// its OnEnter hook) blows up after three seconds, hurting every body within reach, and is gone; a
// freeze holds its body frozen for its duration, then the machine goes back to its main state; a
// drone that dies falls in its death state and, where it lands (the impact's hook), leaves a broken
// drone to repair unless one was spawned already. A body's CharacterDeathBehavior puts its death state in when the body dies (the
// Poltergeist's does nothing of its own, nor does an opened barrel's). A turret's death state
// leaves its dead form, and a Captain's healing beacon has its zone. A body's
// OnDeath runs through its hook; the gold gun's state fires bullets that cost its owner money.
// The monsters' attack states fire a projectile, or bullets, at the nearest enemy as they start,
// and name the projectile they fire in a field (or only its asset key); GameContent makes one
// such state type for each monster that fires a projectile of its own. The generic death destroys
// its body as soon as its hook lets it, leaving a corpse until then; a mimic waits disguised until
// its controller drops the disguise; Providence's entrance lasts its duration and end lag.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.AsyncManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public EntityStates.SerializableEntityStateType activationState;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];

        // The first variant is the default one.
        public SkillDef defaultSkillDef => variants[0].skillDef;

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}

namespace RoR2
{
    public enum EntityStateIndex
    {
    }

    public static class EntityStateCatalog
    {
        // The state types written here, and those GameContent makes for the monsters' attacks.
        internal static readonly List<Type> stateTypes = typeof(EntityStates.EntityState).Assembly.GetTypes()
            .Where(type => type.IsSubclassOf(typeof(EntityStates.EntityState)) && !type.IsAbstract)
            .ToList();

        public static int entityStateCount => stateTypes.Count;

        public static Type GetStateType(EntityStateIndex index) => index >= 0 && (int)index < stateTypes.Count ? stateTypes[(int)index] : null;

        public static EntityStates.EntityState InstantiateState(Type stateType) => (EntityStates.EntityState)Activator.CreateInstance(stateType);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public Type initialStateType;
        public EntityStates.SerializableEntityStateType mainStateType;
        public string customName;

        public EntityStates.EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) => gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(machine => machine.customName == customName);

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType));

        // The state comes in at once, whatever the current one is doing.
        public void SetInterruptState(EntityStates.EntityState newNextState, EntityStates.InterruptPriority interruptPriority) => SetNextState(newNextState);

        private void Start()
        {
            if (initialStateType != null && state == null)
            {
                SetNextState(EntityStateCatalog.InstantiateState(initialStateType));
            }
        }

        private void FixedUpdate() => state?.FixedUpdate();

        public void SetNextState(EntityStates.EntityState next)
        {
            state?.OnExit();
            state = next;
            next.outer = this;
            next.OnEnter();
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStates.SerializableEntityStateType deathState;

        public void OnDeath() => On.RoR2.CharacterDeathBehavior.onDeath.Chain<On.RoR2.CharacterDeathBehavior.orig_OnDeath>(EnterDeathState, (hook, next) => self => hook(next, self))(this);

        private static void EnterDeathState(CharacterDeathBehavior self)
        {
            if (self.deathState.stateType != null)
            {
                self.gameObject.EnsureComponent<EntityStateMachine>().SetNextState(EntityStateCatalog.InstantiateState(self.deathState.stateType));
            }
        }
    }

    // A mimic's disguise: dropping it puts the body in its main state.
    public class MimicController : MonoBehaviour
    {
        public void ForceUndisguiseStateServer() => EntityStateMachine.FindByCustomName(gameObject, "Body").SetNextStateToMain();
    }
}

namespace RoR2.AsyncManagement
{
    // A state's reference to an object: the object itself, or the key to load it by.
    public class EntityStateGameObject
    {
        public GameObject directReference;
        public AssetReference addressableReference;
    }
}

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType;
    }

    public enum InterruptPriority
    {
        Any,
        Skill,
        Frozen,
        Death
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;

        public GameObject gameObject => outer ? outer.gameObject : null;

        public virtual void OnEnter()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual void OnExit()
        {
        }

        // Toward the nearest living body of another team, or straight ahead when there is none.
        internal Vector3 aimDirection
        {
            get
            {
                CharacterBody self = characterBody;
                CharacterBody target = CharacterBody.readOnlyInstancesList
                    .Where(body => body && body.healthComponent.alive && body.teamComponent.teamIndex != self.teamComponent.teamIndex)
                    .OrderBy(body => Vector3.Distance(body.corePosition, self.corePosition))
                    .FirstOrDefault();
                return target ? (target.corePosition - self.corePosition).normalized : self.transform.forward;
            }
        }
    }

    // Fires its projectile prefab, with the body's damage, as it starts.
    public abstract class GenericProjectileBaseState : EntityState
    {
        public GameObject projectilePrefab;

        protected GenericProjectileBaseState()
        {
            projectilePrefab = GameContent.ProjectileFiredBy(GetType());
        }

        public override void OnEnter()
        {
            CharacterBody body = characterBody;
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = projectilePrefab,
                owner = body.gameObject,
                position = body.corePosition,
                rotation = Util.QuaternionSafeLookRotation(aimDirection),
                damage = body.damage
            });
        }
    }
}

namespace EntityStates.QuestVolatileBattery
{
    public class QuestVolatileBatteryBaseState : EntityState
    {
        public NetworkedBodyAttachment networkedBodyAttachment;

        public override void OnEnter() => networkedBodyAttachment = outer.GetComponent<NetworkedBodyAttachment>();
    }

    public class Monitor : QuestVolatileBatteryBaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            HealthComponent health = networkedBodyAttachment.attachedBody ? networkedBodyAttachment.attachedBody.healthComponent : null;
            if (health && health.alive && health.combinedHealth <= health.fullCombinedHealth / 2f)
            {
                outer.SetNextState(new CountDown());
            }
        }
    }

    public class CountDown : QuestVolatileBatteryBaseState
    {
        public const float duration = 3f;
        public const float blastRadius = 15f;

        public override void OnEnter() => On.EntityStates.QuestVolatileBattery.CountDown.onEnter.Chain<On.EntityStates.QuestVolatileBattery.CountDown.orig_OnEnter>(self => self.EnterUnhooked(), (hook, next) => self => hook(next, self))(this);

        private void EnterUnhooked() => base.OnEnter();

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration)
            {
                Detonate();
                UnityEngine.Object.Destroy(outer.gameObject);
            }
        }

        // The blast deals the carrier's full health to each body within reach, the carrier last.
        private void Detonate()
        {
            CharacterBody carrier = networkedBodyAttachment.attachedBody;
            if (!carrier)
            {
                return;
            }
            float damage = carrier.healthComponent.fullCombinedHealth;
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.Where(body => body != carrier && Vector3.Distance(body.corePosition, carrier.corePosition) <= blastRadius).Append(carrier).ToList())
            {
                body.healthComponent.TakeDamage(new DamageInfo { attacker = carrier.gameObject, inflictor = outer.gameObject, damage = damage, position = carrier.corePosition });
            }
        }
    }
}

namespace EntityStates
{
    // Holds its body frozen, open to execution, until the freeze is over.
    public class FrozenState : EntityState
    {
        public float freezeDuration;

        public override void OnEnter() => characterBody.healthComponent.isInFrozenState = true;

        public override void OnExit() => characterBody.healthComponent.isInFrozenState = false;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= freezeDuration)
            {
                outer.SetNextStateToMain();
            }
        }
    }

    public class MidasTouchFrozenState : FrozenState
    {
    }

    // The main state of a body that walks, the one that reads the sprint input.
    public class GenericCharacterMain : EntityState
    {
    }
}

namespace EntityStates.SprintDamage
{
    // The Ritual Helmet's idle state; the count of its charges is the stand-in's own.
    public class Inactive : EntityState
    {
        public static int maxCharges = 3;
    }
}

namespace EntityStates
{
    // A body's death that leaves its corpse in the world: it asks, each fixed step from its start,
    // for the body to be destroyed as soon as may be, and the plain answer does so at once.
    public class GenericCharacterDeath : EntityState
    {
        public static float maxFallDuration = 4f;

        public bool isPlayerDeath;
        public bool isVoidDeath;
        public bool destroyModelOnDeath;
        public Transform cachedModelTransform;
        public float fallingStopwatch;

        public override void OnEnter()
        {
            isPlayerDeath = characterBody.isPlayerControlled;
            destroyModelOnDeath = characterBody.healthComponent.destroyModelOnDeath;
            cachedModelTransform = characterBody.modelLocator ? characterBody.modelLocator.modelTransform : null;
            DestroyBodyAsapServer();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            DestroyBodyAsapServer();
        }

        public void DestroyBodyAsapServer() => On.EntityStates.GenericCharacterDeath.destroyBodyAsapServer.Chain<On.EntityStates.GenericCharacterDeath.orig_DestroyBodyAsapServer>(self => UnityEngine.Object.Destroy(self.gameObject), (hook, next) => self => hook(next, self))(this);
    }
}

namespace EntityStates.Mimic.Chest
{
    // A mimic disguised as a chest, until its controller drops the disguise.
    public class Idle : EntityState
    {
        public override void OnEnter() => On.EntityStates.Mimic.Chest.Idle.onEnter.Chain<On.EntityStates.Mimic.Chest.Idle.orig_OnEnter>(self => { }, (hook, next) => self => hook(next, self))(this);
    }
}

namespace EntityStates.Providence
{
    // Providence's entrance: the body goes on to its main state once duration and endLag are over.
    public class SpawnState : EntityState
    {
        public float duration = 3f;
        public float endLag = 1f;

        public override void OnEnter() => On.EntityStates.Providence.SpawnState.onEnter.Chain<On.EntityStates.Providence.SpawnState.orig_OnEnter>(self => { }, (hook, next) => self => hook(next, self))(this);

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= duration + endLag)
            {
                outer.SetNextStateToMain();
            }
        }
    }
}

namespace EntityStates.FalseSonBoss
{
    public class CrystalDeathState : EntityState
    {
    }
}

namespace EntityStates.Barrel
{
    public class Opened : EntityState
    {
    }
}

namespace EntityStates.Poltergeist
{
    public class DeathState : EntityState
    {
        public override void OnEnter() => On.EntityStates.Poltergeist.DeathState.onEnter.Chain<On.EntityStates.Poltergeist.DeathState.orig_OnEnter>(self => { }, (hook, next) => self => hook(next, self))(this);
    }
}

namespace EntityStates.Drone
{
    public class DeathState : EntityState
    {
        public bool spawnedRepairObject;

        private void OnEnterPlain()
        {
        }

        // The drone's fall: the hooks of OnEnter run, then it lands (the hooks of OnImpactServer
        // run) and leaves a broken drone that can be repaired, unless one was spawned already.
        internal static void Fall(CharacterBody body)
        {
            var state = new DeathState { outer = body.GetComponent<EntityStateMachine>() };
            On.EntityStates.Drone.DeathState.onEnter.Chain<On.EntityStates.Drone.DeathState.orig_OnEnter>(self => self.OnEnterPlain(), (hook, next) => self => hook(next, self))(state);
            On.EntityStates.Drone.DeathState.onImpactServer.Chain<On.EntityStates.Drone.DeathState.orig_OnImpactServer>((self, contactPoint) =>
            {
                if (!self.spawnedRepairObject)
                {
                    var broken = new GameObject(BodyCatalog.GetBodyName(body.bodyIndex).Replace("Body", "Broken"));
                    broken.transform.position = contactPoint;
                    broken.AddComponent<PurchaseInteraction>();
                }
            }, (hook, next) => (self, contactPoint) => hook(next, self, contactPoint))(state, body.footPosition);
        }
    }
}

namespace EntityStates.Captain.Weapon
{
    public class CallSupplyDropBase : EntityState
    {
        public static float impactDamageCoefficient = 5f;
        public static float impactDamageForce = 2000f;
    }
}

namespace EntityStates.Turret1
{
    // A turret dying, which leaves its dead form behind.
    public class DeathState : EntityState
    {
        public UnityEngine.GameObject deadFormToSpawnOnDeath;

        public override void OnEnter() => On.EntityStates.Turret1.DeathState.onEnter.Chain<On.EntityStates.Turret1.DeathState.orig_OnEnter>(self => { }, (hook, next) => self => hook(next, self))(this);
    }
}

namespace EntityStates.CaptainSupplyDrop
{
    // A Captain's healing beacon, with its separate healing zone.
    public class HealZoneMainState : EntityState
    {
        public UnityEngine.GameObject healZoneInstance;
    }
}

namespace EntityStates.GreaterWisp
{
    public class FireSpark : GenericProjectileBaseState
    {
        public static EntityStateGameObject sparkProjectile = new EntityStateGameObject { addressableReference = new AssetReference(GameContent.ProjectilePath("WispSpark")) };

        public override void OnEnter()
        {
            projectilePrefab = Addressables.LoadAssetAsync<GameObject>(sparkProjectile.addressableReference.RuntimeKey).WaitForCompletion();
            base.OnEnter();
        }
    }
}

namespace EntityStates.ClayBruiser
{
    // Three bullets at once, each with the body's damage.
    public class FireBullets : EntityState
    {
        public override void OnEnter()
        {
            CharacterBody body = characterBody;
            new BulletAttack { owner = body.gameObject, origin = body.corePosition, aimVector = aimDirection, damage = body.damage, bulletCount = 3 }.Fire();
        }
    }
}

namespace EntityStates.GoldGat
{
    public class BaseGoldGatState : EntityState
    {
        public CharacterBody body;
        public CharacterMaster bodyMaster;
    }

    // While its gun fires, a bullet every tenth of a second; each costs a coin and hits the enemy
    // nearest the owner's aim, naming the gun as its inflictor.
    public class GoldGatFire : BaseGoldGatState
    {
        private const float Interval = 0.1f;

        public float damageCoefficient = 1f;

        private GoldGatGun gun;
        private float timer;

        public override void OnEnter()
        {
            base.OnEnter();
            gun = outer.GetComponent<GoldGatGun>();
            body = gun.owner;
            bodyMaster = body ? body.master : null;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            timer -= Time.fixedDeltaTime;
            if (gun.firing && timer <= 0f)
            {
                timer = Interval;
                FireBullet();
            }
        }

        public void FireBullet() => On.EntityStates.GoldGat.GoldGatFire.fireBullet.Chain<On.EntityStates.GoldGat.GoldGatFire.orig_FireBullet>(Fire, (hook, next) => self => hook(next, self))(this);

        private static void Fire(GoldGatFire self)
        {
            if (!self.bodyMaster || self.bodyMaster.money == 0)
            {
                return;
            }
            self.bodyMaster.money--;
            self.body.equipmentSlot.UpdateTargets(EquipmentIndex.None, false);
            HurtBox target = self.body.equipmentSlot.currentTarget.hurtBox;
            if (target)
            {
                var damageInfo = new DamageInfo { attacker = self.body.gameObject, inflictor = self.outer.gameObject, damage = self.body.damage * self.damageCoefficient, position = target.transform.position };
                target.healthComponent.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, target.healthComponent.gameObject);
            }
        }
    }

    // The gold gun that the equipment switches on and off; its state machine fires it. It goes
    // with its owner, or when the owner no longer holds the gun.
    public class GoldGatGun : MonoBehaviour
    {
        public CharacterBody owner;
        public bool firing = true;

        private void Awake()
        {
            var stateMachine = gameObject.AddComponent<EntityStateMachine>();
            stateMachine.initialStateType = typeof(GoldGatFire);
            stateMachine.mainStateType = new SerializableEntityStateType(typeof(GoldGatFire));
        }

        private void FixedUpdate()
        {
            if (!owner || !owner.inventory || owner.inventory.currentEquipmentIndex != RoR2Content.Equipment.GoldGat.equipmentIndex)
            {
                Destroy(gameObject);
            }
        }
    }
}

namespace EntityStates.SolusMine
{
    public class Detonate : EntityState
    {
        public static GameObject blastEffectPrefabPlayer = GameObject.CreatePrefab("SolusMineDetonation");
    }
}
