// Stand-in for MMHOOK's On.EntityStates hooks: for each entity state method the mod hooks, its
// orig_ and hook_ delegates and the event that subscribes a hook (see HookList).
namespace On.EntityStates.QuestVolatileBattery
{
    public static class CountDown
    {
        public delegate void orig_OnEnter(global::EntityStates.QuestVolatileBattery.CountDown self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.QuestVolatileBattery.CountDown self);
        internal static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        /// <summary>
        /// In MMHOOK, adding a handler to one of these events detours the game method at once, so
        /// the hook runs whenever the game calls that method, and orig leads on to the next hook.
        /// Here the add only passes the hook to the HookList field.
        /// </summary>
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.Drone
{
    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.Drone.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Drone.DeathState self);
        internal static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
        public delegate void orig_OnImpactServer(global::EntityStates.Drone.DeathState self, global::UnityEngine.Vector3 contactPoint);
        public delegate void hook_OnImpactServer(orig_OnImpactServer orig, global::EntityStates.Drone.DeathState self, global::UnityEngine.Vector3 contactPoint);
        internal static readonly HookList<hook_OnImpactServer> onImpactServer = new HookList<hook_OnImpactServer>();
        public static event hook_OnImpactServer OnImpactServer { add => onImpactServer.Add(value); remove => onImpactServer.Remove(value); }
    }
}

namespace On.EntityStates.Turret1
{
    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.Turret1.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Turret1.DeathState self);
        internal static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.Poltergeist
{
    public static class DeathState
    {
        public delegate void orig_OnEnter(global::EntityStates.Poltergeist.DeathState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Poltergeist.DeathState self);
        internal static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.GoldGat
{
    public static class GoldGatFire
    {
        public delegate void orig_FireBullet(global::EntityStates.GoldGat.GoldGatFire self);
        public delegate void hook_FireBullet(orig_FireBullet orig, global::EntityStates.GoldGat.GoldGatFire self);
        internal static readonly HookList<hook_FireBullet> fireBullet = new HookList<hook_FireBullet>();
        public static event hook_FireBullet FireBullet { add => fireBullet.Add(value); remove => fireBullet.Remove(value); }
    }
}

namespace On.EntityStates
{
    public static class GenericCharacterDeath
    {
        public delegate void orig_DestroyBodyAsapServer(global::EntityStates.GenericCharacterDeath self);
        public delegate void hook_DestroyBodyAsapServer(orig_DestroyBodyAsapServer orig, global::EntityStates.GenericCharacterDeath self);
        internal static readonly HookList<hook_DestroyBodyAsapServer> destroyBodyAsapServer = new HookList<hook_DestroyBodyAsapServer>();
        public static event hook_DestroyBodyAsapServer DestroyBodyAsapServer { add => destroyBodyAsapServer.Add(value); remove => destroyBodyAsapServer.Remove(value); }
    }
}

namespace On.EntityStates.Mimic.Chest
{
    public static class Idle
    {
        public delegate void orig_OnEnter(global::EntityStates.Mimic.Chest.Idle self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Mimic.Chest.Idle self);
        internal static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}

namespace On.EntityStates.Providence
{
    public static class SpawnState
    {
        public delegate void orig_OnEnter(global::EntityStates.Providence.SpawnState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.Providence.SpawnState self);
        internal static readonly HookList<hook_OnEnter> onEnter = new HookList<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }
    }
}
