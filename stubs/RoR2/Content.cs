// Stand-in for the game's content: a def for every item, buff and equipment of the content
// classes the mod names, made by GameContent.Load and listed in the catalogues with a pickup for
// each item, plus the body and master prefabs (blank placeholders with the parts a character
// needs) and the drones among them. The few facts a def needs here (an item's tier, whether it is
// the used-up form of another, whether a buff is a debuff) are listed by name.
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

    public enum ItemTier
    {
        Tier1,
        Tier2,
        NoTier
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
        public bool isConsumed;
        public string nameToken;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool isDebuff;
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
            public static BuffDef Cloak;
            public static BuffDef Warbanner;
            public static BuffDef Entangle;
            public static BuffDef Nullified;
            public static BuffDef LunarSecondaryRoot;
        }

        public static class Items
        {
            public static ItemDef BleedOnHit;
            public static ItemDef StickyBomb;
            public static ItemDef FlatHealth;
            public static ItemDef Missile;
            public static ItemDef Feather;
            public static ItemDef ChainLightning;
            public static ItemDef WardOnLevel;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef FragileDamageBonus;
            public static ItemDef FragileDamageBonusConsumed;
            public static ItemDef RegeneratingScrap;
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
            public static BuffDef MalignantAttractionActive;
        }
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> itemDefs = new List<ItemDef>();

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < itemDefs.Count ? itemDefs[(int)index] : null;

        public static IEnumerable<ItemIndex> allItems => itemDefs.Select(item => item.itemIndex);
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
        public struct MasterIndex
        {
            public int value;
        }

        internal static readonly List<GameObject> masterPrefabs = new List<GameObject>();

        public static GameObject GetMasterPrefab(MasterIndex index) => index.value >= 0 && index.value < masterPrefabs.Count ? masterPrefabs[index.value] : null;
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

        private static readonly Dictionary<(string, GameObject), GameObject> masterPrefabs = new Dictionary<(string, GameObject), GameObject>();

        private static readonly Type[] holders = { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC4Content) };

        private static readonly Dictionary<string, ItemTier> tiers = new Dictionary<string, ItemTier>
        {
            ["BleedOnHit"] = ItemTier.Tier1, ["StickyBomb"] = ItemTier.Tier1, ["FlatHealth"] = ItemTier.Tier1, ["WardOnLevel"] = ItemTier.Tier1,
            ["FragileDamageBonus"] = ItemTier.Tier1, ["Missile"] = ItemTier.Tier2, ["Feather"] = ItemTier.Tier2, ["ChainLightning"] = ItemTier.Tier2,
            ["RegeneratingScrap"] = ItemTier.Tier2
        };

        private static readonly string[] debuffs = { "Slow50", "Slow60", "Slow80", "Entangle", "Nullified", "LunarSecondaryRoot" };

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
                        item.tier = tiers.TryGetValue(item.name, out ItemTier tier) ? tier : ItemTier.NoTier;
                        item.isConsumed = item.name.EndsWith("Consumed");
                        item.nameToken = item.name;
                        ItemCatalog.itemDefs.Add(item);
                        PickupCatalog.pickupDefs.Add(new PickupDef { pickupIndex = new PickupIndex(PickupCatalog.pickupDefs.Count), itemIndex = item.itemIndex, nameToken = item.nameToken });
                        break;
                    case BuffDef buff:
                        buff.buffIndex = (BuffIndex)BuffCatalog.buffDefs.Count;
                        buff.isDebuff = debuffs.Contains(buff.name);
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
            foreach (GameObject drone in BodyCatalog.bodyPrefabs.Where(prefab => prefab.name.Contains("Drone")))
            {
                drone.AddComponent<EntityStateMachine>().deathStateType = typeof(EntityStates.Drone.DeathState);
                DroneCatalog.allDroneDefs.Add(new DroneDef { bodyPrefab = drone, masterPrefab = MasterPrefab(drone, false) });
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
            var master = prefab.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.masterIndex = new MasterCatalog.MasterIndex { value = MasterCatalog.masterPrefabs.Count };
            MasterCatalog.masterPrefabs.Add(prefab);
            prefab.AddComponent<Inventory>();
            prefab.AddComponent<MinionOwnership>();
            if (player)
            {
                prefab.AddComponent<PlayerCharacterMasterController>();
            }
            return prefab;
        }
    }
}
