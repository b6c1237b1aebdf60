// Stand-in for MMHOOK's On.RoR2 hooks: for each game method the mod hooks, its orig_ and hook_
// delegates and the event that subscribes a hook (see HookList).
namespace On.RoR2
{
    public static class BulletAttack
    {
        public delegate void orig_Fire_FireArgs(global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs args);
        public delegate void hook_Fire_FireArgs(orig_Fire_FireArgs orig, global::RoR2.BulletAttack self, global::RoR2.BulletAttack.FireArgs args);
        internal static readonly HookList<hook_Fire_FireArgs> fire_FireArgs = new HookList<hook_Fire_FireArgs>();
        public static event hook_Fire_FireArgs Fire_FireArgs { add => fire_FireArgs.Add(value); remove => fire_FireArgs.Remove(value); }
    }

    public static class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static readonly HookList<hook_RecalculateStats> recalculateStats = new HookList<hook_RecalculateStats>();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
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
    }
}
