// Stand-in for MMHOOK's On.RoR2 and On.EntityStates hooks: for each game method the mod hooks, its orig_ and hook_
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

    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        internal static readonly HookList<hook_PerformEquipmentAction> performEquipmentAction = new HookList<hook_PerformEquipmentAction>();
        public static event hook_PerformEquipmentAction PerformEquipmentAction { add => performEquipmentAction.Add(value); remove => performEquipmentAction.Remove(value); }
    }

    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, global::RoR2.GlobalEventManager self, global::RoR2.DamageInfo damageInfo, global::UnityEngine.GameObject victim);
        internal static readonly HookList<hook_OnHitEnemy> onHitEnemy = new HookList<hook_OnHitEnemy>();
        public static event hook_OnHitEnemy OnHitEnemy { add => onHitEnemy.Add(value); remove => onHitEnemy.Remove(value); }
    }

    public static class MapZone
    {
        public delegate bool orig_CharacterEligibleForTeleport(global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);
        public delegate bool hook_CharacterEligibleForTeleport(orig_CharacterEligibleForTeleport orig, global::RoR2.MapZone self, global::RoR2.CharacterBody characterBody);
        internal static readonly HookList<hook_CharacterEligibleForTeleport> characterEligibleForTeleport = new HookList<hook_CharacterEligibleForTeleport>();
        public static event hook_CharacterEligibleForTeleport CharacterEligibleForTeleport { add => characterEligibleForTeleport.Add(value); remove => characterEligibleForTeleport.Remove(value); }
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

    public static class CharacterDeathBehavior
    {
        public delegate void orig_OnDeath(global::RoR2.CharacterDeathBehavior self);
        public delegate void hook_OnDeath(orig_OnDeath orig, global::RoR2.CharacterDeathBehavior self);
        internal static readonly HookList<hook_OnDeath> onDeath = new HookList<hook_OnDeath>();
        public static event hook_OnDeath OnDeath { add => onDeath.Add(value); remove => onDeath.Remove(value); }
    }
}

namespace On.RoR2.Projectile
{
    public static class ProjectileManager
    {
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
