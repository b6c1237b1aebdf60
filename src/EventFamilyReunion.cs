/*
 * Swaps the monster spawn pool during the event for shrunken, weakened copies of the bosses listed
 * in Bosses, and restores it in Stop. Spawn cards are built lazily from masters loaded in Preload.
 * A hooked pre-spawn callback tags each master spawned from one of these cards with MiniFinalBoss
 * and gives it items that cut health, damage and size. The other hooks act only on tagged
 * characters on the server: they block invincibility buffs, strip adaptive armor, skip the
 * Providence spawn delay, apply Slowdown and swap out one death state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2.Navigation;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;
using System.Linq;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
namespace RandomEvents;
public class EventFamilyReunion : AbstractEvent {
    public override EventTags Tags => EventTags.OnlyAffectsMonsters | EventTags.ChangesMonsterSpawns;
    /// <summary>
    /// Cannot run alongside other events that change monster spawns or add extra monsters.
    /// </summary>
    public override EventTags ExcludedTags => EventTags.ChangesMonsterSpawns | EventTags.SpawnsExtraMonsters;
    
    const int Cost = 150;
    const int MinBosses = 3;
    const float HealthMultiplier = 1f / 3f;
    const float DamageMultiplier = 0.36f;
    const float AttackSpeedMultiplier = 0.36f;
    const float MoveSpeedMultiplier = 0.36f;
    const float SizeMultiplier = 0.4f;
    /// <summary>
    /// Each row gives a master prefab path, the node graph its card spawns on, and whether its AI
    /// may use its special skill.
    /// </summary>
    static readonly (string path, MapNodeGroup.GraphType nodeGraphType, bool noSpecial)[] Bosses = {
        ("RoR2/Base/Brother/ITBrotherMaster.prefab", MapNodeGroup.GraphType.Ground, false),
        ("RoR2/DLC2/FalseSonBoss/FalseSonBossMaster.prefab", MapNodeGroup.GraphType.Ground, false),
        ("RoR2/DLC4/ProvidenceMaster.prefab", MapNodeGroup.GraphType.Ground, true)};
    /// <summary>
    /// Filled by Preload in the same order as Bosses. MakeSpawnCards depends on the indexes
    /// matching.
    /// </summary>
    readonly List<AsyncOperationHandle<GameObject>> masterPrefabs = new();
    /// <summary>
    /// Marker added to each spawned master. The hooks check for it so they act only on these
    /// bosses.
    /// </summary>
    public class MiniFinalBoss : MonoBehaviour {}
    public class BossSpawnCard : CharacterSpawnCard {
        public bool noSpecial;
    }
    /// <summary>
    /// Built on first use and then reused.
    /// </summary>
    List<BossSpawnCard> spawnCards;

    public override bool LoadCondition() {
        return true;
    }
    public override bool Condition(List<AbstractEvent> activeOtherEvents) {
        // With a cost of 150 and 3 bosses, the expected credits must reach 450.
        return !Helper.IsBossFight() && GetAvailableSpawnCards().Count > 0 && Helper.ExpectedMonsterCredits() >= Mathf.Max(1, Cost) * Mathf.Max(0, MinBosses);
    }


    public override string GetEventConfigName() {
        return "FamilyReunion";
    }
    
    public override string GetAnnouncement() {
        return Language.GetStringFormatted("ANNOUNCE_EVENT_FAMILY_REUNION");
    }
    
    public override string GetDescription() {
        return "Only final bosses spawn: Mithrix, False Son and Providence, at 40% of their height. They have no adaptive armor, never become invulnerable, and have less health and damage, attack less often and move more slowly.";
    }
    
    public override string GetPopupDescription() {
        return "Lots of small final bosses: Mithrix, Providence and False Son. Weaker, but many.";
    }

    public override string GetConditionDescription() {
        return "Not during a boss fight. The monsters get enough credits during the event for at least 3 bosses.";
    }

    protected override void AddConfig(ConfigFile config) {}
    
    public override void Preload() {
        foreach((string path, _, _) in Bosses) {
            masterPrefabs.Add(Addressables.LoadAssetAsync<GameObject>(path));
        }
    }

    public override void Hook() {
        On.RoR2.CharacterSpawnCard.GetPreSpawnSetupCallback += CharacterSpawnCard_GetPreSpawnSetupCallback;
        On.RoR2.GivePickupsOnStart.Start += GivePickupsOnStart_Start;
        CharacterBody.onBodyStartGlobal += CharacterBody_onBodyStartGlobal;
        On.EntityStates.Providence.SpawnState.OnEnter += ProvidenceSpawnState_OnEnter;
        On.RoR2.CharacterBody.SetBuffCount += CharacterBody_SetBuffCount;
    }

    private void CharacterBody_SetBuffCount(On.RoR2.CharacterBody.orig_SetBuffCount orig, CharacterBody self, BuffIndex buffType, int newCount) {
        // For tagged masters on the server the count is forced to 0, so these two buffs are never
        // gained.
        if(newCount > 0 && NetworkServer.active && (buffType == RoR2Content.Buffs.HiddenInvincibility.buffIndex || buffType == RoR2Content.Buffs.Immune.buffIndex) && self.master && self.master.GetComponent<MiniFinalBoss>()) {
            newCount = 0;
        }
        orig(self, buffType, newCount);
    }

    List<BossSpawnCard> GetAvailableSpawnCards() {
        if(spawnCards == null) {
            spawnCards = MakeSpawnCards();
        }
        // Checks expansions against the current run on every call, for both the master and the
        // body prefab. The cached list itself is never filtered.
        return spawnCards.Where(spawnCard => {
            return IsExpansionEnabled(spawnCard.prefab) && IsExpansionEnabled(spawnCard.prefab.GetComponent<CharacterMaster>().bodyPrefab);
        }).ToList();
    }

    List<BossSpawnCard> MakeSpawnCards() {
        List<BossSpawnCard> spawnCards = new();
        for(int index = 0; index < Bosses.Length; index++) {
            GameObject masterPrefab = masterPrefabs[index].WaitForCompletion();
            // A prefab that failed to load, lacks a body or cannot spawn on clients gets no card.
            // The list can then be shorter than Bosses, so each row's settings are read from
            // Bosses[index].
            CharacterBody bodyPrefab = masterPrefab != null ? masterPrefab.GetComponent<CharacterMaster>()?.bodyPrefab?.GetComponent<CharacterBody>() : null;
            if(bodyPrefab == null || !Helper.CanSpawnOnClients(masterPrefab) || !Helper.CanSpawnOnClients(bodyPrefab.gameObject)) {
                continue;
            }
            BossSpawnCard spawnCard = ScriptableObject.CreateInstance<BossSpawnCard>();
            spawnCard.name = "cscMini" + masterPrefab.name;
            spawnCard.prefab = masterPrefab;
            spawnCard.sendOverNetwork = true;
            spawnCard.hullSize = bodyPrefab.hullClassification;
            spawnCard.nodeGraphType = Bosses[index].nodeGraphType;
            // Keeps spawns off nodes flagged NoCharacterSpawn.
            spawnCard.forbiddenFlags = NodeFlags.NoCharacterSpawn;
            spawnCard.noSpecial = Bosses[index].noSpecial;
            spawnCards.Add(spawnCard);
        }
        return spawnCards;
    }

    static bool IsExpansionEnabled(GameObject prefab) {
        ExpansionRequirementComponent component = prefab != null ? prefab.GetComponent<ExpansionRequirementComponent>() : null;
        return component == null || component.requiredExpansion == null || Run.instance != null && Run.instance.IsExpansionEnabled(component.requiredExpansion);
    }

    Action<CharacterMaster> CharacterSpawnCard_GetPreSpawnSetupCallback(On.RoR2.CharacterSpawnCard.orig_GetPreSpawnSetupCallback orig, CharacterSpawnCard self) {
        // Only this card class gets the replacement callback. orig is not called for them, so
        // Setup is their whole pre-spawn setup.
        if(self is BossSpawnCard spawnCard) {
            return (master) => {
                Setup(spawnCard, master);
            };
        }
        return orig(self);
    }

    void Setup(BossSpawnCard spawnCard, CharacterMaster master) {
        master.gameObject.AddComponent<MiniFinalBoss>();
        Inventory inventory = master.inventory;
        // Max health is applied by items that both grow and shrink, so hitting the requested
        // multiplier exactly takes two opposite item counts instead of a single item.
        float healthMultiplier = Mathf.Clamp(HealthMultiplier, 0.01f, 1f);
        // The formula takes max health as (1 + BoostHp/10) / (1 + CutHp). For 1/3, CutHp =
        // ceil(2.999) - 1 = 2 and BoostHp = 0, giving 1/3. For 0.4, CutHp = 2 and BoostHp = 2,
        // giving 1.2 / 3. The 0.001 stops an exact reciprocal from adding an extra stack.
        int cutHpStacks = Mathf.CeilToInt(1f / healthMultiplier - 0.001f) - 1;
        int boostHpStacks = Mathf.RoundToInt((healthMultiplier * (cutHpStacks + 1) - 1f) * 10f);
        if(cutHpStacks > 0) inventory.GiveItemPermanent(RoR2Content.Items.CutHp, cutHpStacks);
        if(boostHpStacks > 0) inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, boostHpStacks);
        // A damage multiplier of 0.36 gives round(0.64 × 100) = 64 ReduceDamage stacks.
        int reduceDamageStacks = Mathf.RoundToInt((1f - Mathf.Clamp01(DamageMultiplier)) * 100f);
        if(reduceDamageStacks > 0) inventory.GiveItemPermanent(DLC4Content.Items.ReduceDamage, reduceDamageStacks);
        // The target scale is the current item-driven scale times 0.4, clamped to between 0.1 and
        // 1.
        int shrink = Helper.ShrinkStacks(inventory, Helper.ItemScale(inventory) * Mathf.Clamp(SizeMultiplier, 0.1f, 1f));
        if(shrink > 0) inventory.GiveItemPermanent(DLC4Content.Items.ReduceCharacterScale, shrink);
        // Disables the special-slot skill drivers, so the AI never picks that skill.
        if(spawnCard.noSpecial) {
            foreach(RoR2.CharacterAI.AISkillDriver driver in master.GetComponents<RoR2.CharacterAI.AISkillDriver>()) {
                if(driver.skillSlot == SkillSlot.Special) {
                    driver.enabled = false;
                }
            }
        }
    }

    void GivePickupsOnStart_Start(On.RoR2.GivePickupsOnStart.orig_Start orig, GivePickupsOnStart self) {
        // Runs orig first, so any adaptive armor this component grants is already in the inventory
        // when it is removed.
        orig(self);
        if(NetworkServer.active && self.GetComponent<MiniFinalBoss>() != null && self.TryGetComponent<Inventory>(out Inventory inventory)) {
            int armor = inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor);
            if(armor > 0) inventory.RemoveItemPermanent(RoR2Content.Items.AdaptiveArmor, armor);
        }
    }

    void ProvidenceSpawnState_OnEnter(On.EntityStates.Providence.SpawnState.orig_OnEnter orig, EntityStates.Providence.SpawnState self) {
        orig(self);
        if(NetworkServer.active && self.characterBody && self.characterBody.master && self.characterBody.master.GetComponent<MiniFinalBoss>() != null) {
            // orig has set these values; zeroing them afterwards ends the spawn state immediately.
            self.duration = 0f;
            self.endLag = 0f;
        }
    }

    void CharacterBody_onBodyStartGlobal(CharacterBody body) {
        if(!NetworkServer.active || body.master == null || body.master.GetComponent<MiniFinalBoss>() == null) {
            return;
        }
        Slowdown.Apply(body, DamageMultiplier, MoveSpeedMultiplier);
        // The False Son boss's crystal death state is replaced with the generic character death.
        if(body.TryGetComponent<CharacterDeathBehavior>(out CharacterDeathBehavior deathBehavior)
            && deathBehavior.deathState.stateType == typeof(EntityStates.FalseSonBoss.CrystalDeathState)) {
            deathBehavior.deathState = new(typeof(EntityStates.GenericCharacterDeath));
        }
    }

    public override void Prepare() {}
    
    public override void Start(List<AbstractEvent> activeOtherEvents) {
        WeightedSelection<DirectorCard> weightedSelection = new(8);
        foreach(BossSpawnCard spawnCard in GetAvailableSpawnCards()) {
            // The cost is written onto the shared cached cards each time the event starts, and is
            // at least 1.
            spawnCard.directorCreditCost = Mathf.Max(1, Cost);
            weightedSelection.AddChoice(new DirectorCard {
                spawnCard = spawnCard,
                selectionWeight = 1,
                spawnDistance = DirectorCore.MonsterSpawnDistance.Standard,
            }, 1f);
        }
        // Paired with MonsterPool.Restore in Stop, using this event as the key.
        MonsterPool.Replace(this, weightedSelection);
    }
    
    public override void Stop() {
        MonsterPool.Restore(this);
    }
}
