/*
 * Shrinks non-boss enemies to a third of their scale, weakens them, doubles monster spawn credits,
 * and lets players trample shrunk human-hull monsters by touching them. ShrinkMonster gives
 * permanent ReduceCharacterScale and CutHp stacks and records them in shrunk. The RecalculateStats
 * hook reads shrunk to scale down damage, speed and armor, and Stop reads it to remove exactly
 * those stacks. Credits are doubled by the DirectorMoneyWave hook and, in Simulacrum runs, by
 * scaling the current wave controller once in Start and undoing it in Stop. A fixed-update loop
 * checks contact between players and shrunk monsters, with a cooldown for each pair kept in
 * lastTrample.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Networking;
using static RandomEvents.Log;

namespace RandomEvents
{
    public class EventSmallEnemies : AbstractEvent
    {
        /// <summary>
        /// Together with FruitStrength this fixes the exponent in StrengthShare: strength falls as
        /// size to the power ln 2 / ln 1.5, about 1.71.
        /// </summary>
        const float FruitSize = 1.5f;
        const float FruitStrength = 2f;
        /// <summary>
        /// Subtracted flat from armor after the original stat calculation.
        /// </summary>
        const float ArmorLoss = 40f;
        /// <summary>
        /// Seconds before the same player can trample the same monster again.
        /// </summary>
        const float TrampleCooldown = 0.5f;
        /// <summary>
        /// Extra margin added to both the horizontal and the vertical contact test in IsUnderfoot.
        /// </summary>
        const float TrampleReach = 0.3f;
        /// <summary>
        /// Target scale as a percent of the current scale; SizeShare clamps it to 5 to 100 percent.
        /// </summary>
        const float Size = 33f;
        const float CreditMultiplier = 2f;
        /// <summary>
        /// Percent of the player's damage dealt per trample, so 10000 means 100 times the player's
        /// damage.
        /// </summary>
        const float TrampleDamage = 10000f;

        /// <summary>
        /// Loading starts in Preload; Trample blocks on this handle if the load has not finished
        /// yet.
        /// </summary>
        private AsyncOperationHandle<GameObject> TrampleEffect;

        /// <summary>
        /// Holds the stacks given to each body so Stop can remove exactly those. Membership also
        /// gates the stat penalties and trampling, and it prevents shrinking a body twice.
        /// </summary>
        private readonly Dictionary<CharacterBody, Shrink> shrunk = new();
        /// <summary>
        /// Keyed by (player, monster) pairs; the value is the Time.fixedTime of that pair's last
        /// trample.
        /// </summary>
        private readonly Dictionary<(CharacterBody, CharacterBody), float> lastTrample = new();
        // The Simulacrum wave whose credits Start scaled, so Stop can scale them back.
        private InfiniteTowerWaveController scaledWave;
        
        private class Shrink
        {
            public CharacterMaster master;
            public int scaleStacks;
            public int healthStacks;
        }

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSize;
        
        public override EventTags ExcludedTags => EventTags.ChangesMonsterSize;

        public override bool LoadCondition()
        {
            return true;
        }

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            return DLC4Content.DLC4 != null && Run.instance != null && Run.instance.IsExpansionEnabled(DLC4Content.DLC4);
        }

        public override string GetEventConfigName()
        {
            return "SmallEnemies";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted(
                "ANNOUNCE_EVENT_SMALL_ENEMIES"
            );
        }

        public override string GetDescription()
        {
            return "Monsters shrink to a third of their size and become much weaker and slower, but twice as many spawn. Players trample the small ones by walking into them.";
        }

        public override string GetPopupDescription()
        {
            return "Twice as many tiny monsters. Walk into the small ones!";
        }

        public override string GetConditionDescription()
        {
            return "Hallowed Concepts is enabled.";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            TrampleEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniImpactVFX.prefab");
        }

        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
            On.RoR2.CombatDirector.DirectorMoneyWave.Update += DirectorMoneyWave_Update;
            RoR2Application.onFixedUpdate += RoR2Application_onFixedUpdate;
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Leftover entries from an earlier run of the event are discarded before shrinking
            // anything new.
            shrunk.Clear();
            lastTrample.Clear();
            if (Run.instance is InfiniteTowerRun towerRun && towerRun.waveController != null)
            {
                // A negative multiplier is clamped to zero so credits never turn negative.
                float multiplier = Mathf.Max(0, CreditMultiplier);
                towerRun.waveController.totalWaveCredits *= multiplier;
                towerRun.waveController.creditsPerSecond *= multiplier;
                scaledWave = towerRun.waveController;
            }
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                ShrinkMonster(body);
            }
        }

        public override void Stop()
        {
            // Iterates a copy because entries are removed inside the loop.
            foreach ((CharacterBody body, Shrink shrink) in shrunk.ToList())
            {
                Inventory inventory = shrink.master != null ? shrink.master.inventory : null;
                // Entries whose body or inventory is gone are skipped here and dropped by the
                // Clear after the loop.
                if (body == null || inventory == null)
                {
                    continue;
                }
                // Keeps the health ratio across the change in maximum: a monster at 50 of 100
                // stays at 50 percent of its restored maximum. A zero maximum counts as full.
                float healthFraction = body.healthComponent.fullHealth > 0f ? body.healthComponent.health / body.healthComponent.fullHealth : 1f;
                // Removed before RecalculateStats so the hook stops applying the damage, speed and
                // armor penalties to this body.
                shrunk.Remove(body);
                inventory.RemoveItemPermanent(DLC4Content.Items.ReduceCharacterScale, shrink.scaleStacks);
                inventory.RemoveItemPermanent(RoR2Content.Items.CutHp, shrink.healthStacks);
                body.RecalculateStats();
                body.healthComponent.Networkhealth = body.healthComponent.fullHealth * healthFraction;
            }
            shrunk.Clear();
            lastTrample.Clear();
            // The same multiplier is passed so the Simulacrum wave credits scaled in Start can be
            // divided back.
            Helper.RestoreWaveCredits(ref scaledWave, CreditMultiplier);
        }
        
        private float SizeShare
        {
            get
            {
                // With Size 33 this yields 0.33.
                return Mathf.Clamp(Size / 100f, 0.05f, 1f);
            }
        }
        
        private float StrengthShare
        {
            get
            {
                // 0.33 raised to about 1.71 gives roughly 0.15 of the original strength.
                return Mathf.Pow(SizeShare, Mathf.Log(FruitStrength) / Mathf.Log(FruitSize));
            }
        }

        // More monster credits
        private float DirectorMoneyWave_Update(On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update orig, CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient)
        {
            float monsterCredit = orig(self, deltaTime, difficultyCoefficient);
            // Off the server or while inactive, credits from the original method pass through
            // unchanged.
            if (!NetworkServer.active || !IsActive())
            {
                return monsterCredit;
            }
            return monsterCredit * Mathf.Max(0, CreditMultiplier);
        }

        // Rescale bodies
        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (NetworkServer.active && IsActive())
            {
                ShrinkMonster(body);
            }
        }

        // Shrink monsters with the reduce-character-scale item, and weaken them with cut-health items
        private void ShrinkMonster(CharacterBody body)
        {
            CharacterMaster master = body != null ? body.master : null;
            // Skips bodies with no master or inventory, bosses, dead or neutral bodies, the
            // players' side and bodies already shrunk.
            if (master == null || master.inventory == null || master.isBoss || body.healthComponent == null || !body.healthComponent.alive || body.teamComponent.teamIndex == TeamIndex.Neutral || Helper.IsPlayersSide(body) || shrunk.ContainsKey(body))
            {
                return;
            }
            Inventory inventory = master.inventory;
            // Helper computes how many ReduceCharacterScale stacks bring the scale
            // Helper.ItemScale reports down to SizeShare of it.
            int scaleStacks = Helper.ShrinkStacks(inventory, Helper.ItemScale(inventory) * SizeShare);
            float hyperbolic = 1f + inventory.GetItemCountEffective(RoR2Content.Items.CutHp);
            // Taking the health divisor as 1 + CutHp stacks, adding hyperbolic/StrengthShare −
            // hyperbolic stacks divides health by a further 1/StrengthShare. With no prior stacks,
            // 1/0.15 − 1 ≈ 5.65, which rounds to 6.
            int healthStacks = Mathf.Max(0, Mathf.RoundToInt(hyperbolic / StrengthShare - hyperbolic));
            // Recorded before the RecalculateStats call below so the hook already applies the
            // damage, speed and armor penalties.
            shrunk[body] = new Shrink { master = master, scaleStacks = scaleStacks, healthStacks = healthStacks };
            inventory.GiveItemPermanent(DLC4Content.Items.ReduceCharacterScale, scaleStacks);
            inventory.GiveItemPermanent(RoR2Content.Items.CutHp, healthStacks);
            body.RecalculateStats();
            // Fill health up to the weakened maximum
            body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
        }

        // Weaken damage, speed and armor of the shrunk monsters
        private void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
        {
            // The original runs first, so each recalculation starts from fresh values and the
            // penalties never compound.
            orig(self);
            if (NetworkServer.active && shrunk.ContainsKey(self))
            {
                // At the defaults, damage drops to about 15 percent and move speed to 33 percent.
                self.damage *= StrengthShare;
                self.moveSpeed *= SizeShare;
                self.armor -= ArmorLoss;
            }
        }

        // Players trample the small ones by walking into them
        private void RoR2Application_onFixedUpdate()
        {
            if (!ModConfig.Enabled.Value || !NetworkServer.active || !IsActive() || shrunk.Count == 0)
            {
                return;
            }
            float now = Time.fixedTime;
            // Only live shrunk monsters with a human hull can be trampled; the list is built once
            // per tick.
            List<CharacterBody> targets = shrunk.Keys.Where(body => body != null && body.healthComponent.alive && body.hullClassification == HullClassification.Human).ToList();
            foreach (CharacterBody player in Helper.GetLivingPlayerBodies())
            {
                foreach (CharacterBody monster in targets)
                {
                    // Aliveness is checked again because an earlier trample in this same tick may
                    // already have killed the monster.
                    if (!monster.healthComponent.alive || !IsUnderfoot(player, monster))
                    {
                        continue;
                    }
                    // A player standing on a monster hits it at most once every 0.5 seconds.
                    if (lastTrample.TryGetValue((player, monster), out float lastTrampleTime) && now - lastTrampleTime < TrampleCooldown)
                    {
                        continue;
                    }
                    lastTrample[(player, monster)] = now;
                    Trample(player, monster);
                }
            }
            // Once the map passes 100 entries, pairs with a destroyed body or an expired cooldown
            // are pruned.
            if (lastTrample.Count > 100)
            {
                foreach ((CharacterBody, CharacterBody) entry in lastTrample.Where(entry => entry.Key.Item1 == null || entry.Key.Item2 == null || now - entry.Value >= TrampleCooldown).Select(entry => entry.Key).ToList())
                {
                    lastTrample.Remove(entry);
                }
            }
        }

        // The player's feet are at or within the monster's body cylinder, within reach
        private static bool IsUnderfoot(CharacterBody player, CharacterBody monster)
        {
            // The larger of the capsule collider and the body's own radius sets the monster's
            // footprint.
            float monsterRadius = monster.TryGetComponent(out CapsuleCollider monsterCapsule) ? monsterCapsule.radius : monster.radius;
            // For example, radii of 0.5 and 0.5 give a reach of 0.5 + 0.5 + 0.3 = 1.3.
            float reach = Mathf.Max(monster.radius, monsterRadius) + player.radius + TrampleReach;
            Vector3 delta = player.footPosition - monster.footPosition;
            // The first test compares horizontal distance only, using squared lengths.
            if (new Vector2(delta.x, delta.z).sqrMagnitude > reach * reach)
            {
                return false;
            }
            float monsterHeight = monsterCapsule != null ? monsterCapsule.height : monster.height;
            // The player's feet must lie between 0.3 below the monster's feet and 0.3 above the
            // top of its height.
            return delta.y >= -TrampleReach && delta.y <= Mathf.Max(monster.height, monsterHeight) + TrampleReach;
        }

        private void Trample(CharacterBody player, CharacterBody monster)
        {
            GameObject effect = TrampleEffect.WaitForCompletion();
            if (effect != null)
            {
                // The effect scale follows the monster's diameter, but never goes below 1.
                EffectManager.SpawnEffect(effect, new EffectData { origin = monster.corePosition, scale = Mathf.Max(1f, monster.radius * 2f) }, true);
            }
            // The hit uses a proc coefficient of 0, so it triggers no on-hit items, and it pushes
            // the monster downward.
            monster.healthComponent.TakeDamage(new DamageInfo
            {
                damage = player.damage * TrampleDamage / 100f,
                attacker = player.gameObject,
                inflictor = player.gameObject,
                position = monster.corePosition,
                force = Vector3.down * 1000f,
                crit = player.RollCrit(),
                procCoefficient = 0f,
                damageColorIndex = DamageColorIndex.Default,
            });
        }
    }
}
