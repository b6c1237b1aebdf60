// Stand-in for MMHOOK's On.EntityStates hooks (see HookList).
namespace On.EntityStates.Drone
{
    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.Drone.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Drone.DeathState self);
        internal static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}
