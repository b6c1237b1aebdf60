/*
 * Turns eligible ground monsters into oversized, inert statues, and a killed statue releases three
 * ordinary copies of its kind. Start narrows the monster pool to walking spawn cards and scales up
 * director money, including Simulacrum wave credits. Stop undoes both. On the server, each new
 * body passes through TurnToStatue, which disables the master's AI, tags the body with Statue and
 * FrozenStatue, and inflates it with scale and health items. When a statue dies, the server plays
 * a burst effect, spawns BurstMonster-tagged copies flung outward, and destroys the statue. Statue
 * strips shared team item stacks from its own inventory, and Burst adds the artifact and arena
 * team inventories back onto each copy.
 */
using BepInEx.Configuration;
using HG;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using static RoR2.DLC4Content;

namespace RandomEvents
{
    public class EventStatues : AbstractEvent
    {
        /// <summary>
        /// Stacks each statue receives. Burst removes the same counts from each copy, because
        /// copies start from the statue's inventory.
        /// </summary>
        private const int ScaleStacks = 100;
        private const int HealthStacks = 40;
        /// <summary>
        /// Seconds of Immune buff on each burst copy. BurstSpeed sets both the outward and the
        /// upward launch speed.
        /// </summary>
        private const float BurstImmunity = 3f;
        private const float BurstSpeed = 15f;
        /// <summary>
        /// Copies spawned per shattered statue, spaced evenly around a circle. A value below zero
        /// is clamped to zero where it is used.
        /// </summary>
        private const int BurstCount = 3;
        /// <summary>
        /// Factor applied to director money waves and to Simulacrum wave credits while the event is
        /// active. It is clamped at zero where used.
        /// </summary>
        private const float CreditMultiplier = 2f;

        /// <summary>
        /// Load starts in Preload and is awaited on the first statue death.
        /// </summary>
        private AsyncOperationHandle<GameObject> ShatterEffect;
        // The Simulacrum wave whose credits Start scaled, so Stop can scale them back.
        private InfiniteTowerWaveController scaledWave;

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns | EventTags.ChangesMonsterSize;

        public override EventTags ExcludedTags => EventTags.ChangesMonsterSize;

        public override bool LoadCondition() => true;

        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // The event stays off unless the DLC4 expansion exists and the current run has it
            // enabled. It also needs at least one walking choice for Start to filter down to.
            if (!DLC4 || Run.instance == null || !Run.instance.IsExpansionEnabled(DLC4))
            {
                return false;
            }

            return MonsterPool.GetChoices().Any(IsWalking);
        }

        public override string GetEventConfigName() => "Statues";

        public override string GetAnnouncement() => "ANNOUNCE_EVENT_STATUES".Lang();

        public override string GetDescription() => "Twice as many walking monsters spawn, but as giant golden statues that don't move or attack. Shatter a statue and 3 real monsters of its kind burst out.";

        public override string GetPopupDescription() => "Shatter the golden statues, and the real monsters burst out!";

