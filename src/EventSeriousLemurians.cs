/*
 * Turns Lemurians into suicide chargers on the server while the event is active. Each player gets
 * new Lemurians on a schedule that tightens to every 0.1 s during two waves centered in the
 * event's duration. Lemurians already present at Start and any starting later are recruited if
 * they are enemy non-elites. Each converted master has its AI drivers replaced by one sprinting
 * chase driver, and gets CutHp stacks, a Slowdown speed multiplier and the AttackSpeedOnCrit buff.
 * Dictionaries record all of this so Stop can undo it. A throttled fixed update retargets, speeds
 * up and kills each one near a player, and the death hook detonates it through
 * EventExplodingCorpses.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RandomEvents
{
    public class EventSeriousLemurians : AbstractEvent
    {
        public override EventTags Tags => EventTags.OnlyAffectsMonsters
            | EventTags.SpawnsExtraMonsters | EventTags.MonstersExplode;
        /// <summary>
        /// Elite Lemurians are never converted, and events carrying either of these tags are
        /// excluded alongside this one.
        /// </summary>
        public override EventTags ExcludedTags => EventTags.MonstersExplode | EventTags.MakesMonstersElite;

        private AsyncOperationHandle<CharacterSpawnCard> Lemurian;

        /// <summary>
        /// The keys are the converted masters and the values are their original driver arrays,
        /// restored by Stop. The death handler removes the entry, so each master detonates at most
        /// once.
        /// </summary>
        private readonly Dictionary<CharacterMaster, AISkillDriver[]> lemurians = new Dictionary<CharacterMaster, AISkillDriver[]>();
        /// <summary>
        /// Only holds masters that actually received stacks, so Stop removes exactly what was
        /// given.
        /// </summary>
        private readonly Dictionary<CharacterMaster, int> healthStacks = new Dictionary<CharacterMaster, int>();
        /// <summary>
        /// Records only bodies that lacked the buff before, so Stop never strips a buff this event
        /// did not add.
        /// </summary>
        private readonly HashSet<CharacterBody> buffedBodies = new HashSet<CharacterBody>();
        /// <summary>
        /// The next spawn time per player, in Time.fixedTime seconds.
        /// </summary>
        private readonly Dictionary<CharacterBody, float> nextSpawns = new Dictionary<CharacterBody, float>();
        private float updateTimer;
        /// <summary>
        /// Reference point for the wave windows in IsInWave.
        /// </summary>
        private float startTime;

        private const float UpdateInterval = 0.1f;
        private const float MinDistance = 30f;
        private const float MaxDistance = 50f;
        private const float MinInterval = 1.5f;
        private const float MaxInterval = 3f;
        /// <summary>
        /// Counts every converted master, including recruited ones, so recruits use up spawn slots.
        /// </summary>
        private const int MaxAlive = 20;
        private const int Waves = 2;
        private const float WaveDuration = 8f;
        /// <summary>
        /// Also the step NextSpawn uses to probe for the start of a wave.
        /// </summary>
        private const float WaveInterval = 0.1f;
        /// <summary>
        /// Added to both bodies' radii to get the detonation range.
        /// </summary>
        private const float ExplodeDistance = 3f;
        private const float MoveSpeedMultiplier = 1.5f;
        /// <summary>
        /// Gives 1 / 0.5 - 1 = 1 CutHp stack in MakeSerious.
        /// </summary>
        private const float HealthMultiplier = 0.5f;

        public override bool LoadCondition() { return true; }

        public override bool Condition(List<AbstractEvent> activeOtherEvents) { return EventExplodingCorpses.PlayersFightAtRange(); }

        public override string GetEventConfigName() { return "SeriousLemurians"; }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_SERIOUS_LEMURIANS");
        }

        public override string GetDescription()
        {
            return "Lemurians keep appearing 30 to 50 meters from each player, every 1.5 to 3 seconds, and every 0.1 seconds during two waves. Up to 20 are alive at once. The Lemurians already there, and those the director spawns, join them, unless they are elites. They don't attack, but sprint at the nearest player, half again as fast as usual and at least as fast as the slowest player. They have half their usual health, and the look of the monsters of \"ExplodingCorpses\". They explode like the monsters of \"ExplodingCorpses\" when they get close to a player or when they are killed, and leave no corpse.";
        }

        public override string GetPopupDescription()
        {
            return "Lemurians charge at you and explode!";
        }

        public override string GetConditionDescription()
        {
            return "Players have sufficient means to do ranged damage.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            Lemurian = Addressables.LoadAssetAsync<CharacterSpawnCard>("RoR2/Base/Lemurian/cscLemurian.asset");
        }

        public override void Hook()
        {
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
            GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        }

        /// <summary>
        /// Only masters still in the dictionary detonate. Because Stop clears it, Lemurians dying
        /// after the event ends no longer explode.
        /// </summary>
        private void GlobalEventManager_onCharacterDeathServer(DamageReport damageReport)
        {
            CharacterMaster master = damageReport?.victimMaster;
            if (NetworkServer.active && master != null && damageReport.victimBody != null && lemurians.Remove(master))
            {
                EventExplodingCorpses.Detonate(damageReport.victimBody, damageReport.victimBody.gameObject);
            }
        }

        private void RoR2Application_onFixedUpdate()
        {
            if (!NetworkServer.active || !IsActive()) return;

            this.updateTimer -= Time.fixedDeltaTime;
            // Throttles the work to once per UpdateInterval. Start sets the timer to 0, so the
            // first frame runs.
            if (this.updateTimer > 0f) return;
            this.updateTimer = UpdateInterval;

            // Destroyed masters compare equal to null in Unity; the copy lets them be removed
            // while iterating.
            foreach (CharacterMaster master in lemurians.Keys.Where(master => master == null).ToList())
            {
                lemurians.Remove(master);
            }

            List<CharacterBody> players = Helper.GetLivingPlayerBodies();
            // Without living players nothing spawns and nothing charges.
            if (players.Count == 0) return;

            float now = Time.fixedTime;
            bool mayRecruit = MayRecruit();
            foreach (CharacterBody player in players)
            {
                // A player seen for the first time is scheduled 0.5 to 1.5 s later rather than
                // spawned for at once.
                if (!nextSpawns.TryGetValue(player, out float next)) nextSpawns[player] = now + RoR2Application.rng.RangeFloat(0.5f, 1.5f);
                else if (now >= next)
                {
                    // The schedule advances even when the cap or MayRecruit blocks the spawn, so
                    // skipped spawns are not made up later.
                    nextSpawns[player] = NextSpawn(now);
                    if (mayRecruit && lemurians.Count < Mathf.Max(0, MaxAlive)) Spawn(player);
                }
            }

            float slowestPlayer = players.Min(SprintSpeed);
            // Iterates a copy because a charge can end in a death that changes the dictionary.
            foreach (CharacterMaster master in lemurians.Keys.ToList()) Charge(master, players, slowestPlayer);
        }

        /// <summary>
        /// Outside the Simulacrum this is always true. Inside it, it requires a wave controller
        /// that is unfinished, has no running timer and is not at full progress.
        /// </summary>
        private static bool MayRecruit()
        {
            return Run.instance is not InfiniteTowerRun tower
                || tower.waveController != null
                    && !tower.waveController.isFinished && !tower.waveController.isTimerActive && !tower.waveController.HasFullProgress();
        }

        /// <summary>
        /// Treats the moveSpeed of a sprinting body as already including the sprint multiplier.
        /// </summary>
        private static float SprintSpeed(CharacterBody body)
        {
            return body.isSprinting ? body.moveSpeed : body.moveSpeed * body.sprintingSpeedMultiplier;
        }

        /// <summary>
        /// Divides out the current Slowdown multiplier to get the base sprint speed. For example, a
        /// sprint of 14 under 1.5 gives about 9.33; a slowest player at 19.5 then needs about 2.09,
        /// which beats 1.5. It re-applies only when the change exceeds 2% of the current value.
        /// </summary>
        private void KeepUp(CharacterBody body, float slowestPlayer)
        {
            float current = body.TryGetComponent(out Slowdown deboost) && deboost.moveSpeedMultiplier > 0f ? deboost.moveSpeedMultiplier : 1f;
            float sprint = SprintSpeed(body) / current; // their speed without charging
            float multiplier = Mathf.Max(MoveSpeedMultiplier, sprint > 0f ? slowestPlayer / sprint : 1f);
            if (Mathf.Abs(multiplier - current) > current * 0.02f) Slowdown.Apply(body, 1f, multiplier);
        }

        /// <summary>
        /// 0.1 s inside a wave, otherwise a random 1.5 to 3 s.
        /// </summary>
        private float NextInterval(float now)
        {
            if (IsInWave(now)) return Mathf.Max(0.1f, WaveInterval);
            float minimum = Mathf.Max(0.1f, MinInterval);
            return RoR2Application.rng.RangeFloat(minimum, Mathf.Max(minimum, MaxInterval));
        }

        /// <summary>
        /// Wave i is centered at duration × (i + 0.5) / waves and lasts WaveDuration. For a 60 s
        /// event, the windows are 11–19 s and 41–49 s after start.
        /// </summary>
        private bool IsInWave(float now)
        {
            int waves = Mathf.Max(0, Waves);
            float duration = Mathf.Max(1f, ModConfig.EventDuration.Value);
            float time = now - this.startTime;
            for (int i = 0; i < waves; i++)
            {
                float around = duration * (i + 0.5f) / waves;
                if (Mathf.Abs(time - around) <= WaveDuration / 2f) return true;
            }
            return false;
        }

        /// <summary>
        /// Pulls the next spawn forward to the start of a wave that begins before it. At 10 s after
        /// start with a normal time of 12.5 s, the 0.1 s probes first hit the wave at about 11 s.
        /// </summary>
        private float NextSpawn(float now)
        {
            float normal = now + NextInterval(now);
            for (float time = now + WaveInterval; time < normal; time += WaveInterval)
            {
                if (IsInWave(time) && !IsInWave(now)) return time;
            }
            return normal;
        }

        private void Spawn(CharacterBody player)
        {
            CharacterSpawnCard card = Lemurian.WaitForCompletion();
            float minDistance = Mathf.Max(0f, MinDistance);
            // Searches 30 to 50 m from the player's feet and rejects any result closer than 15 m.
            Vector3? position = Helper.FindGroundPositionNear(player.footPosition, minDistance, Mathf.Max(minDistance, MaxDistance));
            if (card == null || position == null || Vector3.Distance(position.Value, player.footPosition) < minDistance / 2f) return;
            CharacterMaster master = Helper.SpawnMonster(card, position.Value);
            if (master != null) MakeSerious(master);
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            // Also fires for Lemurians this event spawned; MakeSerious returns early for whichever
            // conversion comes second.
            if (ModConfig.Enabled.Value && NetworkServer.active && IsActive() && IsMonsterLemurian(body))
            {
                MakeSerious(body.master);
            }
        }

        // A living Lemurian that is neither an ally, neutral nor an elite.
        private static bool IsMonsterLemurian(CharacterBody body)
        {
            if (body == null || body.master == null) return false;
            if (body.bodyIndex != BodyCatalog.FindBodyIndex("LemurianBody")) return false;
            if (body.teamComponent == null || body.teamComponent.teamIndex == TeamIndex.Player || body.teamComponent.teamIndex == TeamIndex.Neutral) return false;
            if (body.healthComponent == null || !body.healthComponent.alive) return false;
            return !IsElite(body);
        }

        private static bool IsElite(CharacterBody body)
        {
            Inventory inventory = body.master.inventory;
            // Checks both the body flag and elite equipment in the master's inventory.
            return body.isElite || (inventory != null && EliteCatalog.GetEliteDefFromEquipmentIndex(inventory.currentEquipmentIndex) != null);
        }

        private void MakeSerious(CharacterMaster master)
        {
            // Requires a BaseAI and saves the original driver array before replacing it.
            if (lemurians.ContainsKey(master) || !master.TryGetComponent(out BaseAI ai)) return;
            lemurians[master] = ai.skillDrivers;

            AISkillDriver driver = master.gameObject.AddComponent<AISkillDriver>();
            // Stop finds and destroys the added driver by this name.
            driver.customName = "SeriousLemuriansCharge";
            // With no skill slot the driver never attacks. The Custom target is filled in by
            // Charge.
            driver.skillSlot = SkillSlot.None;
            driver.moveTargetType = AISkillDriver.TargetType.Custom;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            driver.shouldSprint = true;
            ai.skillDrivers = new[] { driver };

            // The 0.01 floor avoids dividing by zero. A multiplier of 0.25 would give 3 stacks and
            // 1 would give none.
            int stacks = Mathf.Max(0, Mathf.RoundToInt(1f / Mathf.Max(0.01f, HealthMultiplier) - 1f));
            if (stacks > 0 && master.inventory != null)
            {
                master.inventory.GiveItemPermanent(RoR2Content.Items.CutHp, stacks);
                healthStacks[master] = stacks;
            }

            // If the master has no body yet, the speed, buff and corpse changes are skipped here;
            // KeepUp still sets the speed on later updates.
            CharacterBody body = master.GetBody();
            if (body != null)
            {
                Slowdown.Apply(body, 1f, MoveSpeedMultiplier);
                if (!body.HasBuff(RoR2Content.Buffs.AttackSpeedOnCrit))
                {
                    body.AddBuff(RoR2Content.Buffs.AttackSpeedOnCrit);
                    buffedBodies.Add(body);
                }
                // The model is destroyed on death, so no corpse remains.
                if (body.healthComponent != null) body.healthComponent.NetworkdestroyModelOnDeath = true;
            }
        }

        private void Charge(CharacterMaster master, List<CharacterBody> players, float slowestPlayer)
        {
            CharacterBody body = master.GetBody();
            if (body == null || body.healthComponent == null || !body.healthComponent.alive) return;
            KeepUp(body, slowestPlayer);

            // The list of players is never empty here, since the update returns earlier when it
            // is.
            CharacterBody target = players.OrderBy(player => (player.corePosition - body.corePosition).sqrMagnitude).First();
            // The target is only reset when the nearest player changes.
            if (master.TryGetComponent(out BaseAI ai) && (ai.customTarget == null || ai.customTarget.gameObject != target.gameObject))
            {
                ai.SetCustomTargetGameObject(target.gameObject);
            }

            // Compared squared. With radii of 1 and 1 the range is 5 m, checked against 25.
            float range = Mathf.Max(0f, ExplodeDistance) + body.radius + target.radius;
            if ((target.corePosition - body.corePosition).sqrMagnitude <= range * range)
            {
                // This death goes through the death hook, which performs the detonation.
                body.healthComponent.Suicide(body.gameObject);
            }
        }

        public override void Prepare() { }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            lemurians.Clear();
            healthStacks.Clear();
            buffedBodies.Clear();
            nextSpawns.Clear();
            this.updateTimer = 0f;
            this.startTime = Time.fixedTime;
            // Converts every living enemy non-elite Lemurian already in the run, iterating a copy
            // of the instances list.
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList.ToList())
            {
                if (master != null && IsMonsterLemurian(master.GetBody())) MakeSerious(master);
            }
        }

        /// <summary>
        /// Only masters still alive with a BaseAI are restored. Their added driver, saved drivers,
        /// target, CutHp stacks, speed multiplier and corpse setting are all reverted.
        /// </summary>
        public override void Stop()
        {
            foreach ((CharacterMaster master, AISkillDriver[] skillDrivers) in lemurians)
            {
                if (master == null) continue;
                if (master.TryGetComponent(out BaseAI ai))
                {
                    foreach (AISkillDriver driver in master.GetComponents<AISkillDriver>().Where(driver => driver.customName == "SeriousLemuriansCharge"))
                    {
                        UnityEngine.Object.Destroy(driver);
                    }
                    ai.skillDrivers = skillDrivers;
                    ai.SetCustomTargetGameObject(null);

                    if (healthStacks.TryGetValue(master, out int stacks) && master.inventory != null)
                    {
                        master.inventory.RemoveItemPermanent(RoR2Content.Items.CutHp, stacks);
                    }

                    CharacterBody body = master.GetBody();
                    if (body != null)
                    {
                        Slowdown.Apply(body, 1f, 1f);
                        if (body.healthComponent != null) body.healthComponent.NetworkdestroyModelOnDeath = false;
                    }
                }
            }
            // Removes the buff only from recorded bodies that still have it; all state is then
            // cleared so the next Start begins empty.
            foreach (CharacterBody body in buffedBodies)
            {
                if (body != null && body.HasBuff(RoR2Content.Buffs.AttackSpeedOnCrit))
                {
                    body.RemoveBuff(RoR2Content.Buffs.AttackSpeedOnCrit);
                }
            }
            buffedBodies.Clear();
            lemurians.Clear();
            healthStacks.Clear();
            nextSpawns.Clear();
        }
    }
}
