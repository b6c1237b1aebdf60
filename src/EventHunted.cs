/*
 * While the event is active on the server, one living player is the hunted target. Every half
 * second, AI masters that are neither on the player team nor neutral are pointed at that player,
 * and a new target is picked when the current one is gone or dead. Each eligible monster body also
 * holds stacks of a move-speed buff that grow with its distance from the hunted player.
 * speedStacks records how many stacks the event itself added, so updates change only those stacks
 * and Stop can remove exactly that many.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HG;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RandomEvents
{
    public class EventHunted : AbstractEvent
    {
        public override EventTags Tags { get { return EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterTargets; } }
        public override EventTags ExcludedTags { get { return EventTags.HidesPlayers | EventTags.ChangesMonsterTargets; } }

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return Helper.GetLivingPlayerBodies().Count >= 2;
        }

        public override string GetEventConfigName()
        {
            return "Hunted";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_HUNTED");
        }

        public override string GetDescription()
        {
            return "All monsters chase one random player. The farther away a monster is, the faster it is, up to 600% speed.";
        }

        public override string GetPopupDescription()
        {
            return "Every monster is after one of you!";
        }

        public override string GetConditionDescription()
        {
            return "At least two players are alive.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        /// <summary>
        /// Seconds between passes that retarget monsters and recompute speed stacks.
        /// </summary>
        const float RetargetInterval = 0.5f;
        /// <summary>
        /// Speed rule: past 40 units from the hunted player, each started 20 units adds one step,
        /// up to 8 steps. Each step is 3 buff stacks.
        /// </summary>
        const int StacksPerSpeedUp = 3;
        const float SpeedUpDistance = 40;
        const float DistancePerStack = 20;
        const int MaxStacks = 8;

        /// <summary>
        /// Only holds bodies with a positive count. Destroyed bodies are pruned at the start of
        /// each update.
        /// </summary>
        readonly Dictionary<CharacterBody, int> speedStacks = new Dictionary<CharacterBody, int>();

        CharacterBody hunted;
        float retargetTimer;

        public override void Preload()
        {
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive())
            {
                return;
            }

            // Start sets the timer to 0, so the first tick after activation runs a full pass at
            // once.
            retargetTimer -= Time.fixedDeltaTime;

            if (retargetTimer > 0f)
            {
                return;
            }

            retargetTimer = RetargetInterval;

            // The null check also catches a destroyed body, since Unity objects compare equal to
            // null once destroyed.
            if (hunted == null || !hunted.healthComponent.alive)
            {
                ChooseHunted();
            }

            if (hunted != null)
            {
                TargetHunted();
            }

            // Runs even with no hunted player; every count is then 0, which strips all added
            // stacks.
            UpdateSpeeds();
        }

        private void UpdateSpeeds()
        {
            // Destroyed bodies test false. They are dropped without removing buffs, and the list
            // copy lets the dictionary change during the loop.
            foreach (CharacterBody stale in speedStacks.Keys.Where(body => !body).ToList())
            {
                speedStacks.Remove(stale);
            }

            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                // Skips player-side and neutral bodies, so only enemy monsters are sped up.
                if (body == null || !body.healthComponent.alive || Helper.IsPlayersSide(body) || body.teamComponent.teamIndex == TeamIndex.Neutral)
                {
                    continue;
                }

                int stacks = 0;

                if (hunted != null)
                {
                    float beyond = Vector3.Distance(body.corePosition, hunted.corePosition) - SpeedUpDistance;
                    // Example: at 75 units beyond is 35, floor(35/20)+1 = 2 steps, so 6 stacks. At
                    // 200 units beyond is 160, 9 steps are clamped to 8, so 24 stacks. At 40 units
                    // or less the count is 0.
                    stacks = beyond <= 0 ? 0 : Mathf.Clamp(Mathf.FloorToInt(beyond / Mathf.Max(1f, DistancePerStack)) + 1, 0, Mathf.Max(0, MaxStacks)) * StacksPerSpeedUp;
                }

                SetSpeedStacks(body, stacks);
            }
        }

        private void SetSpeedStacks(CharacterBody body, int stacks)
        {
            // Untracked bodies start from 0. Stacks are added or removed one at a time until the
            // count matches.
            int current = speedStacks.GetValueOrDefault(body);

            while (current < stacks)
            {
                body.AddBuff(DLC1Content.Buffs.KillMoveSpeed);
                current++;
            }

            while (current > stacks)
            {
                body.RemoveBuff(DLC1Content.Buffs.KillMoveSpeed);
                current--;
            }

            if (stacks > 0)
            {
                speedStacks[body] = stacks;
            }
            else
            {
                speedStacks.Remove(body);
            }
        }

        private void ChooseHunted()
        {
            List<CharacterBody> bodies = Helper.GetLivingPlayerBodies();
            // RangeInt's upper bound is exclusive, so any living player can be chosen.
            hunted = bodies.Count > 0 ? bodies[RoR2Application.rng.RangeInt(0, bodies.Count)] : null;

            if (hunted != null)
            {
                ChatHelper.SendEventMessage("EVENT_HUNTED_TARGET", ChatHelper.GetColoredPlayerName(hunted));
            }
        }

        /// <summary>
        /// Redirects only AIs that already have an enemy slot; AIs with a null currentEnemy are
        /// skipped. Each redirected AI's attention is refilled to its full duration.
        /// </summary>
        private void TargetHunted()
        {
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                if (master == null || master.teamIndex == TeamIndex.Player || master.teamIndex == TeamIndex.Neutral)
                {
                    continue;
                }

                foreach (BaseAI ai in master.AiComponents)
                {
                    if (ai == null || ai.currentEnemy == null)
                    {
                        continue;
                    }

                    ai.currentEnemy.gameObject = hunted.gameObject;
                    ai.currentEnemy.bestHurtBox = hunted.mainHurtBox;
                    ai.enemyAttention = ai.enemyAttentionDuration;
                }
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Clearing the target makes the first pass choose a player and announce the choice.
            retargetTimer = 0f;
            hunted = null;
        }

        public override void Stop()
        {
            hunted = null;

            // The keys are copied because SetSpeedStacks removes entries while the loop runs.
            // Destroyed bodies are skipped and then dropped by the Clear call.
            foreach (CharacterBody body in speedStacks.Keys.ToList())
            {
                if (body)
                {
                    SetSpeedStacks(body, 0);
                }
            }

            speedStacks.Clear();
        }
    }
}
