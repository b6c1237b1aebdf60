// Stand-in for the game's entity states: an EntityStateMachine runs one EntityState at a time
// (entered, stepped each fixed update, left for the next); a body's CharacterDeathBehavior puts
// its death state in when the body dies (the Poltergeist's does nothing of its own, nor does an
// opened barrel's); and the states of the Fuel Array
// attachment: Monitor waits until its carrier is at half health or less, then CountDown (through
// its OnEnter hook) blows up after three seconds, hurting every body within reach, and is gone.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public Type initialStateType;

        public EntityStates.EntityState state { get; private set; }

        private void Start()
        {
            if (initialStateType != null && state == null)
            {
                SetNextState((EntityStates.EntityState)Activator.CreateInstance(initialStateType));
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

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        public GameObject gameObject => outer ? outer.gameObject : null;

        public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;

        public virtual void OnEnter()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual void OnExit()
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
