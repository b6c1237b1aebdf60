// Stand-in for the game's entity states: an EntityStateMachine runs one EntityState at a time
// (entered, stepped each fixed update, left for the next), and the states of the Fuel Array
// attachment: Monitor waits until its carrier is at half health or less, then CountDown (through
// its OnEnter hook) blows up after three seconds, hurting every body within reach, and is gone. A
// body with a death state enters it when it dies: a drone falling (through its OnEnter hook), which
// would leave a broken drone to repair, or a turret dying. A Captain's healing beacon has its zone.
using System;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public Type initialStateType;
        public Type deathStateType;

        public EntityStates.EntityState state { get; private set; }

        private void Start()
        {
            if (initialStateType != null)
            {
                SetNextState((EntityStates.EntityState)Activator.CreateInstance(initialStateType));
            }
        }

        internal void EnterDeathState()
        {
            if (deathStateType != null)
            {
                SetNextState((EntityStates.EntityState)Activator.CreateInstance(deathStateType));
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
}

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        protected float fixedAge;

        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();

        public virtual void OnEnter()
        {
        }

        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual void OnExit()
        {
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

namespace EntityStates.Drone
{
    // A drone falling; on landing it leaves a broken drone to repair unless told it has one.
    public class DeathState : EntityState
    {
        public bool spawnedRepairObject;

        public override void OnEnter() => On.EntityStates.Drone.DeathState.onEnter.Chain<On.EntityStates.Drone.DeathState.orig_OnEnter>(self => { }, (hook, next) => self => hook(next, self))(this);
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
