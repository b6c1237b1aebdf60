// Stand-in for the game's skills and entity states: a skill's family names the state its use
// starts, a body's EntityStateMachine runs that state, and EntityStateCatalog lists every state
// type. The monsters' attack states fire a projectile, or bullets, at the nearest enemy as they
// start, and name the projectile they fire in a field (or only its asset key); GameContent makes
// one such state type for each monster that fires a projectile of its own.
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

    // Runs one state at a time; a state set next starts at the machine's next fixed step.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;

        private EntityStates.EntityState nextState;

        public EntityStates.EntityState state { get; private set; }

        public void SetNextState(EntityStates.EntityState newNextState) => nextState = newNextState;

        private void FixedUpdate()
        {
            if (nextState != null)
            {
                state = nextState;
                nextState = null;
                state.outer = this;
                state.OnEnter();
            }
        }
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

    public class EntityState
    {
        public EntityStateMachine outer;

        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public virtual void OnEnter()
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
