// Stand-in for the game's content: a def for every item, buff, equipment, artifact and expansion of the content
// classes the mod names, made by GameContent.Load and listed in the catalogues, plus the body and
// master prefabs (blank placeholders with the parts a character needs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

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
        public string nameToken;
        public float cooldown = 60f;
        public ExpansionDef requiredExpansion;
    }

    // An expansion; the content of one is set to require it.
    public class ExpansionDef : ScriptableObject
    {
    }

    public class ArtifactDef : ScriptableObject
    {
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef Slow50;
            public static BuffDef Slow60;
            public static BuffDef Slow80;
            public static BuffDef LifeSteal;
            public static BuffDef NoCooldowns;
            public static BuffDef TonicBuff;
            public static BuffDef Immune;
            public static BuffDef HiddenInvincibility;
            public static BuffDef Entangle;
            public static BuffDef Cloak;
            public static BuffDef Intangible;
        }

        public static class Items
        {
            public static ItemDef BoostDamage;
            public static ItemDef BoostHp;
            public static ItemDef HealthDecay;
        }

        public static class Equipment
        {
            public static EquipmentDef Lightning;
            public static EquipmentDef CommandMissile;
            public static EquipmentDef Scanner;
            public static EquipmentDef LifestealOnHit;
            public static EquipmentDef DeathProjectile;
            public static EquipmentDef GoldGat;
            public static EquipmentDef Saw;
            public static EquipmentDef Fruit;
            public static EquipmentDef Blackhole;
            public static EquipmentDef BFG;
            public static EquipmentDef PassiveHealing;
            public static EquipmentDef Meteor;
        }

        public static class Artifacts
        {
            public static ArtifactDef Enigma;
        }
    }

    public static class DLC1Content
    {
        public static ExpansionDef DLC1;

        public static class Items
        {
            public static ItemDef MoveSpeedOnKill;
        }

        public static class Buffs
        {
            public static BuffDef KillMoveSpeed;
        }

        public static class Equipment
        {
            public static EquipmentDef Molotov;
        }
    }

    public static class DLC2Content
    {
        public static ExpansionDef DLC2;

        public static class Buffs
        {
            public static BuffDef KnockUpHitEnemies;
            public static BuffDef KnockUpHitEnemiesJuggleCount;
            public static BuffDef DisableAllSkills;
        }
    }

    public static class DLC3Content
    {
        public static ExpansionDef DLC3;

        public static class Buffs
        {
            public static BuffDef HealNovaRegen;
            public static BuffDef NoGravity;
        }
    }

    public static class DLC4Content
    {
        public static ExpansionDef DLC4;

        public static class Items
        {
            public static ItemDef BoostCharacterScale;
            public static ItemDef ReduceCharacterScale;
            public static ItemDef Doppelganger;
        }

        public static class Buffs
        {
            public static BuffDef MinorArmorBuff;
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
            "CopycatDroneBody"
        };

        private static readonly Dictionary<(string, GameObject), GameObject> masterPrefabs = new Dictionary<(string, GameObject), GameObject>();

        private static readonly Type[] holders = { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content), typeof(DLC4Content) };

        public static readonly List<ExpansionDef> expansions = new List<ExpansionDef>();

        public static void Load()
        {
            if (BodyCatalog.bodyPrefabs.Count > 0)
            {
                return;
            }
            // An expansion's content requires it.
            foreach (Type holder in holders)
            {
                FieldInfo expansionField = holder.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(field => field.FieldType == typeof(ExpansionDef));
                var expansion = expansionField == null ? null : ScriptableObject.CreateInstance<ExpansionDef>();
                if (expansion != null)
                {
                    expansion.name = expansionField.Name;
                    expansionField.SetValue(null, expansion);
                    expansions.Add(expansion);
                }
                foreach (FieldInfo field in holder.GetNestedTypes().SelectMany(type => type.GetFields(BindingFlags.Public | BindingFlags.Static)))
                {
                    Define(field, expansion);
                }
            }
            foreach (string bodyName in survivorBodies.Concat(otherBodies))
            {
                BodyCatalog.bodyPrefabs.Add(MakeBodyPrefab(bodyName, (BodyIndex)BodyCatalog.bodyPrefabs.Count));
            }
        }

        private static void Define(FieldInfo field, ExpansionDef expansion)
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
                    equipment.nameToken = equipment.name;
                    equipment.requiredExpansion = expansion;
                    equipment.equipmentIndex = (EquipmentIndex)EquipmentCatalog.equipmentDefs.Count;
                    EquipmentCatalog.equipmentDefs.Add(equipment);
                    break;
            }
            field.SetValue(null, def);
        }

        // A placeholder asset by its file name: a body or master gets a character's parts (a
        // master's body is the asset at the same path with Body for Master); anything else is
        // blank, and gets the parts of GamePrefabs.
        public static GameObject PlaceholderPrefab(string path, string name)
        {
            if (name.EndsWith("Body"))
            {
                GameObject body = MakeBodyPrefab(name, (BodyIndex)BodyCatalog.bodyPrefabs.Count);
                BodyCatalog.bodyPrefabs.Add(body);
                return body;
            }
            if (name.EndsWith("Master"))
            {
                return MasterPrefab(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(path.Replace("Master", "Body")).WaitForCompletion(), false);
            }
            return GameObject.CreatePrefab(name);
        }

        private static GameObject MakeBodyPrefab(string bodyName, BodyIndex index)
        {
            GameObject prefab = GameObject.CreatePrefab(bodyName);
            prefab.AddComponent<NetworkIdentity>();
            var body = prefab.AddComponent<CharacterBody>();
            body.bodyIndex = index;
            var health = prefab.AddComponent<HealthComponent>();
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<EquipmentSlot>();
            prefab.AddComponent<CharacterMotor>();
            prefab.AddComponent<CharacterDeathBehavior>();
            var skills = prefab.AddComponent<SkillLocator>();
            skills.primary = prefab.AddComponent<GenericSkill>();
            skills.secondary = prefab.AddComponent<GenericSkill>();
            skills.utility = prefab.AddComponent<GenericSkill>();
            skills.special = prefab.AddComponent<GenericSkill>();
            // The hurt box sits at the body's core, where rays and searches find it.
            GameObject hurtBoxObject = GameObject.CreatePrefab("HurtBox");
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            hurtBoxObject.transform.position = Vector3.up;
            hurtBoxObject.transform.parent = prefab.transform;
            hurtBoxObject.AddComponent<SphereCollider>().radius = body.radius;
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
            prefab.AddComponent<NetworkIdentity>();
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
