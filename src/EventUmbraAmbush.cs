/*
 * For each living player, spawns a monster-team copy of a random survivor that hunts that player,
 * with much more health, less damage and slower attacks and movement. Start picks a survivor that
 * has an AI master, summons it near the player, and gives it BoostHp and ReduceDamage stacks,
 * items scaled from the player's permanent items per tier, and Doppelganger. It then slows the
 * hunter, adds it to the monster team's shared item source and points its AI at the player.
 * Spawned masters are kept in hunters, and Stop destroys them together with their bodies. The
 * event carries ChangesMonsterAttackSpeed both as its own tag and as an excluded tag.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RandomEvents
{
    public class EventUmbraAmbush : AbstractEvent
    {
        /// <summary>
        /// A comma-separated list of item names. Each entry is trimmed and looked up by name; names
        /// that cannot be found are dropped.
        /// </summary>
        private const string DefaultHunterItems = "FlatHealth, PersonalShield, OutOfCombatArmor, HealWhileSafe, Seed, SlowOnHit, Phasing, BarrierOnOverHeal, IncreaseHealing, Knurl, ParentEgg, Pearl";

        /// <summary>
        /// Turned into (10 - 1) * 10 = 90 BoostHp stacks in Start.
        /// </summary>
        private const float HealthMultiplier = 10f;
        /// <summary>
        /// Per tier, the hunter gets round(count * 0.5) items. Mathf.RoundToInt rounds halves to
        /// even, so 5 white items give 2 and 7 give 4.
        /// </summary>
        private const float ItemMultiplier = 0.5f;
        /// <summary>
        /// Turned into round((1 - 0.25) * 100) = 75 ReduceDamage stacks in Start.
        /// </summary>
        private const float DamageMultiplier = 0.25f;
        /// <summary>
        /// Passed with MoveSpeedMultiplier to Slowdown.Apply for each hunter whose body exists
        /// right after the spawn.
        /// </summary>
        private const float AttackSpeedMultiplier = 0.25f;
        private const float MoveSpeedMultiplier = 0.5f;

        private static readonly string HunterItems = DefaultHunterItems;

        /// <summary>
        /// Masters spawned by the latest Start; Stop destroys them.
        /// </summary>
        private readonly List<CharacterMaster> hunters = new List<CharacterMaster>();

        // The tier each item tier is counted as; void items count as their regular counterpart.
        private static readonly Dictionary<ItemTier, ItemTier> TierOfCount = new Dictionary<ItemTier, ItemTier>
        {
            { ItemTier.Tier1, ItemTier.Tier1 }, { ItemTier.VoidTier1, ItemTier.Tier1 },
            { ItemTier.Tier2, ItemTier.Tier2 }, { ItemTier.VoidTier2, ItemTier.Tier2 },
            { ItemTier.Tier3, ItemTier.Tier3 }, { ItemTier.VoidTier3, ItemTier.Tier3 },
            { ItemTier.Boss, ItemTier.Boss }, { ItemTier.VoidBoss, ItemTier.Boss },
        };

        // Attack-speed items the hunters never receive.
        private static readonly string[] FasterAttackItems = { "Syringe", "AttackSpeedOnCrit", "AlienHead" };

        public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterAttackSpeed;
        public override EventTags ExcludedTags => EventTags.ChangesMonsterAttackSpeed;

        public override bool LoadCondition()
        {
            return true;
        }

        // At least one survivor with an AI master must be available.
        public override bool Condition(List<AbstractEvent> activeOtherEvents)
        {
            // Without a candidate, Start would spawn nothing, so the event is not offered.
            return GetSurvivorCandidates().Count > 0;
        }

        public override string GetEventConfigName()
        {
            return "UmbraAmbush";
        }

        public override string GetAnnouncement()
        {
            return Language.GetStringFormatted("ANNOUNCE_EVENT_UMBRA_AMBUSH");
        }

        public override string GetDescription()
        {
            return "Each player is hunted by a tough enemy survivor with items, which attacks and moves slowly.";
        }

        public override string GetPopupDescription()
        {
            return "A tough enemy survivor with items hunts each of you.";
        }

        public override string GetConditionDescription()
        {
            return "";
        }

        protected override void AddConfig(ConfigFile config)
        {
        }

        public override void Preload()
        {
        }

        public override void Hook()
        {
        }

        // Every survivor that owns an AI master and can be spawned, excluding ones whose
        // expansion is locked on this run.
        private static List<SurvivorDef> GetSurvivorCandidates()
        {
            return SurvivorCatalog.orderedSurvivorDefs.Where(survivorDef =>
            {
                if (survivorDef == null || survivorDef.hidden || survivorDef.bodyPrefab == null)
                    return false;

                var expansion = survivorDef.GetRequiredExpansion();

                if (expansion != null && (Run.instance == null || !Run.instance.IsExpansionEnabled(expansion)))
                    return false;

                return MasterCatalog.FindAiMasterIndexForBody(survivorDef.bodyPrefab.GetComponent<CharacterBody>().bodyIndex) != MasterCatalog.MasterIndex.none;
            }).ToList();
        }

        /// <summary>
        /// Keeps only the listed items that resolve to a real item and are not locked behind an
        /// expansion on the current run.
        /// </summary>
        private List<ItemIndex> ParseItems()
        {
            var items = new List<ItemIndex>();

            foreach (string name in HunterItems.Split(','))
            {
                ItemIndex itemIndex = ItemCatalog.FindItemIndex(name.Trim());

                if (itemIndex != ItemIndex.None && !Run.instance.IsItemExpansionLocked(itemIndex))
                    items.Add(itemIndex);
            }

            return items;
        }

        /// <summary>
        /// Example: 3 Tier1 and 2 VoidTier1 stacks count as Tier1 = 5. Hidden items and tiers
        /// missing from TierOfCount, such as lunar, are not counted.
        /// </summary>
        private static Dictionary<ItemTier, int> CountItemsPerTier(Inventory inventory)
        {
            var counts = new Dictionary<ItemTier, int>();
            // The array is sized to the catalog, so index i holds the permanent stacks of
            // ItemIndex i.
            var permanentCounts = new int[ItemCatalog.itemCount];
            inventory.WriteAllPermanentItemStacks(permanentCounts);

            for (int i = 0; i < permanentCounts.Length; i++)
            {
                ItemDef itemDef = ItemCatalog.GetItemDef((ItemIndex)i);

                if (permanentCounts[i] <= 0 || itemDef == null || itemDef.hidden || !TierOfCount.TryGetValue(itemDef.tier, out ItemTier tier))
                    continue;

                counts[tier] = counts.GetValueOrDefault(tier) + permanentCounts[i];
            }

            return counts;
        }

        private void GiveItems(Inventory hunterInventory, Dictionary<ItemTier, int> counts)
        {
            // The pool is the safe items without the attack-speed items, so a hunter never gains
            // attack speed from items.
            var pool = new HashSet<ItemIndex>(SafeItems.Get());
            pool.ExceptWith(FasterAttackItems.Select(ItemCatalog.FindItemIndex));


            var listedItems = ParseItems().Where(pool.Contains).ToList();
            
            foreach (var (tier, count) in counts)
            {
                // The keys of counts are only the regular tiers, so only regular-tier items match
                // and hunters never receive void items. Items from the list are preferred.
                var items = listedItems.Where(itemIndex => ItemCatalog.GetItemDef(itemIndex).tier == tier).ToList();

                // No items of this rarity in the pool, fall back to anything available.
                if (items.Count == 0)
                    items = pool.Where(itemIndex => ItemCatalog.GetItemDef(itemIndex).tier == tier).ToList();

                // A tier with no eligible item at all is skipped, and those counts are lost.
                if (items.Count == 0)
                    continue;

                int amount = Mathf.RoundToInt(count * Mathf.Max(0f, ItemMultiplier));

                // Each pick is random with replacement, so one item can stack several times.
                for (int i = 0; i < amount; i++)
                    hunterInventory.GiveItemPermanent(items[RoR2Application.rng.RangeInt(0, items.Count)]);
            }
        }

        public override void Prepare()
        {

        }

        public override void Start(List<AbstractEvent> activeOtherEvents)
        {
            hunters.Clear();

            List<SurvivorDef> candidates = GetSurvivorCandidates();

            // Without candidates, no hunter spawns and hunters stays empty.
            if (candidates.Count == 0)
                return;

            foreach (CharacterBody playerBody in Helper.GetLivingPlayerBodies())
            {
                // Each player gets an independent pick, so two players can face the same survivor.
                SurvivorDef survivorDef = candidates[RoR2Application.rng.RangeInt(0, candidates.Count)];
                GameObject prefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindAiMasterIndexForBody(survivorDef.bodyPrefab.GetComponent<CharacterBody>().bodyIndex));

                // Searches for ground 20 to 40 units from the player and falls back to the
                // player's feet.
                Vector3 position = Helper.FindGroundPositionNear(playerBody.footPosition, 20f, 40f) ?? playerBody.footPosition;

                // The hunter spawns on the monster team at the ambient level, facing the player,
                // and ignores the team member limit.
                CharacterMaster master = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = position,
                    rotation = Util.QuaternionSafeLookRotation(playerBody.footPosition - position),
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true,
                    useAmbientLevel = true
                }.Perform();

                // When the summon fails, that player gets no hunter.
                if (master == null)
                    continue;

                int boostHp = Mathf.RoundToInt((HealthMultiplier - 1f) * 10f);
                if (boostHp > 0)
                    master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, boostHp);

                // Clamp01 keeps the stack count between 0 and 100 for any damage factor.
                int reduceDamage = Mathf.RoundToInt((1f - Mathf.Clamp01(DamageMultiplier)) * 100f);
                if (reduceDamage > 0)
                    master.inventory.GiveItemPermanent(DLC4Content.Items.ReduceDamage, reduceDamage);


                // Uses the player's items at spawn time only; items the player picks up later do
                // not change the hunter.
                GiveItems(master.inventory, CountItemsPerTier(playerBody.inventory));

                master.inventory.GiveItemPermanent(DLC4Content.Items.Doppelganger);

                CharacterBody body = master.GetBody();

                if (body != null)
                    Slowdown.Apply(body, AttackSpeedMultiplier, MoveSpeedMultiplier);

                JoinMonsters(master);

                // Every AI whose target slot exists is aimed at this player, and its attention
                // timer is set to the full duration.
                foreach (var ai in master.AiComponents)
                {
                    if (ai != null && ai.currentEnemy != null)
                    {
                        ai.currentEnemy.gameObject = playerBody.gameObject;
                        ai.currentEnemy.bestHurtBox = playerBody.mainHurtBox;
                        ai.enemyAttention = ai.enemyAttentionDuration;
                    }
                }

                hunters.Add(master);
            }
        }

        // Gives the hunter the items the other monsters get in Simulacrum or with the
        // monster item artifact.
        private static void JoinMonsters(CharacterMaster hunter)
        {
            // In Simulacrum, the hunter joins the current wave's combat squad. Otherwise, with the
            // monster-items artifact enabled, it copies the monster team's inventory. At most one
            // of the two applies.
            if (Run.instance is InfiniteTowerRun infiniteTowerRun && infiniteTowerRun.waveController != null && infiniteTowerRun.waveController.combatSquad != null)
            {
                infiniteTowerRun.waveController.combatSquad.AddMember(hunter);
            }
            else if (RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.MonsterTeamGainsItems) && RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.monsterTeamInventory != null)
            {
                hunter.inventory.AddItemsFrom(RoR2.Artifacts.MonsterTeamGainsItemsArtifactManager.monsterTeamInventory);
            }
        }

        public override void Stop()
        {
            foreach (CharacterMaster master in hunters)
            {
                if (master != null)
                {
                    // The body is destroyed before the master object.
                    master.DestroyBody();
                    UnityEngine.Object.Destroy(master.gameObject);
                }
            }

            hunters.Clear();
        }
    }
}
