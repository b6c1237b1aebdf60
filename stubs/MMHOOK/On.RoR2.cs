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
}
