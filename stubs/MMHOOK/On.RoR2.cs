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
}
