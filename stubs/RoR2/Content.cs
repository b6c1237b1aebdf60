// Stand-in for the game's content: a def for every item, buff, equipment and elite of the content
// classes the mod names, made by GameContent.Load and listed in the catalogues (items take
// placeholder tiers in turn, but the used-up form of an item has none, and each has its pickup; an
// elite brings its aspect equipment and buff), plus the body and master prefabs (blank placeholders
// with the parts a character needs; a monster's primary skill starts its attack state), a survivor
// for each body the players may take, the stage's monsters, the drone kinds, the parts of the
// prefabs the mod loads by path, and the monsters' projectile prefabs (placeholder assets with the
// parts that set how each moves). Whether a buff is a debuff is listed by name. An equipment
// requires the expansion of its content class. The items that the mod names only in its kit
// strings have defs as well.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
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

    /// <summary>
    /// This stub has no Lunar tier, so Boss and every tier after it are numbered one lower than in
    /// the game, where Lunar sits between Tier3 and Boss.
    /// </summary>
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

    /// <summary>
    /// Only a few of the game's tags are here, so their numbers differ from the game's;
    /// AIBlacklist, for one, is 0 here but not in the game.
    /// </summary>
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
        public string nameToken;
        public float cooldown = 60f;
        public ExpansionDef requiredExpansion;
    }

    // An elite kind: its aspect is an equipment whose passive buff marks the elite.
    public class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;

        /// <summary>
        /// Every elite is available in this stub, while the game's check can rule an elite out in a
        /// run.
        /// </summary>
        public bool IsAvailable() => true;
    }

    public static class EliteCatalog
    {
        internal static readonly List<EliteDef> eliteDefs = new List<EliteDef>();

        public static EliteDef GetEliteDefFromEquipmentIndex(EquipmentIndex index) => eliteDefs.Find(elite => elite.eliteEquipmentDef.equipmentIndex == index);
    }

    // A kind of drone and the master it is made from.
    public class ArtifactDef : ScriptableObject
    {
    }

    public class DroneDef : ScriptableObject
    {
        public GameObject masterPrefab;
        public DroneType droneType;
        public ItemTier tier;

        // No drone kind here needs an expansion.
        public bool CheckRequiredExpansionEnabled(ExpansionDef[] extraExpansions) => true;
    }

    public enum DroneType
    {
        Drone,
        Turret,
        Beetle
    }

    public enum DroneIndex
    {
        None = -1
    }

    // A broken drone that can be bought back.
    public class DroneRepairMaster : MonoBehaviour
    {
    }

    public static class DroneCatalog
    {
        internal static readonly List<DroneDef> droneDefs = new List<DroneDef>();

        public static IEnumerable<DroneDef> allDroneDefs => droneDefs;

        public static DroneIndex GetDroneIndexFromBodyIndex(BodyIndex bodyIndex) => (DroneIndex)droneDefs.FindIndex(drone => drone.masterPrefab && drone.masterPrefab.GetComponent<CharacterMaster>().bodyPrefab.GetComponent<CharacterBody>().bodyIndex == bodyIndex);
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp;
            public static ItemDef BoostDamage;
            public static ItemDef CutHp;
            public static ItemDef HealthDecay;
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
            public static ItemDef FireRing;
            public static ItemDef IceRing;
            public static ItemDef TonicAffliction;
            public static ItemDef ShinyPearl;
            public static ItemDef AlienHead;
            public static ItemDef AdaptiveArmor;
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
            public static BuffDef Slow50;
            public static BuffDef Slow60;
            public static BuffDef Slow80;
            public static BuffDef OnFire;
            public static BuffDef EngiShield;
            public static BuffDef Immune;
            public static BuffDef HiddenInvincibility;
            public static BuffDef LunarDetonationCharge;
            public static BuffDef AttackSpeedOnCrit;
            public static BuffDef Cloak;
            public static BuffDef VoidFogMild;
            public static BuffDef Warbanner;
            public static BuffDef Entangle;
            public static BuffDef Nullified;
            public static BuffDef LunarSecondaryRoot;
            public static BuffDef PermanentCurse;
            public static BuffDef LunarShell;
            public static BuffDef LifeSteal;
            public static BuffDef NoCooldowns;
            public static BuffDef TonicBuff;
            public static BuffDef Intangible;
            public static BuffDef TeamWarCry;
            public static BuffDef FullCrit;
        }

        public static class Artifacts
        {
            public static ArtifactDef MonsterTeamGainsItems;
            public static ArtifactDef Enigma;
            public static ArtifactDef SingleMonsterType;

            // The same artifact under a second name.
            public static ArtifactDef monsterTeamGainsItemsArtifactDef => MonsterTeamGainsItems;
        }

        public static class Elites
        {
            public static EliteDef Lunar;
        }
    }

    public static class DLC1Content
    {
        public static ExpansionDef DLC1;

        public static class Items
        {
            public static ItemDef LunarSun;
            public static ItemDef FragileDamageBonus;
            public static ItemDef MoveSpeedOnKill;
            public static ItemDef FragileDamageBonusConsumed;
            public static ItemDef RegeneratingScrap;
        }

        public static class Buffs
        {
            public static BuffDef PermanentDebuff;
            public static BuffDef KillMoveSpeed;
            public static BuffDef VoidSurvivorCorruptMode;
        }

        public static class Equipment
        {
            public static EquipmentDef Molotov;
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
            public static ItemDef StunAndPierce;
        }

        public static class Buffs
        {
            public static BuffDef BeadArmor;
            public static BuffDef KnockUpHitEnemies;
            public static BuffDef KnockUpHitEnemiesJuggleCount;
            public static BuffDef DisableAllSkills;
        }
    }

    public static class DLC3Content
    {
        public static ExpansionDef DLC3;

        public static class Items
        {
            public static ItemDef ExtraEquipment;
            public static ItemDef ShieldBooster;
            public static ItemDef SharedSuffering;
            public static ItemDef DroneUpgradeHidden;
        }

        public static class Buffs
        {
            public static BuffDef SolusWingInvulnerability;
            public static BuffDef Slow10Stacking;
            public static BuffDef HealNovaRegen;
            public static BuffDef NoGravity;
            public static BuffDef ShieldTankDamage;
        }

        public static class DroneDefs
        {
            public static DroneDef JunkDrone;
            public static DroneDef CleanupDrone;
        }
    }

    public static class DLC4Content
    {
        public static ExpansionDef DLC4;

        public static class Items
        {
            public static ItemDef BoostCharacterScale;
            public static ItemDef ReduceCharacterScale;
            public static ItemDef ReduceDamage;
            public static ItemDef Doppelganger;
            public static ItemDef VengefulSpirit;
            public static ItemDef VengefulSpiritRageMode;
            public static ItemDef RechargeableJump;
            public static ItemDef KnockBackHitEnemiesNoCooldown;
            public static ItemDef BarrierEnemiesOnKill;
            public static ItemDef RoamingItemDisable;
            public static ItemDef WispOnKill;
            public static ItemDef DreamDemon;
            public static ItemDef CausticPheromones;
            public static ItemDef SprintDamage;
            public static ItemDef SlipperyGround;
        }

        public static class Buffs
        {
            public static BuffDef MalignantAttractionActive;
            public static BuffDef MinorArmorBuff;
            public static BuffDef WakeTarget;
            public static BuffDef Brutal;
            public static BuffDef SprintDamageReady;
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
            "CopycatDroneBody", "TitanGoldBody", "PoltergeistBody", "TotemMergedBody", "SolusMineBody", "MimicBody",
            "ITBrotherBody", "FalseSonBossBody", "ProvidenceBody"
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

        // Bodies of the golem and the beetle queen hull; the others have the human hull.
        private static readonly string[] golemHullBodies = { "BeetleGuardBody", "LemurianBruiserBody", "GolemBody", "LunarGolemBody", "ClayBruiserBody", "NullifierBody", "GreaterWispBody" };
        private static readonly string[] queenHullBodies = { "BeetleQueen2Body", "TitanBody", "VagrantBody", "ImpBossBody", "ClayBossBody", "VoidMegaCrabBody", "RoboBallBossBody", "SuperRoboBallBossBody", "MegaConstructBody" };
        private static readonly string[] finalBossBodies = { "ITBrotherBody", "FalseSonBossBody", "ProvidenceBody" };
        private static readonly string[] corpseBodies = { "BeetleBody", "BeetleGuardBody", "LemurianBody", "LemurianBruiserBody", "GolemBody" };
        private static readonly string[] flyingBodies = { "WispBody", "GreaterWispBody", "LunarWispBody", "JellyfishBody", "VagrantBody", "RoboBallMiniBody", "RoboBallBossBody", "SuperRoboBallBossBody", "PoltergeistBody" };

        private static readonly Type[] holders = { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content) };

        // The expansions the content holders name; a run enables them all.
        internal static readonly List<ExpansionDef> expansionDefs = new List<ExpansionDef>();

        // The stand-in knows no item's real tier: the items take these tiers in turn, in the
        // order they are made.
        private static readonly ItemTier[] placeholderTiers = { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss };

        // The stage's monsters: body, director cost, and whether it walks (else it flies).
        internal static readonly (string body, int cost, bool walks)[] stageMonsters =
        {
            ("BeetleBody", 10, true), ("LemurianBody", 11, true), ("GolemBody", 40, true), ("WispBody", 10, false), ("GreaterWispBody", 40, false)
        };

        // The items the mod names only in the strings of its item kits.
        private static readonly string[] kitItems =
        {
            "LunarDagger", "CritGlasses", "BleedOnHitAndExplode", "JumpBoost", "FallBoots", "IgniteOnKill", "Hoof",
            "SprintBonus", "Syringe", "Bear", "ArmorPlate", "Knurl", "FireballsOnHit", "LightningStrikeOnHit", "Behemoth",
            "ExplodeOnDeath", "ExplodeOnDeathVoid"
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
                        AddItem(item);
                        break;
                    case BuffDef buff:
                        buff.buffIndex = (BuffIndex)BuffCatalog.buffDefs.Count;
                        buff.isDebuff = debuffs.Contains(buff.name);
                        BuffCatalog.buffDefs.Add(buff);
                        break;
                    case EquipmentDef equipment:
                        // Named by its def, and requiring the expansion of its holder.
                        equipment.nameToken = equipment.name;
                        equipment.requiredExpansion = (ExpansionDef)field.DeclaringType.DeclaringType?.GetFields().FirstOrDefault(expansion => expansion.FieldType == typeof(ExpansionDef))?.GetValue(null);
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
            foreach (string itemName in kitItems)
            {
                AddItem(AddDef<ItemDef>(itemName));
            }
            // All elites share one tier here at the base cost multiplier, while the game spreads
            // its elites over several tiers, each with its own multiplier and its own conditions.
            CombatDirector.eliteTiers = new[] { new CombatDirector.EliteTierDef { costMultiplier = CombatDirector.baseEliteCostMultiplier, eliteTypes = EliteCatalog.eliteDefs.ToArray() } };
            UnityEngine.AddressableAssets.Addressables.prefabBuilders.Add(AddPrefabParts);
            UnityEngine.AddressableAssets.Addressables.assetFinders.Add(FindGameAsset);
            // Only these four tiers get tier defs, so GetItemTierDef gives null for the void
            // tiers, the lunar tier and NoTier here, while the game has a def for each tier that
            // holds items.
            foreach (ItemTier tier in placeholderTiers)
            {
                ItemTierDef tierDef = ScriptableObject.CreateInstance<ItemTierDef>();
                tierDef.tier = tier;
                ItemTierCatalog.itemTierDefs.Add(tierDef);
            }
            LoadProjectiles();
            MakeProjectileAttacks();
            foreach (string bodyName in survivorBodies.Concat(otherBodies))
            {
                BodyCatalog.bodyPrefabs.Add(MakeBodyPrefab(bodyName, (BodyIndex)BodyCatalog.bodyPrefabs.Count));
            }
            foreach (string bodyName in survivorBodies)
            {
                SurvivorCatalog.survivorDefs.Add(new SurvivorDef { bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName) });
            }
            // A drone kind has a master when its body is one of the bodies above.
            foreach (FieldInfo field in typeof(RoR2Content.DroneDefs).GetFields())
            {
                var drone = (DroneDef)field.GetValue(null);
                GameObject body = BodyCatalog.FindBodyPrefab(drone.name + "Body");
                drone.masterPrefab = body ? MasterPrefab(body, false) : null;
                DroneCatalog.droneDefs.Add(drone);
            }
            MasterCatalog.aiMasters.AddRange(otherBodies.Select(bodyName => MasterPrefab(BodyCatalog.FindBodyPrefab(bodyName), false).GetComponent<CharacterMaster>()));
        }

        private static void AddItem(ItemDef item)
        {
            item.itemIndex = (ItemIndex)ItemCatalog.itemDefs.Count;
            // An item counts as consumed here only when its name ends in "Consumed", as
            // FragileDamageBonusConsumed does. The game sets this on each def.
            item.isConsumed = item.name.EndsWith("Consumed");
            item.tier = item.isConsumed ? ItemTier.NoTier : placeholderTiers[ItemCatalog.itemDefs.Count % placeholderTiers.Length];
            // The token is the def's bare name here, such as "BoostHp", while the game's items
            // carry language tokens of their own.
            item.nameToken = item.name;
            ItemCatalog.itemDefs.Add(item);
            PickupCatalog.pickupDefs.Add(new PickupDef { pickupIndex = new PickupIndex(PickupCatalog.pickupDefs.Count), itemIndex = item.itemIndex, nameToken = item.nameToken });
        }

        private static T AddDef<T>(string name) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            return def;
        }

        // The monsters' projectiles: each gets the parts that set how it moves, a forward speed
        // (with steering, or a rigidbody that falls), or for one that stays where it is fired, a
        // timer.
        private static void LoadProjectiles()
        {
            foreach ((string name, float speed) in new[] { ("LemurianBolt", 60f), ("WispSpark", 30f), ("VagrantSeeker", 20f), ("RoboBallSeeker", 35f), ("HermitCrabMortar", 25f), ("NullifierVoidBomb", 15f) })
            {
                GameObject prefab = AddProjectile(name);
                var simple = prefab.AddComponent<ProjectileSimple>();
                simple.desiredForwardSpeed = speed;
                simple.lifetime = 5f;
                // Its rigidbody carries it at the speed its ProjectileSimple sets; only the mortar's falls.
                prefab.AddComponent<Rigidbody>().useGravity = name == "HermitCrabMortar";
            }
            Projectile("VagrantSeeker").AddComponent<ProjectileSteerTowardTarget>();
            Projectile("RoboBallSeeker").AddComponent<ProjectileSteerTowardTarget>();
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

        // Every projectile has a controller, deals damage, takes its owner's team, and is listed in
        // ProjectileCatalog.
        private static GameObject AddProjectile(string name)
        {
            GameObject prefab = Projectile(name);
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            prefab.AddComponent<TeamFilter>();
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
            body.baseNameToken = bodyName;
            var health = prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<EquipmentSlot>();
            prefab.AddComponent<CharacterMotor>().isFlying = flyingBodies.Contains(bodyName);
            prefab.AddComponent<InputBankTest>();
            prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            prefab.AddComponent<Interactor>();
            prefab.AddComponent<DeathRewards>();
            var stateMachine = prefab.AddComponent<EntityStateMachine>();
            stateMachine.customName = "Body";
            // A walker's main state is the one that reads the sprint input.
            stateMachine.initialStateType = flyingBodies.Contains(bodyName) ? typeof(EntityStates.EntityState) : typeof(EntityStates.GenericCharacterMain);
            stateMachine.mainStateType = new EntityStates.SerializableEntityStateType(stateMachine.initialStateType);
            body.isDrone = bodyName.Contains("Drone");
            body.hullClassification = golemHullBodies.Contains(bodyName) ? HullClassification.Golem : queenHullBodies.Contains(bodyName) ? HullClassification.BeetleQueen : HullClassification.Human;
            var skills = prefab.AddComponent<SkillLocator>();
            skills.primary = prefab.AddComponent<GenericSkill>();
            skills.secondary = prefab.AddComponent<GenericSkill>();
            skills.utility = prefab.AddComponent<GenericSkill>();
            skills.special = prefab.AddComponent<GenericSkill>();
            var weapon = prefab.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = typeof(EntityStates.EntityState);
            if (attacks.TryGetValue(bodyName, out Type attack))
            {
                var skillDef = ScriptableObject.CreateInstance<Skills.SkillDef>();
                skillDef.activationState = new EntityStates.SerializableEntityStateType(attack);
                skills.primary.skillFamily = ScriptableObject.CreateInstance<Skills.SkillFamily>();
                skills.primary.skillFamily.variants = new[] { new Skills.SkillFamily.Variant { skillDef = skillDef } };
            }
            // The hurt box sits at the body's core, where rays and searches find it.
            GameObject hurtBoxObject = GameObject.CreatePrefab("HurtBox");
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            hurtBoxObject.transform.position = Vector3.up;
            hurtBoxObject.transform.parent = prefab.transform;
            hurtBoxObject.AddComponent<SphereCollider>().radius = body.radius;
            body.mainHurtBox = hurtBoxObject.AddComponent<HurtBox>();
            body.mainHurtBox.healthComponent = health;
            if (bodyName == "PoltergeistBody")
            {
                prefab.AddComponent<VehicleSeat>();
                prefab.AddComponent<PassengerThrow>();
                prefab.AddComponent<CharacterDeathBehavior>().deathState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.Poltergeist.DeathState));
            }
            // The monsters that die the generic death leave their model behind as a corpse.
            if (corpseBodies.Contains(bodyName))
            {
                GameObject model = GameObject.CreatePrefab("Model");
                model.transform.parent = prefab.transform;
                prefab.AddComponent<ModelLocator>().modelTransform = model.transform;
                prefab.AddComponent<CharacterDeathBehavior>().deathState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterDeath));
            }
            if (bodyName == "FalseSonBossBody")
            {
                prefab.AddComponent<CharacterDeathBehavior>().deathState = new EntityStates.SerializableEntityStateType(typeof(EntityStates.FalseSonBoss.CrystalDeathState));
            }
            // A mimic starts disguised as a chest, and Providence with its entrance.
            if (bodyName == "MimicBody")
            {
                prefab.AddComponent<MimicController>();
                stateMachine.initialStateType = typeof(EntityStates.Mimic.Chest.Idle);
            }
            if (bodyName == "ProvidenceBody")
            {
                stateMachine.initialStateType = typeof(EntityStates.Providence.SpawnState);
            }
            prefab.EnsureComponent<CharacterDeathBehavior>();
            return prefab;
        }

        // The parts of the networked objects the mod loads by path: the Fuel Array and the Milky
        // Chrysalis wings, each attached to a body; a projectile's controller; the Grandparent's
        // sun; the tether origin of Shared Suffering; the Halcyon beacon; the dread fog zone; the
        // Molotov's fire pool; the Captain's supply drops, whose kinds ("CaptainSupplyDrop,
        // Kind") share their parts; the pressure plate, the chest scanner, the void safe ward and
        // the boss squad; and chests and barrels that can be bought or opened.
        private static void AddPrefabParts(GameObject prefab)
        {
            if ((prefab.name.Contains("Chest") && prefab.name != "ChestScanner") || prefab.name.Contains("Barrel"))
            {
                prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                prefab.AddComponent<PurchaseInteraction>();
                prefab.AddComponent<EntityStateMachine>();
                if (prefab.name.Contains("Barrel"))
                {
                    prefab.AddComponent<BarrelInteraction>();
                }
                else
                {
                    prefab.AddComponent<ChestBehavior>();
                }
            }
            if (prefab.name.Contains("Projectile"))
            {
                prefab.AddComponent<Projectile.ProjectileController>();
            }
            switch (prefab.name)
            {
                case "BeamSphere":
                case "ElectricOrbProjectile":
                case "MolotovSingleProjectile":
                case "PoisonOrbProjectile":
                case "VoidJailerDeathBombProjectileStill":
                    FlyingProjectile(prefab, false);
                    break;
                case "VoidJailerDeathBombProjectile":
                    FlyingProjectile(prefab, false);
                    prefab.AddComponent<Projectile.ProjectileSphereTargetFinder>();
                    prefab.AddComponent<Projectile.ProjectileTargetComponent>();
                    prefab.AddComponent<Projectile.ProjectileSteerTowardTarget>();
                    break;
                case "Sawmerang":
                    FlyingProjectile(prefab, true);
                    break;
                case "GrandParentSun":
                    prefab.AddComponent<GrandParentSunController>().buffApplyEffect = GameObject.CreatePrefab("GrandParentSunBuffApply");
                    prefab.AddComponent<GenericOwnership>();
                    prefab.AddComponent<TeamFilter>();
                    break;
                case "SharedSufferingTetherOrigin":
                    prefab.AddComponent<NetworkedBodyAttachment>();
                    prefab.AddComponent<SharedSufferingTetherManager>();
                    break;
                case "GoldshoresBeacon":
                    prefab.AddComponent<PurchaseInteraction>();
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    break;
                case "DreadFogSafeZone":
                    prefab.AddComponent<SphereZone>();
                    break;
                case "MolotovProjectileDotZone":
                    prefab.AddComponent<Projectile.ProjectileDamage>().damage = 1f;
                    prefab.AddComponent<Projectile.ProjectileDotZone>();
                    prefab.AddComponent<TeamFilter>();
                    break;
                case string name when name.StartsWith("CaptainSupplyDrop"):
                    prefab.AddComponent<TeamFilter>();
                    prefab.AddComponent<GenericOwnership>();
                    prefab.AddComponent<Projectile.ProjectileDamage>();
                    break;
                case "QuestVolatileBatteryAttachment":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<NetworkedBodyAttachment>();
                    prefab.AddComponent<EntityStateMachine>().initialStateType = typeof(EntityStates.QuestVolatileBattery.Monitor);
                    break;
                case "GLPressurePlate":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<PressurePlateController>();
                    break;
                case "ChestScanner":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<ChestRevealer>();
                    break;
                case "VoidRaidSafeWard":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<VerticalTubeZone>();
                    break;
                case "BossCombatSquad":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<CombatSquad>();
                    prefab.AddComponent<BossGroup>();
                    break;
                case "JetpackController":
                    prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
                    prefab.AddComponent<NetworkedBodyAttachment>();
                    prefab.AddComponent<JetpackController>();
                    break;
            }
        }

        // A projectile that flies and explodes, or with an overlap attack instead, one that hurts
        // what it passes through.
        private static void FlyingProjectile(GameObject prefab, bool overlap)
        {
            prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            prefab.EnsureComponent<Projectile.ProjectileController>();
            prefab.AddComponent<Projectile.ProjectileDamage>();
            prefab.AddComponent<TeamFilter>();
            prefab.AddComponent<Rigidbody>().useGravity = false;
            prefab.AddComponent<Projectile.ProjectileSimple>();
            if (overlap)
            {
                prefab.AddComponent<Projectile.ProjectileOverlapAttack>();
                prefab.AddComponent<Projectile.BoomerangProjectile>();
            }
            else
            {
                prefab.AddComponent<Projectile.ProjectileImpactExplosion>();
            }
        }

        // The game's own asset of that name: a body's or master's prefab (a master whose body is
        // unknown has none, for its spawner to give it one), or the spawn card
        // "csc<Name>" of the master of "<Name>Body" (an ally's card, "...Ally", that of the same
        // body; the lesser wisp's card, that of "WispBody").
        private static UnityEngine.Object FindGameAsset(string name, Type type)
        {
            if (type == typeof(CharacterSpawnCard) && name.StartsWith("csc"))
            {
                string bodyName = name.Substring(3).Replace("LesserWisp", "Wisp");
                GameObject cardBody = BodyCatalog.FindBodyPrefab((bodyName.EndsWith("Ally") ? bodyName.Substring(0, bodyName.Length - 4) : bodyName) + "Body");
                if (!cardBody)
                {
                    return null;
                }
                var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
                card.name = name;
                card.prefab = MasterPrefab(cardBody, false);
                return card;
            }
            if (type != typeof(GameObject))
            {
                return null;
            }
            bool master = name.EndsWith("Master");
            GameObject body = BodyCatalog.FindBodyPrefab(master ? name.Substring(0, name.Length - "Master".Length) + "Body" : name);
            return master ? MasterPrefab(name, body, false) : body;
        }

        // The master a body is spawned from: monsters and allies get one each, players share the
        // player master with its controller.
        public static GameObject MasterPrefab(GameObject bodyPrefab, bool player) => MasterPrefab(player ? "PlayerMaster" : bodyPrefab.name.Replace("Body", "Master"), bodyPrefab, player);

        internal static GameObject MasterPrefab(MasterCatalog.MasterIndex masterIndex) => masterPrefabs.Values.FirstOrDefault(prefab => prefab.GetComponent<CharacterMaster>().masterIndex == masterIndex);

        private static GameObject MasterPrefab(string masterName, GameObject bodyPrefab, bool player)
        {
            if (masterPrefabs.TryGetValue((masterName, bodyPrefab), out GameObject existing))
            {
                return existing;
            }
            GameObject prefab = masterPrefabs[(masterName, bodyPrefab)] = GameObject.CreatePrefab(masterName);
            var master = prefab.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.masterIndex = (MasterCatalog.MasterIndex)(masterPrefabs.Count - 1);
            prefab.AddComponent<Inventory>();
            prefab.AddComponent<MinionOwnership>();
            prefab.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            if (player)
            {
                prefab.AddComponent<PlayerCharacterMasterController>();
                prefab.AddComponent<NetworkUser>();
            }
            else
            {
                // Masters get BaseAI here with no skill drivers, except the final bosses below,
                // which get one. The game's AI masters each carry several skill drivers that
                // choose their attacks.
                prefab.AddComponent<CharacterAI.BaseAI>();
            }
            // The final bosses start with adaptive armor, and their AI may use their special skill.
            if (bodyPrefab && finalBossBodies.Contains(bodyPrefab.name))
            {
                prefab.AddComponent<GivePickupsOnStart>().items = new[] { RoR2Content.Items.AdaptiveArmor };
                prefab.AddComponent<CharacterAI.AISkillDriver>().skillSlot = SkillSlot.Special;
            }
            return prefab;
        }
    }
}
