// Stand-in for the game's content: a def for every item, buff, equipment and elite of the content
// classes the mod names, made by GameContent.Load and listed in the catalogues (items take
// placeholder tiers in turn, but the used-up form of an item has none, and each has its pickup; an
// elite brings its aspect equipment and buff), plus the body and master prefabs (blank placeholders
// with the parts a character needs) and the drones among them, a survivor for each body the players
// may take, and the stage's monsters. Whether a buff is a debuff is listed by name.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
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
        Tier3,
        Boss,
        NoTier,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss,
        FoodTier,
        AssignedAtRuntime
    }

    public enum ItemTag
    {
        AIBlacklist,
        InteractableRelated,
        OnStageBeginEffect,
        WorldUnique,
        OnKillEffect
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier = ItemTier.NoTier;
        public ItemTag[] tags = new ItemTag[0];
        public bool isConsumed;
        public string nameToken;
        public bool hidden;
        public ExpansionDef requiredExpansion;

        public bool DoesNotContainTag(ItemTag tag) => !tags.Contains(tag);

        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
    }

    // How a tier's items are picked up; the stand-in's tiers all use the plain way.
    public class ItemTierDef : ScriptableObject
    {
        public enum PickupRules
        {
            Default,
            ConfirmFirst
        }

        public ItemTier tier;
        public bool canRestack = true;
        public PickupRules pickupRules;
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool isDebuff;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public BuffDef passiveBuffDef;
    }

    // An elite kind: its aspect is an equipment whose passive buff marks the elite.
    public class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;

        public bool IsAvailable() => true;
    }

    public static class EliteCatalog
    {
        internal static readonly List<EliteDef> eliteDefs = new List<EliteDef>();

        public static EliteDef GetEliteDefFromEquipmentIndex(EquipmentIndex index) => eliteDefs.Find(elite => elite.eliteEquipmentDef.equipmentIndex == index);
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp;
            public static ItemDef CutHp;
            public static ItemDef Feather;
            public static ItemDef Missile;
            public static ItemDef StickyBomb;
            public static ItemDef BleedOnHit;
            public static ItemDef ChainLightning;
            public static ItemDef BeetleGland;
            public static ItemDef EquipmentMagazine;
            public static ItemDef RoboBallBuddy;
            public static ItemDef CaptainDefenseMatrix;
            public static ItemDef LunarPrimaryReplacement;
            public static ItemDef LunarSecondaryReplacement;
            public static ItemDef LunarUtilityReplacement;
            public static ItemDef LunarSpecialReplacement;
            public static ItemDef HeadHunter;
            public static ItemDef BarrierOnKill;
            public static ItemDef FlatHealth;
            public static ItemDef WardOnLevel;
        }

        public static class Buffs
        {
            public static BuffDef Slow50;
            public static BuffDef Slow60;
            public static BuffDef Slow80;
            public static BuffDef OnFire;
            public static BuffDef EngiShield;
            public static BuffDef Cloak;
            public static BuffDef Warbanner;
            public static BuffDef Entangle;
            public static BuffDef Nullified;
            public static BuffDef LunarSecondaryRoot;
            public static BuffDef PermanentCurse;
        }

        public static class Elites
        {
            public static EliteDef Lunar;
        }
    }

    public static class DLC1Content
    {
        public static class Items
        {
            public static ItemDef LunarSun;
            public static ItemDef FragileDamageBonus;
            public static ItemDef FragileDamageBonusConsumed;
            public static ItemDef RegeneratingScrap;
        }

        public static class Buffs
        {
            public static BuffDef PermanentDebuff;
        }

        public static class Elites
        {
            public static EliteDef Void;
        }
    }

    public static class DLC2Content
    {
        public static class Items
        {
            public static ItemDef ExtraStatsOnLevelUp;
            public static ItemDef KnockBackHitEnemies;
        }

        public static class Buffs
        {
            public static BuffDef BeadArmor;
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef ExtraEquipment;
        }

        public static class Buffs
        {
            public static BuffDef SolusWingInvulnerability;
            public static BuffDef Slow10Stacking;
        }
    }

    public static class DLC4Content
    {
        public static ExpansionDef DLC4;

        public static class Items
        {
            public static ItemDef BoostCharacterScale;
            public static ItemDef ReduceCharacterScale;
            public static ItemDef VengefulSpirit;
            public static ItemDef VengefulSpiritRageMode;
            public static ItemDef RechargeableJump;
            public static ItemDef KnockBackHitEnemiesNoCooldown;
            public static ItemDef BarrierEnemiesOnKill;
            public static ItemDef RoamingItemDisable;
        }

        public static class Buffs
        {
            public static BuffDef TeamInvisibility;
            public static BuffDef MalignantAttractionActive;
            public static BuffDef MinorArmorBuff;
        }
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> itemDefs = new List<ItemDef>();

        public static IEnumerable<ItemDef> allItemDefs => itemDefs;

        public static int itemCount => itemDefs.Count;

        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < itemDefs.Count ? itemDefs[(int)index] : null;

        public static IEnumerable<ItemIndex> allItems => itemDefs.Select(item => item.itemIndex);
        public static ItemIndex FindItemIndex(string itemName) => (ItemIndex)itemDefs.FindIndex(item => item.name == itemName);
    }

    public static class ItemTierCatalog
    {
        internal static readonly List<ItemTierDef> itemTierDefs = new List<ItemTierDef>();

        public static IEnumerable<ItemTierDef> allItemTierDefs => itemTierDefs;

        public static ItemTierDef GetItemTierDef(ItemTier tier) => itemTierDefs.Find(def => def.tier == tier);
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

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => bodyPrefab && bodyPrefab.TryGetComponent(out CharacterBody body) ? body.bodyIndex : BodyIndex.None;
    }

    // Loads the game's resources by their old paths, as Addressables does by key.
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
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

        // Bodies of the golem and the beetle queen hull; the others have the human hull.
        private static readonly string[] golemHullBodies = { "BeetleGuardBody", "LemurianBruiserBody", "GolemBody", "LunarGolemBody", "ClayBruiserBody", "NullifierBody", "GreaterWispBody" };
        private static readonly string[] queenHullBodies = { "BeetleQueen2Body", "TitanBody", "VagrantBody", "ImpBossBody", "ClayBossBody", "VoidMegaCrabBody", "RoboBallBossBody", "SuperRoboBallBossBody", "MegaConstructBody" };
        private static readonly string[] flyingBodies = { "WispBody", "GreaterWispBody", "LunarWispBody", "JellyfishBody", "VagrantBody", "RoboBallMiniBody", "RoboBallBossBody", "SuperRoboBallBossBody" };

        private static readonly Type[] holders = { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content) };

        // The expansions the content holders name; a run enables them all.
        internal static readonly List<ExpansionDef> expansionDefs = new List<ExpansionDef>();

        // The stand-in knows no item's real tier: the items take these tiers in turn, in the
        // order they are made.
        private static readonly ItemTier[] placeholderTiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss };

        // The stage's monsters: body, director cost, and whether it walks (else it flies).
        internal static readonly (string body, int cost, bool walks)[] stageMonsters =
        {
            ("BeetleBody", 10, true), ("LemurianBody", 11, true), ("GolemBody", 40, true), ("WispBody", 10, false), ("JellyfishBody", 12, false)
        };

        private static readonly string[] debuffs = { "Slow50", "Slow60", "Slow80", "Entangle", "Nullified", "LunarSecondaryRoot" };

        public static void Load()
        {
            if (BodyCatalog.bodyPrefabs.Count > 0)
            {
                return;
            }
            foreach (FieldInfo field in holders.SelectMany(holder => holder.GetNestedTypes().Prepend(holder)).SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static)))
            {
                var def = (ScriptableObject)ScriptableObject.CreateInstance(field.FieldType);
                def.name = field.Name;
                switch (def)
                {
                    case ItemDef item:
                        item.itemIndex = (ItemIndex)ItemCatalog.itemDefs.Count;
                        item.isConsumed = item.name.EndsWith("Consumed");
                        item.tier = item.isConsumed ? ItemTier.NoTier : placeholderTiers[ItemCatalog.itemDefs.Count % placeholderTiers.Length];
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
                    case ExpansionDef expansion:
                        expansionDefs.Add(expansion);
                        break;
                    case EliteDef elite:
                        elite.eliteEquipmentDef = AddDef<EquipmentDef>("Affix" + field.Name);
                        elite.eliteEquipmentDef.equipmentIndex = (EquipmentIndex)EquipmentCatalog.equipmentDefs.Count;
                        EquipmentCatalog.equipmentDefs.Add(elite.eliteEquipmentDef);
                        elite.eliteEquipmentDef.passiveBuffDef = AddDef<BuffDef>("Affix" + field.Name);
                        elite.eliteEquipmentDef.passiveBuffDef.buffIndex = (BuffIndex)BuffCatalog.buffDefs.Count;
                        BuffCatalog.buffDefs.Add(elite.eliteEquipmentDef.passiveBuffDef);
                        EliteCatalog.eliteDefs.Add(elite);
                        break;
                }
                field.SetValue(null, def);
            }
            CombatDirector.eliteTiers = new[] { new CombatDirector.EliteTierDef { costMultiplier = CombatDirector.baseEliteCostMultiplier, eliteTypes = EliteCatalog.eliteDefs.ToArray() } };
            UnityEngine.AddressableAssets.Addressables.prefabBuilders.Add(AddPrefabParts);
            foreach (ItemTier tier in placeholderTiers)
            {
                ItemTierDef tierDef = ScriptableObject.CreateInstance<ItemTierDef>();
                tierDef.tier = tier;
                ItemTierCatalog.itemTierDefs.Add(tierDef);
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
            foreach (string bodyName in survivorBodies)
            {
                SurvivorCatalog.survivorDefs.Add(new SurvivorDef { bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName) });
            }
        }

        private static T AddDef<T>(string name) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        private static GameObject MakeBodyPrefab(string bodyName, BodyIndex index)
        {
            GameObject prefab = GameObject.CreatePrefab(bodyName);
            var body = prefab.AddComponent<CharacterBody>();
            body.bodyIndex = index;
            body.baseNameToken = bodyName;
            var health = prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<EquipmentSlot>();
            prefab.AddComponent<CharacterMotor>().isFlying = flyingBodies.Contains(bodyName);
            prefab.AddComponent<InputBankTest>();
            body.hullClassification = golemHullBodies.Contains(bodyName) ? HullClassification.Golem : queenHullBodies.Contains(bodyName) ? HullClassification.BeetleQueen : HullClassification.Human;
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

        // The parts of the networked objects the mod loads by path: the Fuel Array and the Milky
        // Chrysalis wings, each attached to a body; and a projectile's controller.
        private static void AddPrefabParts(GameObject prefab)
        {
            if (prefab.name.Contains("Projectile"))
            {
                prefab.AddComponent<Projectile.ProjectileController>();
            }
            switch (prefab.name)
            {
                case "QuestVolatileBatteryAttachment":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<NetworkedBodyAttachment>();
                    prefab.AddComponent<EntityStateMachine>().initialStateType = typeof(EntityStates.QuestVolatileBattery.Monitor);
                    break;
                case "JetpackController":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<NetworkedBodyAttachment>();
                    prefab.AddComponent<JetpackController>();
                    break;
            }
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
            master.masterIndex = (MasterCatalog.MasterIndex)MasterCatalog.masterPrefabs.Count;
            MasterCatalog.masterPrefabs.Add(prefab);
            prefab.AddComponent<Inventory>();
            prefab.AddComponent<MinionOwnership>();
            if (player)
            {
                prefab.AddComponent<PlayerCharacterMasterController>();
                prefab.AddComponent<NetworkUser>();
            }
            else
            {
                prefab.AddComponent<CharacterAI.BaseAI>();
            }
            return prefab;
        }
    }
}
