// Stand-in for MMHOOK's On.RoR2 hooks: for each game method the mod hooks, its orig_ and hook_
// delegates and the event that subscribes a hook (see HookList).
namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static readonly HookList<hook_RecalculateStats> recalculateStats = new HookList<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
    }

    public static class GrandParentSunController
    {
        public delegate void orig_ServerFixedUpdate(global::RoR2.GrandParentSunController self);
        public delegate void hook_ServerFixedUpdate(orig_ServerFixedUpdate orig, global::RoR2.GrandParentSunController self);
        internal static readonly HookList<hook_ServerFixedUpdate> serverFixedUpdate = new HookList<hook_ServerFixedUpdate>();
        public static event hook_ServerFixedUpdate ServerFixedUpdate { add => serverFixedUpdate.Add(value); remove => serverFixedUpdate.Remove(value); }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly HookList<hook_TakeDamage> takeDamage = new HookList<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
    }

    public static class CombatDirector
    {
        public static class DirectorMoneyWave
        {
            public delegate float orig_Update(global::RoR2.CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient);
            public delegate float hook_Update(orig_Update orig, global::RoR2.CombatDirector.DirectorMoneyWave self, float deltaTime, float difficultyCoefficient);
            internal static readonly HookList<hook_Update> update = new HookList<hook_Update>();
            public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }
        }
    }

    public static class CharacterMaster
    {
        public delegate void orig_RestoreOriginalBodyPrefab(global::RoR2.CharacterMaster self);
        public delegate void hook_RestoreOriginalBodyPrefab(orig_RestoreOriginalBodyPrefab orig, global::RoR2.CharacterMaster self);
        internal static readonly HookList<hook_RestoreOriginalBodyPrefab> restoreOriginalBodyPrefab = new HookList<hook_RestoreOriginalBodyPrefab>();
        public static event hook_RestoreOriginalBodyPrefab RestoreOriginalBodyPrefab { add => restoreOriginalBodyPrefab.Add(value); remove => restoreOriginalBodyPrefab.Remove(value); }
    }
}

namespace On.RoR2.Artifacts
{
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
    public static class ContagiousItemManager
    {
        public delegate bool orig_StepInventoryInfection(global::RoR2.Inventory inventory, global::RoR2.ItemIndex originalItem, int limit, bool isForced);
        public delegate bool hook_StepInventoryInfection(orig_StepInventoryInfection orig, global::RoR2.Inventory inventory, global::RoR2.ItemIndex originalItem, int limit, bool isForced);
        internal static readonly HookList<hook_StepInventoryInfection> stepInventoryInfection = new HookList<hook_StepInventoryInfection>();
        public static event hook_StepInventoryInfection StepInventoryInfection { add => stepInventoryInfection.Add(value); remove => stepInventoryInfection.Remove(value); }
    }
}
