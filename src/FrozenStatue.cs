using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    // Turns a body into a statue: cloaked at first, then frozen with a look buff,
    // and frozen again whenever the freeze ends.
    public class FrozenStatue : MonoBehaviour
    {
        // Time spent cloaked before the freeze.
        const float SettleTime = 0.5f;
        
        // Long enough to never end on its own, but the body is refrozen regularly anyway.
        const float FreezeDuration = 100000f;
        /// <summary>
        /// A statue whose freeze has ended is refrozen within about a second.
        /// </summary>
        const float RefreezeInterval = 1f;
        
        public BuffDef lookBuff;
        
        // Midas' gold instead of the ice freeze.
        public bool gold = true;
        
        // Frozen bodies can be executed at low health unless this is off.
        public bool canBeExecuted = true;
        
        public bool Frozen { get; private set; }
        
        CharacterBody body;
        EntityStateMachine bodyStateMachine;
        float age;
        float refreezeTimer;
        
        void Start()
        {
            // Looked up on every peer, but only the server changes anything below.
            body = GetComponent<CharacterBody>();
            bodyStateMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            
            if (!NetworkServer.active || body == null)
            {
                return;
            }
            
            // Hidden while it settles. The cloak comes off when the freeze starts.
            body.AddBuff(RoR2Content.Buffs.Cloak);
            // Resets the body's state machine to its main state before the freeze.
            bodyStateMachine?.SetNextStateToMain();
        }
        
        void FixedUpdate()
        {
            if (!NetworkServer.active || body == null)
            {
                return;
            }
            
            CharacterMotor motor = body.characterMotor;
            if (motor != null)
            {
                // Stops horizontal movement and rising, but lets them fall.
                motor.velocity = new Vector3(0f, Mathf.Min(0f, motor.velocity.y), 0f);
            }
            
            // Cleared every tick rather than once, since entering a freeze can set it again.
            if (!canBeExecuted && body.healthComponent != null)
            {
                body.healthComponent.isInFrozenState = false;
            }
            
            // Only advances on the server.
            age += Time.fixedDeltaTime;
            
            if (!Frozen)
            {
                // After 0.5 s, the cloak gives way to the look buff and the first freeze.
                if (age >= SettleTime)
                {
                    Frozen = true;
                    body.RemoveBuff(RoR2Content.Buffs.Cloak);
                    if (lookBuff != null)
                    {
                        body.AddBuff(lookBuff);
                    }
                    
                    Freeze();
                }
                
                return;
            }
            
            // Keeps them frozen even once the freeze's stun ends.
            refreezeTimer -= Time.fixedDeltaTime;
            if (refreezeTimer <= 0f)
            {
                refreezeTimer = RefreezeInterval;
                
                EntityState bodyState = bodyStateMachine != null ? bodyStateMachine.state : null;
                // Only the chosen kind of freeze counts; any other body state counts as unfrozen.
                bool frozen = gold ? bodyState is MidasTouchFrozenState : bodyState is EntityStates.FrozenState;
                // Dead bodies, and bodies without a Body state machine, are never refrozen.
                if (bodyStateMachine != null && !frozen && body.healthComponent.alive)
                {
                    Freeze();
                }
            }
        }
        
        void Freeze()
        {
            EntityStates.FrozenState freezeState = gold ? new MidasTouchFrozenState() : new EntityStates.FrozenState();
            // 100000 s is over 27 hours.
            freezeState.freezeDuration = FreezeDuration;
            // Death priority lets the freeze interrupt anything of lower priority.
            bodyStateMachine?.SetInterruptState(freezeState, InterruptPriority.Death);
        }
    }
}
