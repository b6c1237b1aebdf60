using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RandomEvents
{
    // Players pass their role on by touching the player who has it. Monsters are pointed
    // at the targets the event picks.
    public abstract class TagEvent : AbstractEvent
    {
        /// <summary>
        /// Monsters are redirected and speeds are checked twice a second, not every fixed update.
        /// </summary>
        const float RetargetInterval = 0.5f;

        ConfigEntry<float> TouchDistance;
        ConfigEntry<float> TagBackDelay;
        ConfigEntry<int> ChaserSpeedStacks;
        ConfigEntry<int> RunnerSlowStacks;

        // After a tag, speeds are left alone until the tag back delay has run out.
        bool speedsPending;

        // The chasers run faster, the runners are slower.
        readonly BuffTracker buffs = new BuffTracker();
        readonly BuffTracker speedBuffs = new BuffTracker();
        /// <summary>
        /// Last role seen per player, so stacks are only reset when that role changes.
        /// </summary>
        readonly Dictionary<CharacterBody, bool> chasers = new Dictionary<CharacterBody, bool>();

        protected CharacterBody tagged;
        float tagBackTimer;
        float retargetTimer;

        protected abstract string TaggedMessageToken { get; }
        protected abstract bool IsInvincible(CharacterBody player);

        // Chasers are the players who move toward the one with the role.
        protected abstract bool IsChaser(CharacterBody player);

        // Applied to hits by a player, or their minions, on bodies outside the player team.
        protected abstract float DamageFactor(CharacterBody player, int playerCount);

        // The body a monster should target, given the living players ordered by distance, or null to keep its target.
        protected abstract CharacterBody RedirectMonster(CharacterBody current, List<CharacterBody> players);

        /// <summary>
        /// Excluding its own tags keeps two such events from running together. Events that hide
        /// players are excluded too.
        /// </summary>
        public override EventTags Tags { get; } = EventTags.MarksPlayers | EventTags.ChangesPlayerDamage | EventTags.ChangesMonsterTargets;
        public override EventTags ExcludedTags { get; } = EventTags.MarksPlayers | EventTags.ChangesPlayerDamage | EventTags.HidesPlayers | EventTags.ChangesMonsterTargets;
        
        public override bool LoadCondition()
        {
            return true;
        }

        /// <summary>
        /// Passing the role by touch needs a second living player.
        /// </summary>
        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return Helper.GetLivingPlayerBodies().Count >= 2;
        }

        public override string GetConditionDescription()
        {
            return "At least two players are alive.";
        }

        protected override void AddConfig(ConfigFile config)
        {
            // Negative values are treated as zero in AreTouching.
            TouchDistance = config.Bind(GetEventConfigName(), "Touch Distance", 1.5f, "How close two players must get to touch, in meters between their edges.");
            TagBackDelay = config.Bind(GetEventConfigName(), "Tag Back Delay", 2f, "Seconds after the role passed on before it can pass on again. Until then, everyone keeps their speed.");
            ChaserSpeedStacks = config.Bind(GetEventConfigName(), "Chaser Speed Stacks", 2, "Stacks of Hunter's Harpoon's speed buff for the players who chase, 25% faster each.");
            RunnerSlowStacks = config.Bind(GetEventConfigName(), "Runner Slow Stacks", 3, "Stacks of a 10% slow for the players who run away.");
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
            On.RoR2.HealthComponent.TakeDamage += HealthComponent_TakeDamage;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        // Buffs shown on the player with the role.
        protected virtual BuffDef[] RoleBuffs => new[] { RoR2Content.Buffs.LunarDetonationCharge };

        // Applied to allied hits on bodies outside the player team that no player owns.
        protected virtual float UnownedAllyDamageFactor => 1f;

        void HealthComponent_TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo damageInfo)
        {
            // Applies only on the server while this event runs; otherwise the hit goes through
            // unchanged.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && damageInfo != null && self.body != null)
            {
                // Only player-controlled bodies are covered, not their minions.
                if (self.body.isPlayerControlled && IsInvincible(self.body))
                {
                    damageInfo.rejected = true;
                }
                else if (damageInfo.attacker != null && TeamComponent.GetObjectTeam(damageInfo.attacker) == TeamIndex.Player && self.body.teamComponent.teamIndex != TeamIndex.Player)
                {
                    // Hits owned by a player are adjusted by DamageFactor,
                    // other allied hits by UnownedAllyDamageFactor.
                    CharacterBody owningPlayer = GetOwningPlayer(damageInfo.attacker);
                    float factor = owningPlayer != null ? DamageFactor(owningPlayer, Helper.GetLivingPlayerBodies().Count) : UnownedAllyDamageFactor;
                    // A factor of 0.5 halves the hit. Zero or less rejects it and shows the
                    // rejection effect instead.
                    if (factor > 0f)
                    {
                        damageInfo.damage *= factor;
                    }
                    else
                    {
                        damageInfo.rejected = true;
                        EffectManager.SpawnEffect(HealthComponent.AssetReferences.damageRejectedPrefab, new EffectData { origin = damageInfo.position }, true);
                    }
                }
            }
            
            orig.Invoke(self, damageInfo);
        }
        
        // The player behind a hit, through the minion ownership chain.
        static CharacterBody GetOwningPlayer(GameObject attacker)
        {
            // Attackers without a CharacterBody count as unowned.
            CharacterMaster master = attacker.TryGetComponent(out CharacterBody body) ? body.master : null;
            // Depth limit to be sure a cycle in the chain doesn't get in the way.
            for (int depth = 0; master != null && depth < 10; depth++)
            {
                if (master.playerCharacterMasterController != null)
                {
                    // A player master with no body yields null, so the hit falls back to
                    // UnownedAllyDamageFactor.
                    return master.GetBody();
                }

                master = master.minionOwnership != null ? master.minionOwnership.ownerMaster : null;
            }

            return null;
        }

        void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive())
            {
                return;
            }
            
            List<CharacterBody> players = Helper.GetLivingPlayerBodies();

            // Nobody has the role, pick a random player.
            if (tagged == null || !tagged.healthComponent.alive)
            {
                // With no living players, Tag(null) clears the role buffs, and the pick is retried
                // on the next tick.
                Tag(players.Count > 0 ? players[RoR2Application.rng.RangeInt(0, players.Count)] : null);
            }
            
            // Keeps counting below zero, so once the delay has passed, any touch tags at once.
            tagBackTimer -= Time.fixedDeltaTime;
            if (tagged != null && tagBackTimer <= 0f)
            {
                // When several players touch the one with the role, the first in list order takes
                // it.
                CharacterBody toucher = players.FirstOrDefault(
                    (player) => player != tagged && AreTouching(player, tagged));
                if (toucher != null)
                {
                    Tag(toucher);
                }
            }
            
            retargetTimer -= Time.fixedDeltaTime;
            if (retargetTimer <= 0f)
            {
                retargetTimer = RetargetInterval;
                
                RetargetMonsters(players);

                // Speeds only update once the tag back delay has run out.
                if (tagBackTimer <= 0f)
                {
                    speedsPending = false;
                }
                // With a 2 s delay, speeds change at the first retarget tick after 2 s, so up to
                // 2.5 s after the tag.
                if (!speedsPending)
                {
                    UpdateSpeeds(players);
                }
            }

            Tick(players);
        }

        // Called every fixed update while the event is active.
        protected virtual void Tick(List<CharacterBody> players)
        {
        }
        
        void UpdateSpeeds(List<CharacterBody> players)
        {
            // Only a change in role gets the stacks reapplied.
            foreach (CharacterBody player in players)
            {
                // Asked after the tag, so IsChaser sees the new holder.
                bool chaser = IsChaser(player);
                if (!chasers.TryGetValue(player, out bool wasChaser) || wasChaser != chaser)
                {
                    chasers[player] = chaser;
                    // Old stacks are removed before new ones are added, so a role change never
                    // mixes chaser and runner buffs.
                    speedBuffs.Remove(player);
                    if (chaser)
                    {
                        // A zero or negative stack count adds nothing.
                        for (int i = 0; i < ChaserSpeedStacks.Value; i++)
                        {
                            speedBuffs.Add(player, DLC1Content.Buffs.KillMoveSpeed);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < RunnerSlowStacks.Value; i++)
                        {
                            speedBuffs.Add(player, DLC3Content.Buffs.Slow10Stacking);
                        }
                    }
                }
            }
        }

        bool AreTouching(CharacterBody a, CharacterBody b)
        {
            // With radii of 1 and 1 and the default 1.5 m, players touch when their cores are
            // within 3.5 m.
            return Vector3.Distance(a.corePosition, b.corePosition) <= a.radius + b.radius + Mathf.Max(0f, TouchDistance.Value);
        }
        
        void Tag(CharacterBody body)
        {
            // Role buffs come off the previous holder first, also when the role is cleared.
            buffs.RemoveAll();
            
            // Not for the very first tag, that's the start of the event.
            speedsPending = tagged != null;
            
            tagged = body;
            // A negative delay counts as zero, so the role can pass again on the next tick.
            tagBackTimer = Mathf.Max(0f, TagBackDelay.Value);
            if (tagged == null)
            {
                return;
            }

            foreach (BuffDef buff in RoleBuffs)
            {
                buffs.Add(tagged, buff);
            }
            
            // Announced on every tag, including the random first pick.
            ChatHelper.SendEventMessage(TaggedMessageToken, ChatHelper.GetColoredPlayerName(tagged));
        }
        
        // Points every monster's AI at the body RedirectMonster picks and refreshes its attention.
        void RetargetMonsters(List<CharacterBody> players)
        {
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList)
            {
                // Player and neutral masters are never redirected.
                if (master == null || master.teamIndex == TeamIndex.Player || master.teamIndex == TeamIndex.Neutral)
                {
                    continue;
                }
                
                foreach (RoR2.CharacterAI.BaseAI ai in master.AiComponents)
                {
                    // Only AIs that already have an enemy are redirected.
                    if (ai == null || ai.currentEnemy == null || ai.body == null)
                    {
                        continue;
                    }
                    
                    CharacterBody current = ai.currentEnemy.gameObject != null
                        ? ai.currentEnemy.gameObject.GetComponent<CharacterBody>()
                        : null;

                    // Players are sorted per AI, nearest first, so each monster gets its own
                    // order.
                    CharacterBody target = RedirectMonster(current,
                        players.OrderBy((player) => Vector3.Distance(player.corePosition, ai.body.corePosition)).ToList());
                    
                    // Keeping the current target leaves the attention unchanged.
                    if (target != null && target != current)
                    {
                        ai.currentEnemy.gameObject = target.gameObject;
                        ai.currentEnemy.bestHurtBox = target.mainHurtBox;

                        ai.enemyAttention = ai.enemyAttentionDuration;
                    }
                }
            }
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // The first fixed update then picks a random holder.
            tagged = null;
            // Zero, so monsters are redirected on the first tick.
            retargetTimer = 0f;

            speedsPending = false;
        }

        public override void Stop()
        {
            buffs.RemoveAll();
            // Removes the chaser and runner stacks. Clearing chasers makes the next run reapply
            // them.
            speedBuffs.RemoveAll();
            chasers.Clear();
            tagged = null;
        }
    }
}
