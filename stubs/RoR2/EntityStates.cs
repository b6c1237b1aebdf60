// Stand-in for the game's entity states: a state machine on an object holds the state it is in
// and steps it; a freeze holds its body frozen for its duration, then the machine goes back to its
// main state; a drone that dies falls in its death state and leaves a broken drone to repair
// unless one was spawned already.
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public EntityStates.EntityState state;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
            {
                if (machine.customName == customName)
                {
                    return machine;
                }
            }
            return null;
        }

        public void SetNextStateToMain() => SetState(new EntityStates.EntityState());

        public void SetInterruptState(EntityStates.EntityState newState, EntityStates.InterruptPriority priority) => SetState(newState);

        internal void SetState(EntityStates.EntityState newState)
        {
            state?.OnExit();
            state = newState;
            state.outer = this;
            state.age = 0f;
            state.OnEnter();
        }

        private void FixedUpdate()
        {
            if (state != null)
            {
                state.age += Time.fixedDeltaTime;
                state.FixedUpdate();
            }
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any,
        Skill,
        Frozen,
        Death
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float age;

        public RoR2.CharacterBody characterBody => outer ? outer.GetComponent<RoR2.CharacterBody>() : null;

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void FixedUpdate()
        {
        }
    }

    public class FrozenState : EntityState
    {
        public float freezeDuration;

        public override void OnEnter() => characterBody.healthComponent.isInFrozenState = true;

        public override void OnExit() => characterBody.healthComponent.isInFrozenState = false;

        public override void FixedUpdate()
        {
            if (age >= freezeDuration)
            {
                outer.SetNextStateToMain();
            }
        }
    }

    public class MidasTouchFrozenState : FrozenState
    {
    }
}

namespace EntityStates.QuestVolatileBattery
{
    public class CountDown : EntityState
    {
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

        // The drone's fall: the hooks of OnEnter run, then it lands and leaves a broken drone
        // that can be repaired, unless one was spawned already.
        internal static void Fall(RoR2.CharacterBody body)
        {
            var state = new DeathState { outer = body.GetComponent<RoR2.EntityStateMachine>() };
            On.EntityStates.Drone.DeathState.onEnter.Chain<On.EntityStates.Drone.DeathState.orig_OnEnter>(self => self.OnEnterPlain(), (hook, next) => self => hook(next, self))(state);
            if (!state.spawnedRepairObject)
            {
                var broken = new GameObject(RoR2.BodyCatalog.GetBodyName(body.bodyIndex).Replace("Body", "Broken"));
                broken.transform.position = body.footPosition;
                broken.AddComponent<RoR2.PurchaseInteraction>();
            }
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
