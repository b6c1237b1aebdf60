// Stand-in for the game's entity states: a state machine on an object enters the state it is
// given; a body's CharacterDeathBehavior enters its death state when the body dies. Only the
// states the mod names are here, and they do nothing of their own.
using System;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        public GameObject gameObject => outer ? outer.gameObject : null;

        public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;

        public virtual void OnEnter()
        {
        }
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

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state { get; private set; }

        public void SetNextState(EntityStates.EntityState newNextState)
        {
            newNextState.outer = this;
            state = newNextState;
            state.OnEnter();
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public Type deathState;

        internal void OnDeath()
        {
            if (deathState != null)
            {
                gameObject.EnsureComponent<EntityStateMachine>().SetNextState((EntityStates.EntityState)Activator.CreateInstance(deathState));
            }
        }
    }
}
