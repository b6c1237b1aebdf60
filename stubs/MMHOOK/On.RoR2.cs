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
}
