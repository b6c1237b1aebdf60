/*
 * Cloaks players and non-player-side combatants while the event runs, and reveals a body for two
 * seconds whenever it activates a combat skill. StealthComponent owns the Cloak buff: it adds the
 * buff whenever the reveal timer runs out and removes it on Reveal or when disabled. Start and the
 * body-start handler attach the component on the server, and Stop destroys every instance. An IL
 * patch on BaseAI.Target.GetBullseyePosition replaces a refresh interval with infinity for targets
 * carrying the component.
 */
using BepInEx.Configuration;
using HG;
using MonoMod.Cil;
using RoR2;
using RoR2.CharacterAI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    public class EventStealthMission : AbstractEvent
    {
        public override EventTags Tags => EventTags.HidesPlayers;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents) => true;

        public override string GetEventConfigName() => "StealthMission";

        public override string GetAnnouncement() => "ANNOUNCE_EVENT_STEALTH_MISSION".Lang();

        public override string GetDescription() => "Players and monsters are cloaked, and each side only fires at where it last saw the other. Attacking reveals a player or monster for 2 seconds.";

        public override string GetPopupDescription() => "Everyone is cloaked until they attack.";

        public override string GetConditionDescription() => "";

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.RoR2.CharacterBody.OnSkillActivated += CharacterBody_OnSkillActivated;
            IL.RoR2.CharacterAI.BaseAI.Target.GetBullseyePosition += Target_GetBullseyePosition;
        }

        private void Target_GetBullseyePosition(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // Matches the first float constant 2 in the method, which the log text names as the
            // cloaked target's update interval. If no match is found, the method is left
            // unchanged.
            if (!cursor.TryGotoNext(
                MoveType.After,
                x => x.MatchLdcR4(2)))
            {
                Log.LogError("Could not find the cloaked target's update interval in BaseAI.Target.GetBullseyePosition.");
                return;
            }
            // After the match, the 2 is on the stack and Ldarg_0 pushes the Target. The delegate
            // consumes both and returns positive infinity while the mod is enabled, the event is
            // active and the target has a StealthComponent; otherwise it returns the original
            // interval.
            cursor.Emit(Mono.Cecil.Cil.OpCodes.Ldarg_0);
            cursor.EmitDelegate((float interval, BaseAI.Target target) => ModConfig.Enabled.Value && IsActive() && target.characterBody != null && target.characterBody.GetComponent<StealthComponent>() != null
                                        ? float.PositiveInfinity
                                        : interval);
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && IsCloaked(body))
            {
                // EnsureComponent keeps a body reached both here and by Start down to a single
                // component.
                body.gameObject.EnsureComponent<StealthComponent>();
            }
        }

        private static bool IsCloaked(CharacterBody body)
        {
            // Only combat characters hide: players and bodies not on the players' side, never neutral ones.
            return body != null && body.teamComponent != null
                   && body.teamComponent.teamIndex != TeamIndex.Neutral
                   && (body.isPlayerControlled || !Helper.IsPlayersSide(body));
        }

        private void CharacterBody_OnSkillActivated(On.RoR2.CharacterBody.orig_OnSkillActivated orig, CharacterBody self, GenericSkill skill)
        {
            orig(self, skill);
            // Reveal runs after orig, only on the server and only for combat skills, so non-combat
            // skills leave the body hidden.
            if (NetworkServer.active && skill != null && skill.isCombatSkill && self.TryGetComponent(out StealthComponent stealth))
            {
                stealth.Reveal();
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // ToList takes a snapshot of the body list. Only living bodies are cloaked here; later
            // bodies come through the body-start handler.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body.healthComponent != null && body.healthComponent.alive && IsCloaked(body))
                {
                    body.gameObject.EnsureComponent<StealthComponent>();
                }
            }
        }

        public override void Stop()
        {
            foreach (CharacterBody body in CharacterBody.instancesList)
            {
                if (body != null && body.TryGetComponent(out StealthComponent stealth))
                {
                    // Destroying the component disables it, and OnDisable then removes the Cloak
                    // buff.
                    Object.Destroy(stealth);
                }
            }
        }

        public class StealthComponent : MonoBehaviour
        {
            private const float revealDuration = 2f;

            private CharacterBody body;
            private bool cloaked;
            /// <summary>
            /// Seconds left visible. Zero or below means the next FixedUpdate cloaks the body.
            /// </summary>
            private float revealTimer;

            private void Awake()
            {
                body = GetComponent<CharacterBody>();
            }

            public void Reveal()
            {
                revealTimer = revealDuration;
                SetCloaked(false);
            }

            private void FixedUpdate()
            {
                // The timer counts down in fixed steps. A new component starts at zero, so its
                // first FixedUpdate adds the buff.
                if (revealTimer > 0f)
                {
                    revealTimer -= Time.fixedDeltaTime;
                }
                if (revealTimer <= 0f)
                {
                    SetCloaked(true);
                }
            }

            private void SetCloaked(bool value)
            {
                // A call with the state already set does nothing, so the buff is added or removed
                // exactly once per change.
                if (body == null || cloaked == value)
                {
                    return;
                }
                cloaked = value;
                if (value)
                {
                    body.AddBuff(RoR2Content.Buffs.Cloak);
                }
                else
                {
                    body.RemoveBuff(RoR2Content.Buffs.Cloak);
                }
            }

            private void OnDisable()
            {
                SetCloaked(false);
            }
        }
    }
}