        public override string GetConditionDescription() => "Hallowed Concepts is enabled. The stage's monsters include walking ones.";

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
            ShatterEffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");
        }

        /// <summary>
        /// These handlers stay subscribed for the whole session, so each one decides for itself
        /// whether to act.
        /// </summary>
        public override void Hook()
        {
            CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
            GlobalEventManager.onCharacterDeathServer += GlobalEventManager_onCharacterDeathServer;
            On.RoR2.CombatDirector.DirectorMoneyWave.Update += DirectorMoneyWave_Update;
        }

        public override void Prepare()
        {
        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            // Only choices passing IsWalking are kept in the pool. Stop's
            // MonsterPool.Restore(this) is the matching call.
            MonsterPool.Filter(this, IsWalking);

            if (Run.instance is InfiniteTowerRun run && run.waveController != null)
            {
                // Both the wave's total and its rate are scaled. For example, 600 total credits
                // and 5 per second become 1200 and 10.
                float factor = Mathf.Max(0f, CreditMultiplier);
                run.waveController.totalWaveCredits *= factor;
                run.waveController.creditsPerSecond *= factor;
                scaledWave = run.waveController;
            }
        }

        public override void Stop()
        {
            MonsterPool.Restore(this);
            Helper.RestoreWaveCredits(ref scaledWave, CreditMultiplier);
        }

        /// <summary>
        /// Accepts ground-graph spawn cards with positive weight whose prefab is a CharacterMaster
        /// with a body prefab. A zero-weight or non-ground card is rejected.
        /// </summary>
        private static bool IsWalking(WeightedSelection<DirectorCard>.ChoiceInfo choice)
        {
            SpawnCard spawnCard = choice.value?.spawnCard;
            return choice.weight > 0f
                   && spawnCard != null
                   && spawnCard.nodeGraphType == MapNodeGroup.GraphType.Ground
                   && spawnCard.prefab != null
                   && spawnCard.prefab.TryGetComponent(out CharacterMaster characterMaster)
                   && characterMaster.bodyPrefab != null;
        }

        /// <summary>
        /// Scales the credits a money wave yields on this tick. If orig returns 3, the director
        /// gets 6 while the event is active; clients and inactive periods get the unmodified value.
        /// </summary>
        private float DirectorMoneyWave_Update(On.RoR2.CombatDirector.DirectorMoneyWave.orig_Update orig, CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient)
        {
            float result = orig(self, deltaTime, difficultyCoefficient);
            return NetworkServer.active && IsActive()
                ? result * Mathf.Max(0f, CreditMultiplier)
                : result;
        }

        private void CharacterBody_onBodyStartGlobal(CharacterBody body)
        {
            if (!NetworkServer.active || !IsActive())
            {
                return;
            }

            TurnToStatue(body);
        }

        /// <summary>
        /// Bosses are left alone, as are bodies without a motor or marked flying, neutrals, the
        /// players' side, burst copies and bodies that are already statues.
        /// </summary>
        private static void TurnToStatue(CharacterBody body)
        {
            CharacterMaster master = body != null ? body.master : null;
            if (master == null || master.inventory == null || master.isBoss || body.characterMotor == null || body.isFlying || body.healthComponent == null)
            {
                return;
            }

            if (body.teamComponent.teamIndex == TeamIndex.Neutral || Helper.IsPlayersSide(body) || master.GetComponent<BurstMonster>() != null || body.GetComponent<Statue>() != null)
            {
                return;
            }

            // Every BaseAI and EntityStateMachine on the master object is disabled rather than
            // removed.
            foreach (BaseAI ai in master.GetComponents<BaseAI>())
            {
                ai.enabled = false;
            }
            foreach (EntityStateMachine state in master.GetComponents<EntityStateMachine>())
            {
                state.enabled = false;
            }

            body.gameObject.AddComponent<FrozenStatue>();
            // TakeTeamItems runs once right away. Statue.FixedUpdate repeats it later while the
            // statue is not frozen.
            body.gameObject.AddComponent<Statue>().TakeTeamItems();
            master.inventory.GiveItemPermanent(Items.BoostCharacterScale, ScaleStacks);
            master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, HealthStacks);
            // Stats are recalculated first so that fullHealth includes the 40 health stacks, and
            // health is then set to that value.
            body.RecalculateStats();
            body.healthComponent.Networkhealth = body.healthComponent.fullHealth;
            // Killing a statue pays neither gold nor experience.
            if (body.TryGetComponent(out DeathRewards rewards))
            {
                rewards.goldReward = 0;
                rewards.expReward = 0;
            }
        }

        private void GlobalEventManager_onCharacterDeathServer(DamageReport damageReport)
        {
            CharacterBody body = damageReport.victimBody;
            CharacterMaster master = damageReport.victimMaster;
            // Only deaths of bodies carrying Statue are handled, with no IsActive check, so a
            // statue that dies after the event stops still shatters.
            if (body == null || master == null || master.inventory == null || body.GetComponent<Statue>() == null)
            {
                return;
            }

            Vector3 position = body.footPosition;

            // Blocks until the effect loaded in Preload is ready, if it has not finished yet.
            GameObject shatterEffect = ShatterEffect.WaitForCompletion();
            if (shatterEffect != null)
            {
                EffectManager.SpawnEffect(shatterEffect, new EffectData
                {
                    origin = body.corePosition,
                    scale = Mathf.Max(3f, body.radius * 2f)
                }, true);
            }

            GameObject masterPrefab = MasterCatalog.GetMasterPrefab(master.masterIndex);
            int count = Mathf.Max(0, BurstCount);
            for (int i = 0; i < count && masterPrefab != null; i++)
            {
                // Directions are 360/count degrees apart plus up to 20 degrees of jitter. With 3
                // copies, the second aims at roughly 120 degrees (100 to 140). Each copy spawns
                // half a radius out from the feet and one unit up.
                Vector3 direction = Quaternion.AngleAxis(360f / count * i + RoR2Application.rng.RangeFloat(-20f, 20f), Vector3.up) * Vector3.forward;
                Burst(masterPrefab, master.inventory, position + direction * (body.radius * 0.5f) + Vector3.up, direction);
            }

            // The statue object is destroyed right after its copies are spawned.
            UnityEngine.Object.Destroy(body.gameObject);
        }

        /// <summary>
        /// Yields up to three shared monster inventories, each only when present: the Simulacrum
        /// enemy inventory (only when includeWave is set), the monsterTeamGainsItems artifact's
        /// team inventory when that artifact is on, and the arena controller's inventory.
        /// </summary>
        private static IEnumerable<Inventory> TeamInventories(bool includeWave)
        {
            if (includeWave && Run.instance is InfiniteTowerRun towerRun && towerRun.enemyInventory != null)
            {
                yield return towerRun.enemyInventory;
            }
            if (RunArtifactManager.instance != null
                && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.monsterTeamGainsItemsArtifactDef)
                && RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.monsterTeamInventory != null)
            {
                yield return RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.monsterTeamInventory;
            }
            if (ArenaMissionController.instance != null && ArenaMissionController.instance.inventory != null)
            {
                yield return ArenaMissionController.instance.inventory;
            }
        }

        private static void Burst(GameObject masterPrefab, Inventory statueInventory, Vector3 position, Vector3 direction)
        {
            // The callback runs before the body spawns. The copy gets the statue's items minus the
            // statue's growth and health stacks, plus the statue's equipment, plus the artifact
            // and arena team inventories. The wave inventory is not added.
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = Quaternion.LookRotation(direction),
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true,
                preSpawnSetupCallback = (CharacterMaster summoned) =>
                {
                    summoned.gameObject.AddComponent<BurstMonster>();
                    summoned.inventory.CopyItemsFrom(statueInventory);
                    summoned.inventory.RemoveItemPermanent(Items.BoostCharacterScale, ScaleStacks);
                    summoned.inventory.RemoveItemPermanent(RoR2Content.Items.BoostHp, HealthStacks);
                    summoned.inventory.CopyEquipmentFrom(statueInventory, false);
                    foreach (Inventory inventory in TeamInventories(false))
                    {
                        summoned.inventory.AddItemsFrom(inventory);
                    }
                }
            }.Perform();

            CharacterBody body = master != null ? master.GetBody() : null;
            if (body == null)
            {
                return;
            }

            // The copy joins the combat director's squad when one is found.
            Helper.FindCombatDirector()?.combatSquad?.AddMember(master);
            body.AddTimedBuff(RoR2Content.Buffs.Immune, BurstImmunity);
            if (body.characterMotor != null)
            {
                // The launch is diagonal, 15 outward and 15 up, about 21 units per second overall.
                // ForceUnground for 0.1 s lets the upward velocity lift the body off the ground.
                body.characterMotor.velocity = direction * BurstSpeed + Vector3.up * BurstSpeed;
                body.characterMotor.Motor.ForceUnground(0.1f);
            }
        }

        // Marks a master spawned from a shattered statue, so it is never turned into a statue itself.
        public class BurstMonster : MonoBehaviour
        {
        }

        // Marks a body that was turned into a statue.
        public class Statue : MonoBehaviour
        {
            /// <summary>
            /// Counts how many stacks of each item have been removed so far for each team
            /// inventory. Repeated calls then remove only team stacks added since the last call.
            /// </summary>
            private readonly Dictionary<(Inventory, ItemIndex), int> takenTeamItems = new Dictionary<(Inventory, ItemIndex), int>();

            /// <summary>
            /// Cached in Start. While it reports not Frozen, FixedUpdate keeps stripping team
            /// items.
            /// </summary>
            private FrozenStatue frozenStatue;

            private void Start()
            {
                frozenStatue = GetComponent<FrozenStatue>();
            }

            private void FixedUpdate()
            {
                if (NetworkServer.active && frozenStatue != null && !frozenStatue.Frozen)
                {
                    TakeTeamItems();
                }
            }

            public void TakeTeamItems()
            {
                Inventory inventory = GetComponent<CharacterBody>()?.inventory;
                if (inventory == null)
                {
                    return;
                }

                foreach (Inventory teamInventory in TeamInventories(true))
                {
                    // ToList takes a snapshot of the acquisition order before any removals happen.
                    foreach (ItemIndex itemIndex in teamInventory.itemAcquisitionOrder.ToList())
                    {
                        takenTeamItems.TryGetValue((teamInventory, itemIndex), out int takenAlready);
                        // Suppose a team inventory holds 5 of an item, 2 were taken earlier and
                        // the statue holds 4. Then amount is min(3, 4) = 3 and the counter becomes
                        // 5. A later call takes min(0, 1) = 0 unless the team gains more.
                        int amount = Mathf.Min(teamInventory.GetItemCountPermanent(itemIndex) - takenAlready, inventory.GetItemCountPermanent(itemIndex));
                        if (amount > 0)
                        {
                            inventory.RemoveItemPermanent(itemIndex, amount);
                            takenTeamItems[(teamInventory, itemIndex)] = takenAlready + amount;
                        }
                    }
                }
            }
        }
    }
}
