// Stand-in for MMHOOK's On.RoR2 hooks: for each game method the mod hooks, its orig_ and hook_
// delegates and the event that subscribes a hook (see HookList).
namespace On.RoR2
{
    public static class BulletAttack
    {
        public delegate void orig_Fire_FireArgs(global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs args);
        public delegate void hook_Fire_FireArgs(orig_Fire_FireArgs orig, global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs args);
        internal static readonly HookList<hook_Fire_FireArgs> fire_FireArgs = new HookList<hook_Fire_FireArgs>();
        /// <summary>
        /// As with the entity state hooks, adding or removing a handler here only passes it to the
        /// HookList field. MMHOOK would detour the game method on add and undo the detour on
        /// remove.
        /// </summary>
        public static event hook_Fire_FireArgs Fire_FireArgs { add => fire_FireArgs.Add(value); remove => fire_FireArgs.Remove(value); }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static readonly HookList<hook_RecalculateStats> recalculateStats = new HookList<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }

        public delegate void orig_AddTimedBuff_BuffDef_float(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration);
        public delegate void hook_AddTimedBuff_BuffDef_float(orig_AddTimedBuff_BuffDef_float orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration);
        internal static readonly HookList<hook_AddTimedBuff_BuffDef_float> addTimedBuff_BuffDef_float = new HookList<hook_AddTimedBuff_BuffDef_float>();
        public static event hook_AddTimedBuff_BuffDef_float AddTimedBuff_BuffDef_float { add => addTimedBuff_BuffDef_float.Add(value); remove => addTimedBuff_BuffDef_float.Remove(value); }

        public delegate void orig_AddTimedBuff_BuffDef_float_int(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration, int maxStacks);
        public delegate void hook_AddTimedBuff_BuffDef_float_int(orig_AddTimedBuff_BuffDef_float_int orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef, float duration, int maxStacks);
        internal static readonly HookList<hook_AddTimedBuff_BuffDef_float_int> addTimedBuff_BuffDef_float_int = new HookList<hook_AddTimedBuff_BuffDef_float_int>();
        public static event hook_AddTimedBuff_BuffDef_float_int AddTimedBuff_BuffDef_float_int { add => addTimedBuff_BuffDef_float_int.Add(value); remove => addTimedBuff_BuffDef_float_int.Remove(value); }

        public delegate void orig_OnSkillActivated(global::RoR2.CharacterBody self, global::RoR2.GenericSkill skill);
        public delegate void hook_OnSkillActivated(orig_OnSkillActivated orig, global::RoR2.CharacterBody self, global::RoR2.GenericSkill skill);
        internal static readonly HookList<hook_OnSkillActivated> onSkillActivated = new HookList<hook_OnSkillActivated>();
        public static event hook_OnSkillActivated OnSkillActivated { add => onSkillActivated.Add(value); remove => onSkillActivated.Remove(value); }

