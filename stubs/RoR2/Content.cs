// Stand-in for the game's content: a def for every item, buff and equipment of the content
// classes the mod names, made by GameContent.Load and listed in the catalogues, plus the body and
// master prefabs (blank placeholders with the parts a character needs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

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

    // Every expansion is enabled in the example's run.
    public class ExpansionDef : ScriptableObject
    {
    }

    // A kind of drone and the master it is made from.
    public class DroneDef : ScriptableObject
    {
        public GameObject masterPrefab;

        public bool CheckRequiredExpansionEnabled(ExpansionDef[] extraExpansions) => true;
    }

    public static class DroneCatalog
    {
        internal static readonly List<DroneDef> droneDefs = new List<DroneDef>();

        public static IEnumerable<DroneDef> allDroneDefs => droneDefs;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef FlatHealth;
        }

        public static class Equipment
        {
            public static EquipmentDef BFG;
            public static EquipmentDef Blackhole;
            public static EquipmentDef CommandMissile;
            public static EquipmentDef DeathProjectile;
            public static EquipmentDef Fruit;
            public static EquipmentDef GoldGat;
            public static EquipmentDef LifestealOnHit;
            public static EquipmentDef Lightning;
            public static EquipmentDef Meteor;
            public static EquipmentDef PassiveHealing;
            public static EquipmentDef Saw;
            public static EquipmentDef Scanner;
        }

        public static class DroneDefs
        {
            public static DroneDef EquipmentDrone;
            public static DroneDef Turret1;
        }

        public static class Buffs
        {
            public static BuffDef AttackSpeedOnCrit;
            public static BuffDef Cloak;
            public static BuffDef VoidFogMild;
            public static BuffDef Slow50;
            public static BuffDef Slow60;
            public static BuffDef Slow80;
            public static BuffDef Immune;
            public static BuffDef HiddenInvincibility;
            public static BuffDef LunarDetonationCharge;
        }
    }

    public static class DLC1Content
    {
        public static ExpansionDef DLC1;

        public static class Buffs
        {
            public static BuffDef KillMoveSpeed;
            public static BuffDef VoidSurvivorCorruptMode;
        }

        public static class Equipment
        {
            public static EquipmentDef Molotov;
        }
    }

    public static class DLC3Content
    {
        public static class Buffs
        {
            public static BuffDef Slow10Stacking;
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef BoostCharacterScale;
            public static ItemDef ReduceCharacterScale;
        }

        public static class Buffs
        {
            public static BuffDef WakeTarget;
            public static BuffDef Brutal;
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
            "CopycatDroneBody", "TitanGoldBody"
        };

        private static readonly Dictionary<(string, GameObject), GameObject> masterPrefabs = new Dictionary<(string, GameObject), GameObject>();

        private static readonly Type[] holders = { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC3Content), typeof(DLC4Content) };

        public static void Load()
        {
            if (BodyCatalog.bodyPrefabs.Count > 0)
            {
                return;
            }
            foreach (FieldInfo field in holders.Concat(holders.SelectMany(holder => holder.GetNestedTypes())).SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static)))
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
            foreach (string bodyName in survivorBodies.Concat(otherBodies))
            {
                BodyCatalog.bodyPrefabs.Add(MakeBodyPrefab(bodyName, (BodyIndex)BodyCatalog.bodyPrefabs.Count));
            }
            // A drone kind has a master when its body is one of the bodies above.
            foreach (FieldInfo field in typeof(RoR2Content.DroneDefs).GetFields())
            {
                var drone = (DroneDef)field.GetValue(null);
                GameObject body = BodyCatalog.FindBodyPrefab(drone.name + "Body");
                drone.masterPrefab = body ? MasterPrefab(body, false) : null;
                DroneCatalog.droneDefs.Add(drone);
            }
        }

        private static GameObject MakeBodyPrefab(string bodyName, BodyIndex index)
        {
            GameObject prefab = GameObject.CreatePrefab(bodyName);
            var body = prefab.AddComponent<CharacterBody>();
            body.bodyIndex = index;
            var health = prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<EquipmentSlot>();
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            prefab.AddComponent<Interactor>();
            prefab.AddComponent<EntityStateMachine>().customName = "Body";
            body.isDrone = bodyName.Contains("Drone");
            var skills = prefab.AddComponent<SkillLocator>();
            skills.primary = prefab.AddComponent<GenericSkill>();
            skills.secondary = prefab.AddComponent<GenericSkill>();
            skills.utility = prefab.AddComponent<GenericSkill>();
            skills.special = prefab.AddComponent<GenericSkill>();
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
            prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            if (player)
            {
                prefab.AddComponent<PlayerCharacterMasterController>();
            }
            else
            {
                prefab.AddComponent<CharacterAI.BaseAI>();
            }
            return prefab;
        }
    }
}
