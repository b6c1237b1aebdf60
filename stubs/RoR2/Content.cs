// Stand-in for the game's content: a def for every item, buff and equipment of the content
// classes the mod names, made by GameContent.Load and listed in the catalogues, plus the body and
// master prefabs (blank placeholders with the parts a character needs; a monster's primary skill
// starts its attack state), the survivors, and the monsters' projectile prefabs (placeholder
// assets with the parts that set how each moves).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public enum BuffIndex
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef Slow50;
            public static BuffDef Slow60;
            public static BuffDef Slow80;
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef BoostCharacterScale;
            public static ItemDef ReduceCharacterScale;
        }
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> itemDefs = new List<ItemDef>();

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < itemDefs.Count ? itemDefs[(int)index] : null;
    }

    public static class BuffCatalog
    {
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        public static int buffCount => buffDefs.Count;

        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Count ? buffDefs[(int)index] : null;
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => index >= 0 && (int)index < equipmentDefs.Count ? equipmentDefs[(int)index] : null;
    }

    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodyPrefabs = new List<GameObject>();

        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < bodyPrefabs.Count ? bodyPrefabs[(int)index] : null;

        public static string GetBodyName(BodyIndex index) => GetBodyPrefab(index)?.name;

        public static BodyIndex FindBodyIndex(string bodyName) => (BodyIndex)bodyPrefabs.FindIndex(prefab => prefab.name == bodyName);

        public static GameObject FindBodyPrefab(string bodyName) => GetBodyPrefab(FindBodyIndex(bodyName));
    }

    public static class MasterCatalog
    {
        internal static readonly List<CharacterMaster> aiMasters = new List<CharacterMaster>();

        public static IEnumerable<CharacterMaster> allAiMasters => aiMasters;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();

        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab) => survivorDefs.FirstOrDefault(survivor => survivor.bodyPrefab == bodyPrefab);
    }

    public static class ProjectileCatalog
    {
        internal static readonly List<GameObject> projectilePrefabs = new List<GameObject>();

        public static int projectilePrefabCount => projectilePrefabs.Count;

        public static GameObject GetProjectilePrefab(int index) => index >= 0 && index < projectilePrefabs.Count ? projectilePrefabs[index] : null;

        public static int GetProjectileIndex(GameObject prefab) => projectilePrefabs.IndexOf(prefab);
    }

    public static class GameContent
    {
        // The survivors the example's players take, in order, then the monsters and allies the
        // mod names.
        public static readonly string[] survivorBodies = { "CommandoBody", "HuntressBody", "EngiBody", "MageBody" };

        private static readonly string[] otherBodies =
        {
            "BeetleBody", "BeetleGuardBody", "BeetleQueen2Body", "LemurianBody", "LemurianBruiserBody", "WispBody",
            "GreaterWispBody", "LunarWispBody", "LunarGolemBody", "LunarExploderBody", "GolemBody", "TitanBody",
            "ImpBody", "ImpBossBody", "JellyfishBody", "VagrantBody", "HermitCrabBody", "ClayBruiserBody", "ClayBossBody",
            "NullifierBody", "VoidInfestorBody", "VoidMegaCrabBody", "RoboBallMiniBody", "RoboBallBossBody",
            "SuperRoboBallBossBody", "MinorConstructBody", "MegaConstructBody", "UrchinTurretBody", "MiniLynxBody",
            "VengefulSpiritFollowerBody", "AffixEarthHealerBody", "HereticBody", "EngiTurretBody", "EngiWalkerTurretBody",
            "BackupDroneBody", "EquipmentDroneBody", "DroneCommanderBody", "DTGunnerDroneBody", "DTHaulerDroneBody",
            "CopycatDroneBody"
        };

        // The state each monster's primary skill starts: its attack. Load adds a state of its own
        // for each monster that fires the projectile named in projectileAttacks.
        private static readonly Dictionary<string, Type> attacks = new Dictionary<string, Type>
        {
            ["GreaterWispBody"] = typeof(EntityStates.GreaterWisp.FireSpark),
            ["ClayBruiserBody"] = typeof(EntityStates.ClayBruiser.FireBullets)
        };

        private static readonly Dictionary<string, string> projectileAttacks = new Dictionary<string, string>
        {
            ["LemurianBody"] = "LemurianBolt",
            ["VagrantBody"] = "VagrantSeeker",
            ["RoboBallBossBody"] = "RoboBallSeeker",
            ["HermitCrabBody"] = "HermitCrabMortar",
            ["BeetleQueen2Body"] = "BeetleQueenSpit",
            ["ImpBossBody"] = "ImpBossMine",
            ["TitanBody"] = "TitanBomb",
            ["ClayBossBody"] = "ClayBossTar",
            ["NullifierBody"] = "NullifierVoidBomb"
        };

        private static readonly Dictionary<Type, string> projectilesByState = new Dictionary<Type, string>();

        private static readonly Dictionary<(string, GameObject), GameObject> masterPrefabs = new Dictionary<(string, GameObject), GameObject>();

        private static readonly Type[] holders = { typeof(RoR2Content), typeof(DLC4Content) };

        public static void Load()
        {
            if (BodyCatalog.bodyPrefabs.Count > 0)
            {
                return;
            }
            foreach (FieldInfo field in holders.SelectMany(holder => holder.GetNestedTypes()).SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static)))
            {
                var def = (ScriptableObject)ScriptableObject.CreateInstance(field.FieldType);
                def.name = field.Name;
                switch (def)
                {
                    case ItemDef item:
                        item.itemIndex = (ItemIndex)ItemCatalog.itemDefs.Count;
                        ItemCatalog.itemDefs.Add(item);
                        break;
                    case BuffDef buff:
                        buff.buffIndex = (BuffIndex)BuffCatalog.buffDefs.Count;
                        BuffCatalog.buffDefs.Add(buff);
                        break;
                    case EquipmentDef equipment:
                        equipment.equipmentIndex = (EquipmentIndex)EquipmentCatalog.equipmentDefs.Count;
                        EquipmentCatalog.equipmentDefs.Add(equipment);
                        break;
                }
                field.SetValue(null, def);
            }
            LoadProjectiles();
            MakeProjectileAttacks();
            foreach (string bodyName in survivorBodies.Concat(otherBodies))
            {
                BodyCatalog.bodyPrefabs.Add(MakeBodyPrefab(bodyName, (BodyIndex)BodyCatalog.bodyPrefabs.Count));
            }
            foreach (string bodyName in survivorBodies)
            {
                var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
                survivor.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                SurvivorCatalog.survivorDefs.Add(survivor);
            }
            MasterCatalog.aiMasters.AddRange(otherBodies.Select(bodyName => MasterPrefab(BodyCatalog.FindBodyPrefab(bodyName), false).GetComponent<CharacterMaster>()));
        }

        // The monsters' projectiles: each gets the parts that set how it moves, a forward speed
        // (with steering, or a rigidbody that falls), or for one that stays where it is fired, a
        // timer.
        private static void LoadProjectiles()
        {
            foreach ((string name, float speed) in new[] { ("LemurianBolt", 60f), ("WispSpark", 30f), ("VagrantSeeker", 20f), ("RoboBallSeeker", 35f), ("HermitCrabMortar", 25f), ("NullifierVoidBomb", 15f) })
            {
                AddProjectile(name).AddComponent<ProjectileSimple>().desiredForwardSpeed = speed;
            }
            Projectile("VagrantSeeker").AddComponent<ProjectileSteerTowardTarget>();
            Projectile("RoboBallSeeker").AddComponent<ProjectileSteerTowardTarget>();
            Projectile("HermitCrabMortar").AddComponent<Rigidbody>();
            GameObject spit = AddProjectile("BeetleQueenSpit");
            spit.AddComponent<Rigidbody>();
            spit.AddComponent<ApplyForceOnStart>();
            Projectile("NullifierVoidBomb").GetComponent<ProjectileDamage>().damageType.damageType = DamageType.VoidDeath;
            AddProjectile("ImpBossMine").AddComponent<ProjectileImpactExplosion>().lifetime = 3f;
            AddProjectile("TitanBomb").AddComponent<ProjectileFuse>().fuse = 4f;
            AddProjectile("ClayBossTar").AddComponent<ProjectileDotZone>().lifetime = 6f;
        }

        // Each monster in projectileAttacks gets an attack state type of its own,
        // EntityStates.<monster>.Fire<projectile>, so that its skill shows its own projectile.
        private static void MakeProjectileAttacks()
        {
            ModuleBuilder module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MonsterAttacks"), AssemblyBuilderAccess.Run).DefineDynamicModule("MonsterAttacks");
            foreach (KeyValuePair<string, string> attack in projectileAttacks)
            {
                Type state = module.DefineType($"EntityStates.{attack.Key.Replace("Body", "")}.Fire{attack.Value}", TypeAttributes.Public, typeof(EntityStates.GenericProjectileBaseState)).CreateType();
                projectilesByState[state] = attack.Value;
                attacks[attack.Key] = state;
                EntityStateCatalog.stateTypes.Add(state);
            }
        }

        // The projectile a made attack state fires, or null for a state written by hand.
        internal static GameObject ProjectileFiredBy(Type state) => projectilesByState.TryGetValue(state, out string name) ? Projectile(name) : null;

        // Every projectile has a controller and deals damage, and is listed in ProjectileCatalog.
        private static GameObject AddProjectile(string name)
        {
            GameObject prefab = Projectile(name);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            ProjectileCatalog.projectilePrefabs.Add(prefab);
            return prefab;
        }

        internal static string ProjectilePath(string name) => $"StandIn/Projectiles/{name}.prefab";

        public static GameObject Projectile(string name) => Addressables.LoadAssetAsync<GameObject>(ProjectilePath(name)).WaitForCompletion();

        private static GameObject MakeBodyPrefab(string bodyName, BodyIndex index)
        {
            GameObject prefab = GameObject.CreatePrefab(bodyName);
            var body = prefab.AddComponent<CharacterBody>();
            body.bodyIndex = index;
            var health = prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<EquipmentSlot>();
            var skills = prefab.AddComponent<SkillLocator>();
            skills.primary = prefab.AddComponent<GenericSkill>();
            skills.secondary = prefab.AddComponent<GenericSkill>();
            skills.utility = prefab.AddComponent<GenericSkill>();
            skills.special = prefab.AddComponent<GenericSkill>();
            prefab.AddComponent<EntityStateMachine>().customName = "Weapon";
            if (attacks.TryGetValue(bodyName, out Type attack))
            {
                var skillDef = ScriptableObject.CreateInstance<Skills.SkillDef>();
                skillDef.activationState = new EntityStates.SerializableEntityStateType(attack);
                skills.primary.skillFamily = ScriptableObject.CreateInstance<Skills.SkillFamily>();
                skills.primary.skillFamily.variants = new[] { new Skills.SkillFamily.Variant { skillDef = skillDef } };
            }
            GameObject hurtBoxObject = GameObject.CreatePrefab("HurtBox");
            hurtBoxObject.transform.parent = prefab.transform;
            body.mainHurtBox = hurtBoxObject.AddComponent<HurtBox>();
            body.mainHurtBox.healthComponent = health;
            return prefab;
        }

        // The master a body is spawned from: monsters and allies get one each, players share the
        // player master with its controller.
        public static GameObject MasterPrefab(GameObject bodyPrefab, bool player)
        {
            string masterName = player ? "PlayerMaster" : bodyPrefab.name.Replace("Body", "Master");
            if (masterPrefabs.TryGetValue((masterName, bodyPrefab), out GameObject existing))
            {
                return existing;
            }
            GameObject prefab = masterPrefabs[(masterName, bodyPrefab)] = GameObject.CreatePrefab(masterName);
            prefab.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            prefab.AddComponent<Inventory>();
            if (player)
            {
                prefab.AddComponent<PlayerCharacterMasterController>();
            }
            return prefab;
        }
    }
}