        public delegate void orig_SetBuffCount(global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType, int newCount);
        public delegate void hook_SetBuffCount(orig_SetBuffCount orig, global::RoR2.CharacterBody self, global::RoR2.BuffIndex buffType, int newCount);
        internal static readonly HookList<hook_SetBuffCount> setBuffCount = new HookList<hook_SetBuffCount>();
        public static event hook_SetBuffCount SetBuffCount { add => setBuffCount.Add(value); remove => setBuffCount.Remove(value); }
    }

    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        internal static readonly HookList<hook_PerformEquipmentAction> performEquipmentAction = new HookList<hook_PerformEquipmentAction>();
        public static event hook_PerformEquipmentAction PerformEquipmentAction { add => performEquipmentAction.Add(value); remove => performEquipmentAction.Remove(value); }
    }

    public static class MapZone
    {
        public delegate bool orig_CharacterEligibleForTeleport(global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);
        public delegate bool hook_CharacterEligibleForTeleport(orig_CharacterEligibleForTeleport orig, global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);
        internal static readonly HookList<hook_CharacterEligibleForTeleport> characterEligibleForTeleport = new HookList<hook_CharacterEligibleForTeleport>();
        public static event hook_CharacterEligibleForTeleport CharacterEligibleForTeleport { add => characterEligibleForTeleport.Add(value); remove => characterEligibleForTeleport.Remove(value); }
    }

    public static class CharacterDeathBehavior
    {
        public delegate void orig_OnDeath(global::RoR2.CharacterDeathBehavior self);
        public delegate void hook_OnDeath(orig_OnDeath orig, global::RoR2.CharacterDeathBehavior self);
        internal static readonly HookList<hook_OnDeath> onDeath = new HookList<hook_OnDeath>();
        public static event hook_OnDeath OnDeath { add => onDeath.Add(value); remove => onDeath.Remove(value); }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly HookList<hook_TakeDamage> takeDamage = new HookList<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }

        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        internal static readonly HookList<hook_Heal> heal = new HookList<hook_Heal>();
        public static event hook_Heal Heal { add => heal.Add(value); remove => heal.Remove(value); }

        public delegate void orig_AddBarrier(global::RoR2.HealthComponent self, float value);
        public delegate void hook_AddBarrier(orig_AddBarrier orig, global::RoR2.HealthComponent self, float value);
        internal static readonly HookList<hook_AddBarrier> addBarrier = new HookList<hook_AddBarrier>();
        public static event hook_AddBarrier AddBarrier { add => addBarrier.Add(value); remove => addBarrier.Remove(value); }
    }

    public static class SetStateOnHurt
    {
        public delegate void orig_SetStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetStun(orig_SetStun orig, global::RoR2.SetStateOnHurt self, float duration);
        internal static readonly HookList<hook_SetStun> setStun = new HookList<hook_SetStun>();
        public static event hook_SetStun SetStun { add => setStun.Add(value); remove => setStun.Remove(value); }

        public delegate void orig_OverrideStun(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_OverrideStun(orig_OverrideStun orig, global::RoR2.SetStateOnHurt self, float duration);
        internal static readonly HookList<hook_OverrideStun> overrideStun = new HookList<hook_OverrideStun>();
        public static event hook_OverrideStun OverrideStun { add => overrideStun.Add(value); remove => overrideStun.Remove(value); }

        public delegate void orig_SetFrozen(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetFrozen(orig_SetFrozen orig, global::RoR2.SetStateOnHurt self, float duration);
        internal static readonly HookList<hook_SetFrozen> setFrozen = new HookList<hook_SetFrozen>();
        public static event hook_SetFrozen SetFrozen { add => setFrozen.Add(value); remove => setFrozen.Remove(value); }

        public delegate void orig_SetShock(global::RoR2.SetStateOnHurt self, float duration);
        public delegate void hook_SetShock(orig_SetShock orig, global::RoR2.SetStateOnHurt self, float duration);
        internal static readonly HookList<hook_SetShock> setShock = new HookList<hook_SetShock>();
        public static event hook_SetShock SetShock { add => setShock.Add(value); remove => setShock.Remove(value); }

        public delegate void orig_SetImmobilize(global::RoR2.SetStateOnHurt self, global::UnityEngine.GameObject attacker, global::UnityEngine.GameObject inflictor);
        public delegate void hook_SetImmobilize(orig_SetImmobilize orig, global::RoR2.SetStateOnHurt self, global::UnityEngine.GameObject attacker, global::UnityEngine.GameObject inflictor);
        internal static readonly HookList<hook_SetImmobilize> setImmobilize = new HookList<hook_SetImmobilize>();
        public static event hook_SetImmobilize SetImmobilize { add => setImmobilize.Add(value); remove => setImmobilize.Remove(value); }

        public delegate void orig_OnTakeDamageServer(global::RoR2.SetStateOnHurt self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnTakeDamageServer(orig_OnTakeDamageServer orig, global::RoR2.SetStateOnHurt self, global::RoR2.DamageReport damageReport);
        internal static readonly HookList<hook_OnTakeDamageServer> onTakeDamageServer = new HookList<hook_OnTakeDamageServer>();
        public static event hook_OnTakeDamageServer OnTakeDamageServer { add => onTakeDamageServer.Add(value); remove => onTakeDamageServer.Remove(value); }
    }

    public static class CharacterMaster
    {
        public delegate bool orig_TryReviveOnBodyDeath(global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        public delegate bool hook_TryReviveOnBodyDeath(orig_TryReviveOnBodyDeath orig, global::RoR2.CharacterMaster self, global::RoR2.CharacterBody body);
        internal static readonly HookList<hook_TryReviveOnBodyDeath> tryReviveOnBodyDeath = new HookList<hook_TryReviveOnBodyDeath>();
        public static event hook_TryReviveOnBodyDeath TryReviveOnBodyDeath { add => tryReviveOnBodyDeath.Add(value); remove => tryReviveOnBodyDeath.Remove(value); }

        public delegate void orig_RestoreOriginalBodyPrefab(global::RoR2.CharacterMaster self);
        public delegate void hook_RestoreOriginalBodyPrefab(orig_RestoreOriginalBodyPrefab orig, global::RoR2.CharacterMaster self);
        internal static readonly HookList<hook_RestoreOriginalBodyPrefab> restoreOriginalBodyPrefab = new HookList<hook_RestoreOriginalBodyPrefab>();
        public static event hook_RestoreOriginalBodyPrefab RestoreOriginalBodyPrefab { add => restoreOriginalBodyPrefab.Add(value); remove => restoreOriginalBodyPrefab.Remove(value); }
    }

    public static class CombatDirector
    {
        public delegate void orig_FixedUpdate(global::RoR2.CombatDirector self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.CombatDirector self);
        internal static readonly HookList<hook_FixedUpdate> fixedUpdate = new HookList<hook_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
        public delegate void orig_SetNextSpawnAsBoss(global::RoR2.CombatDirector self);
        public delegate void hook_SetNextSpawnAsBoss(orig_SetNextSpawnAsBoss orig, global::RoR2.CombatDirector self);
        internal static readonly HookList<hook_SetNextSpawnAsBoss> setNextSpawnAsBoss = new HookList<hook_SetNextSpawnAsBoss>();
        public static event hook_SetNextSpawnAsBoss SetNextSpawnAsBoss { add => setNextSpawnAsBoss.Add(value); remove => setNextSpawnAsBoss.Remove(value); }

        public static class DirectorMoneyWave
        {
            public delegate float orig_Update(global::RoR2.CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient);
            public delegate float hook_Update(orig_Update orig, global::RoR2.CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient);
            internal static readonly HookList<hook_Update> update = new HookList<hook_Update>();
            public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
        }
    }

    public static class CharacterSpawnCard
    {
        public delegate global::System.Action<global::RoR2.CharacterMaster> orig_GetPreSpawnSetupCallback(global::RoR2.CharacterSpawnCard self);
        public delegate global::System.Action<global::RoR2.CharacterMaster> hook_GetPreSpawnSetupCallback(orig_GetPreSpawnSetupCallback orig, global::RoR2.CharacterSpawnCard self);
        internal static readonly HookList<hook_GetPreSpawnSetupCallback> getPreSpawnSetupCallback = new HookList<hook_GetPreSpawnSetupCallback>();
        public static event hook_GetPreSpawnSetupCallback GetPreSpawnSetupCallback { add => getPreSpawnSetupCallback.Add(value); remove => getPreSpawnSetupCallback.Remove(value); }
    }

    public static class GivePickupsOnStart
    {
        public delegate void orig_Start(global::RoR2.GivePickupsOnStart self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.GivePickupsOnStart self);
        internal static readonly HookList<hook_Start> start = new HookList<hook_Start>();
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
    }

    public static class InfiniteTowerWaveController
    {
        public delegate void orig_FixedUpdate(global::RoR2.InfiniteTowerWaveController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.InfiniteTowerWaveController self);
        internal static readonly HookList<hook_FixedUpdate> fixedUpdate = new HookList<hook_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }

    public static class FogDamageController
    {
        public delegate void orig_FixedUpdate(global::RoR2.FogDamageController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.FogDamageController self);
        internal static readonly HookList<hook_FixedUpdate> fixedUpdate = new HookList<hook_FixedUpdate>();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }

    public static class Run
    {
        public delegate bool orig_ShouldUpdateRunStopwatch(global::RoR2.Run self);
        public delegate bool hook_ShouldUpdateRunStopwatch(orig_ShouldUpdateRunStopwatch orig, global::RoR2.Run self);
        internal static readonly HookList<hook_ShouldUpdateRunStopwatch> shouldUpdateRunStopwatch = new HookList<hook_ShouldUpdateRunStopwatch>();
        public static event hook_ShouldUpdateRunStopwatch ShouldUpdateRunStopwatch { add => shouldUpdateRunStopwatch.Add(value); remove => shouldUpdateRunStopwatch.Remove(value); }
    }

    public static class InfiniteTowerRun
    {
        public delegate bool orig_ShouldUpdateRunStopwatch(global::RoR2.InfiniteTowerRun self);
        public delegate bool hook_ShouldUpdateRunStopwatch(orig_ShouldUpdateRunStopwatch orig, global::RoR2.InfiniteTowerRun self);
        internal static readonly HookList<hook_ShouldUpdateRunStopwatch> shouldUpdateRunStopwatch = new HookList<hook_ShouldUpdateRunStopwatch>();
        public static event hook_ShouldUpdateRunStopwatch ShouldUpdateRunStopwatch { add => shouldUpdateRunStopwatch.Add(value); remove => shouldUpdateRunStopwatch.Remove(value); }
    }

    public static class TeleporterInteraction
    {
        public delegate global::RoR2.Interactability orig_GetInteractability(global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);
        public delegate global::RoR2.Interactability hook_GetInteractability(orig_GetInteractability orig, global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);
        internal static readonly HookList<hook_GetInteractability> getInteractability = new HookList<hook_GetInteractability>();
        public static event hook_GetInteractability GetInteractability { add => getInteractability.Add(value); remove => getInteractability.Remove(value); }
    }

    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        internal static readonly HookList<hook_OnHitEnemy> onHitEnemy = new HookList<hook_OnHitEnemy>();
        public static event hook_OnHitEnemy OnHitEnemy { add => onHitEnemy.Add(value); remove => onHitEnemy.Remove(value); }

        public delegate void orig_OnCharacterHitGroundServer(global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody body, global::RoR2.CharacterMotor.HitGroundInfo hitGroundInfo);
        public delegate void hook_OnCharacterHitGroundServer(orig_OnCharacterHitGroundServer orig, global::RoR2.GlobalEventManager self, global::RoR2.CharacterBody body, global::RoR2.CharacterMotor.HitGroundInfo hitGroundInfo);
        internal static readonly HookList<hook_OnCharacterHitGroundServer> onCharacterHitGroundServer = new HookList<hook_OnCharacterHitGroundServer>();
        public static event hook_OnCharacterHitGroundServer OnCharacterHitGroundServer { add => onCharacterHitGroundServer.Add(value); remove => onCharacterHitGroundServer.Remove(value); }
    }

    public static class Inventory
    {
        public static class ItemTransformation
        {
            public delegate bool orig_TryTransform(ref global::RoR2.Inventory.ItemTransformation self, global::RoR2.Inventory inventory, out global::RoR2.Inventory.ItemTransformation.TryTransformResult result);
            public delegate bool hook_TryTransform(orig_TryTransform orig, ref global::RoR2.Inventory.ItemTransformation self, global::RoR2.Inventory inventory, out global::RoR2.Inventory.ItemTransformation.TryTransformResult result);
            internal static readonly HookList<hook_TryTransform> tryTransform = new HookList<hook_TryTransform>();
            public static event hook_TryTransform TryTransform { add => tryTransform.Add(value); remove => tryTransform.Remove(value); }
        }
    }

    public static class PickupDropletController
    {
        public delegate void orig_CreatePickup(global::RoR2.PickupDropletController self);
        public delegate void hook_CreatePickup(orig_CreatePickup orig, global::RoR2.PickupDropletController self);
        internal static readonly HookList<hook_CreatePickup> createPickup = new HookList<hook_CreatePickup>();
        public static event hook_CreatePickup CreatePickup { add => createPickup.Add(value); remove => createPickup.Remove(value); }
    }

    public static class PickupPickerController
    {
        public delegate void orig_SetOptionsFromPickupForCommandArtifact_UniquePickup(global::RoR2.PickupPickerController self, global::RoR2.UniquePickup pickup);
        public delegate void hook_SetOptionsFromPickupForCommandArtifact_UniquePickup(orig_SetOptionsFromPickupForCommandArtifact_UniquePickup orig, global::RoR2.PickupPickerController self, global::RoR2.UniquePickup pickup);
        internal static readonly HookList<hook_SetOptionsFromPickupForCommandArtifact_UniquePickup> setOptionsFromPickupForCommandArtifact = new HookList<hook_SetOptionsFromPickupForCommandArtifact_UniquePickup>();
        public static event hook_SetOptionsFromPickupForCommandArtifact_UniquePickup SetOptionsFromPickupForCommandArtifact_UniquePickup { add => setOptionsFromPickupForCommandArtifact.Add(value); remove => setOptionsFromPickupForCommandArtifact.Remove(value); }

        public delegate void orig_CreatePickup_UniquePickup(global::RoR2.PickupPickerController self, global::RoR2.UniquePickup pickup);
        public delegate void hook_CreatePickup_UniquePickup(orig_CreatePickup_UniquePickup orig, global::RoR2.PickupPickerController self, global::RoR2.UniquePickup pickup);
        internal static readonly HookList<hook_CreatePickup_UniquePickup> createPickup = new HookList<hook_CreatePickup_UniquePickup>();
        public static event hook_CreatePickup_UniquePickup CreatePickup_UniquePickup { add => createPickup.Add(value); remove => createPickup.Remove(value); }
    }

    public static class GenericPickupController
    {
        public delegate global::RoR2.GenericPickupController orig_CreatePickup(ref global::RoR2.GenericPickupController.CreatePickupInfo createPickupInfo);
        public delegate global::RoR2.GenericPickupController hook_CreatePickup(orig_CreatePickup orig, ref global::RoR2.GenericPickupController.CreatePickupInfo createPickupInfo);
        internal static readonly HookList<hook_CreatePickup> createPickup = new HookList<hook_CreatePickup>();
        public static event hook_CreatePickup CreatePickup { add => createPickup.Add(value); remove => createPickup.Remove(value); }

        public delegate void orig_AttemptGrant(global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        public delegate void hook_AttemptGrant(orig_AttemptGrant orig, global::RoR2.GenericPickupController self, global::RoR2.CharacterBody body);
        internal static readonly HookList<hook_AttemptGrant> attemptGrant = new HookList<hook_AttemptGrant>();
        public static event hook_AttemptGrant AttemptGrant { add => attemptGrant.Add(value); remove => attemptGrant.Remove(value); }
    }

    public static class GrandParentSunController
    {
        public delegate void orig_ServerFixedUpdate(global::RoR2.GrandParentSunController self);
        public delegate void hook_ServerFixedUpdate(orig_ServerFixedUpdate orig, global::RoR2.GrandParentSunController self);
        internal static readonly HookList<hook_ServerFixedUpdate> serverFixedUpdate = new HookList<hook_ServerFixedUpdate>();
        public static event hook_ServerFixedUpdate ServerFixedUpdate { add => serverFixedUpdate.Add(value); remove => serverFixedUpdate.Remove(value); }
    }
}

namespace On.RoR2.Artifacts
{
    public static class SacrificeArtifactManager
    {
        public delegate void orig_OnServerCharacterDeath(global::RoR2.DamageReport damageReport);
        public delegate void hook_OnServerCharacterDeath(orig_OnServerCharacterDeath orig, global::RoR2.DamageReport damageReport);
        internal static readonly HookList<hook_OnServerCharacterDeath> onServerCharacterDeath = new HookList<hook_OnServerCharacterDeath>();
        public static event hook_OnServerCharacterDeath OnServerCharacterDeath { add => onServerCharacterDeath.Add(value); remove => onServerCharacterDeath.Remove(value); }
    }

    public static class EnigmaArtifactManager
    {
        public delegate void orig_OnPlayerCharacterBodyStartServer(global::RoR2.CharacterBody characterBody);
        public delegate void hook_OnPlayerCharacterBodyStartServer(orig_OnPlayerCharacterBodyStartServer orig, global::RoR2.CharacterBody characterBody);
        internal static readonly HookList<hook_OnPlayerCharacterBodyStartServer> onPlayerCharacterBodyStartServer = new HookList<hook_OnPlayerCharacterBodyStartServer>();
        public static event hook_OnPlayerCharacterBodyStartServer OnPlayerCharacterBodyStartServer { add => onPlayerCharacterBodyStartServer.Add(value); remove => onPlayerCharacterBodyStartServer.Remove(value); }
    }
}

namespace On.RoR2.Items
{
    public static class WardOnLevelManager
    {
        public delegate void orig_OnCharacterLevelUp(global::RoR2.CharacterBody characterBody);
        public delegate void hook_OnCharacterLevelUp(orig_OnCharacterLevelUp orig, global::RoR2.CharacterBody characterBody);
        internal static readonly HookList<hook_OnCharacterLevelUp> onCharacterLevelUp = new HookList<hook_OnCharacterLevelUp>();
        public static event hook_OnCharacterLevelUp OnCharacterLevelUp { add => onCharacterLevelUp.Add(value); remove => onCharacterLevelUp.Remove(value); }
    }

    public static class ContagiousItemManager
    {
        public delegate bool orig_StepInventoryInfection(global::RoR2.Inventory inventory, global::RoR2.ItemIndex originalItem, int limit, bool isForced);
        public delegate bool hook_StepInventoryInfection(orig_StepInventoryInfection orig, global::RoR2.Inventory inventory, global::RoR2.ItemIndex originalItem, int limit, bool isForced);
        internal static readonly HookList<hook_StepInventoryInfection> stepInventoryInfection = new HookList<hook_StepInventoryInfection>();
        public static event hook_StepInventoryInfection StepInventoryInfection { add => stepInventoryInfection.Add(value); remove => stepInventoryInfection.Remove(value); }
    }
}

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate void orig_UpdateBodyInputs(global::RoR2.CharacterAI.BaseAI self);
        public delegate void hook_UpdateBodyInputs(orig_UpdateBodyInputs orig, global::RoR2.CharacterAI.BaseAI self);
        internal static readonly HookList<hook_UpdateBodyInputs> updateBodyInputs = new HookList<hook_UpdateBodyInputs>();
        public static event hook_UpdateBodyInputs UpdateBodyInputs { add => updateBodyInputs.Add(value); remove => updateBodyInputs.Remove(value); }

        public delegate void orig_ManagedFixedUpdate(global::RoR2.CharacterAI.BaseAI self, float deltaTime);
        public delegate void hook_ManagedFixedUpdate(orig_ManagedFixedUpdate orig, global::RoR2.CharacterAI.BaseAI self, float deltaTime);
        internal static readonly HookList<hook_ManagedFixedUpdate> managedFixedUpdate = new HookList<hook_ManagedFixedUpdate>();
        public static event hook_ManagedFixedUpdate ManagedFixedUpdate { add => managedFixedUpdate.Add(value); remove => managedFixedUpdate.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class BullseyeSearch
    {
        public delegate void orig_RefreshCandidates(global::RoR2.BullseyeSearch self);
        public delegate void hook_RefreshCandidates(orig_RefreshCandidates orig, global::RoR2.BullseyeSearch self);
        internal static readonly HookList<hook_RefreshCandidates> refreshCandidates = new HookList<hook_RefreshCandidates>();
        public static event hook_RefreshCandidates RefreshCandidates { add => refreshCandidates.Add(value); remove => refreshCandidates.Remove(value); }
    }

    public static class SiphonNearbyController
    {
        public delegate void orig_SearchForTargets(global::RoR2.SiphonNearbyController self, System.Collections.Generic.List<global::RoR2.HurtBox> dest);
        public delegate void hook_SearchForTargets(orig_SearchForTargets orig, global::RoR2.SiphonNearbyController self, System.Collections.Generic.List<global::RoR2.HurtBox> dest);
        internal static readonly HookList<hook_SearchForTargets> searchForTargets = new HookList<hook_SearchForTargets>();
        public static event hook_SearchForTargets SearchForTargets { add => searchForTargets.Add(value); remove => searchForTargets.Remove(value); }
    }
}

namespace On.RoR2.SphereSearch
{
    public static class SearchData
    {
        public delegate void orig_FilterByHurtBoxTeam(ref global::RoR2.SphereSearch.SearchData self, global::RoR2.TeamMask teamMask);
        public delegate void hook_FilterByHurtBoxTeam(orig_FilterByHurtBoxTeam orig, ref global::RoR2.SphereSearch.SearchData self, global::RoR2.TeamMask teamMask);
        internal static readonly HookList<hook_FilterByHurtBoxTeam> filterByHurtBoxTeam = new HookList<hook_FilterByHurtBoxTeam>();
        public static event hook_FilterByHurtBoxTeam FilterByHurtBoxTeam { add => filterByHurtBoxTeam.Add(value); remove => filterByHurtBoxTeam.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class MasterSpawnSlotController
    {
        public delegate void orig_SpawnRandomOpen(global::RoR2.MasterSpawnSlotController self, int spawnCount, global::RoR2.Xoroshiro128Plus rng, global::UnityEngine.GameObject summonerBodyObject, System.Action<global::RoR2.MasterSpawnSlotController.ISlot, global::RoR2.SpawnCard.SpawnResult> callback);
        public delegate void hook_SpawnRandomOpen(orig_SpawnRandomOpen orig, global::RoR2.MasterSpawnSlotController self, int spawnCount, global::RoR2.Xoroshiro128Plus rng, global::UnityEngine.GameObject summonerBodyObject, System.Action<global::RoR2.MasterSpawnSlotController.ISlot, global::RoR2.SpawnCard.SpawnResult> callback);
        internal static readonly HookList<hook_SpawnRandomOpen> spawnRandomOpen = new HookList<hook_SpawnRandomOpen>();
        public static event hook_SpawnRandomOpen SpawnRandomOpen { add => spawnRandomOpen.Add(value); remove => spawnRandomOpen.Remove(value); }

        public delegate void orig_SpawnAllOpen(global::RoR2.MasterSpawnSlotController self, global::UnityEngine.GameObject summonerBodyObject, global::RoR2.Xoroshiro128Plus rng, System.Action<global::RoR2.MasterSpawnSlotController.ISlot, global::RoR2.SpawnCard.SpawnResult> callback);
        public delegate void hook_SpawnAllOpen(orig_SpawnAllOpen orig, global::RoR2.MasterSpawnSlotController self, global::UnityEngine.GameObject summonerBodyObject, global::RoR2.Xoroshiro128Plus rng, System.Action<global::RoR2.MasterSpawnSlotController.ISlot, global::RoR2.SpawnCard.SpawnResult> callback);
        internal static readonly HookList<hook_SpawnAllOpen> spawnAllOpen = new HookList<hook_SpawnAllOpen>();
        public static event hook_SpawnAllOpen SpawnAllOpen { add => spawnAllOpen.Add(value); remove => spawnAllOpen.Remove(value); }
    }

    public static class DeathRewards
    {
        public delegate void orig_OnKilledServer(global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);
        public delegate void hook_OnKilledServer(orig_OnKilledServer orig, global::RoR2.DeathRewards self, global::RoR2.DamageReport damageReport);
        internal static readonly HookList<hook_OnKilledServer> onKilledServer = new HookList<hook_OnKilledServer>();
        public static event hook_OnKilledServer OnKilledServer { add => onKilledServer.Add(value); remove => onKilledServer.Remove(value); }
    }
}

namespace On.RoR2.Projectile
{
    public static class ThrownObjectProjectileController
    {
        public delegate void orig_EjectPassengerToFinalPosition(global::RoR2.Projectile.ThrownObjectProjectileController self);
        public delegate void hook_EjectPassengerToFinalPosition(orig_EjectPassengerToFinalPosition orig, global::RoR2.Projectile.ThrownObjectProjectileController self);
        internal static readonly HookList<hook_EjectPassengerToFinalPosition> ejectPassengerToFinalPosition = new HookList<hook_EjectPassengerToFinalPosition>();
        public static event hook_EjectPassengerToFinalPosition EjectPassengerToFinalPosition { add => ejectPassengerToFinalPosition.Add(value); remove => ejectPassengerToFinalPosition.Remove(value); }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
        public delegate void orig_FireProjectileServer(global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo, global::UnityEngine.Networking.NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime);
        public delegate void hook_FireProjectileServer(orig_FireProjectileServer orig, global::RoR2.Projectile.ProjectileManager self, global::RoR2.Projectile.FireProjectileInfo fireProjectileInfo, global::UnityEngine.Networking.NetworkConnection clientAuthorityOwner, ushort predictionId, double fastForwardTime);
        internal static readonly HookList<hook_FireProjectileServer> fireProjectileServer = new HookList<hook_FireProjectileServer>();
        public static event hook_FireProjectileServer FireProjectileServer { add => fireProjectileServer.Add(value); remove => fireProjectileServer.Remove(value); }

        public delegate void orig_FireProjectileWithoutDamageType(global::RoR2.Projectile.ProjectileManager self, global::UnityEngine.GameObject prefab, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, global::UnityEngine.GameObject owner, float damage, float force, bool crit, global::RoR2.DamageColorIndex damageColorIndex, global::UnityEngine.GameObject target, float speedOverride);
        public delegate void hook_FireProjectileWithoutDamageType(orig_FireProjectileWithoutDamageType orig, global::RoR2.Projectile.ProjectileManager self, global::UnityEngine.GameObject prefab, global::UnityEngine.Vector3 position, global::UnityEngine.Quaternion rotation, global::UnityEngine.GameObject owner, float damage, float force, bool crit, global::RoR2.DamageColorIndex damageColorIndex, global::UnityEngine.GameObject target, float speedOverride);
        internal static readonly HookList<hook_FireProjectileWithoutDamageType> fireProjectileWithoutDamageType = new HookList<hook_FireProjectileWithoutDamageType>();
        public static event hook_FireProjectileWithoutDamageType FireProjectileWithoutDamageType { add => fireProjectileWithoutDamageType.Add(value); remove => fireProjectileWithoutDamageType.Remove(value); }
    }

    public static class ProjectileExplosion
    {
        public delegate void orig_DetonateServer(global::RoR2.Projectile.ProjectileExplosion self);
        public delegate void hook_DetonateServer(orig_DetonateServer orig, global::RoR2.Projectile.ProjectileExplosion self);
        internal static readonly HookList<hook_DetonateServer> detonateServer = new HookList<hook_DetonateServer>();
        public static event hook_DetonateServer DetonateServer { add => detonateServer.Add(value); remove => detonateServer.Remove(value); }
    }
}
