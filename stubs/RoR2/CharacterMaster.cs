// Stand-in for the game's masters: a CharacterMaster owns a team, an inventory and the body it
// spawns from its body prefab; a player's master also has a PlayerCharacterMasterController.
// A monster's master goes when its body dies; a player's stays.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex
    {
        None = -1,
        Neutral,
        Player,
        Monster,
        Lunar,
        Void,
        Count
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent>[] members = { new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>() };
        private static readonly ReadOnlyCollection<TeamComponent> noMembers = new List<TeamComponent>().AsReadOnly();

        private TeamIndex team = TeamIndex.None;

        public CharacterBody body => GetComponent<CharacterBody>();

        public TeamIndex teamIndex
        {
            get => team;
            set
            {
                Leave();
                team = value;
                if (isActiveAndEnabled)
                {
                    Join();
                }
            }
        }

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? members[(int)teamIndex].AsReadOnly() : noMembers;

        private void OnEnable() => Join();

        private void OnDisable() => Leave();

        private void Join()
        {
            if (team >= 0 && team < TeamIndex.Count && !members[(int)team].Contains(this))
            {
                members[(int)team].Add(this);
            }
        }

        private void Leave()
        {
            if (team >= 0 && team < TeamIndex.Count)
            {
                members[(int)team].Remove(this);
            }
        }
    }

    public static class MasterCatalog
    {
        public enum MasterIndex
        {
            none = -1
        }

        // Each body of the catalogue has its AI master.
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex)
        {
            GameObject body = BodyCatalog.GetBodyPrefab(bodyIndex);
            return body ? GameContent.MasterPrefab(body, false).GetComponent<CharacterMaster>().masterIndex : MasterIndex.none;
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex) => GameContent.MasterPrefab(masterIndex);
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static readonly List<CharacterMaster> instances = new List<CharacterMaster>();

        public static ReadOnlyCollection<CharacterMaster> readOnlyInstancesList { get; } = instances.AsReadOnly();

        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        // Set for the bosses of a boss fight.
        public bool isBoss;

        private CharacterBody body;

        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }
        public CharacterAI.BaseAI[] AiComponents => GetComponents<CharacterAI.BaseAI>();

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            minionOwnership = GetComponent<MinionOwnership>();
            inventory.onInventoryChanged += () =>
            {
                if (body)
                {
                    body.MarkAllStatsDirty();
                }
            };
        }

        public CharacterBody GetBody() => body;

        public GameObject GetBodyObject() => body ? body.gameObject : null;

        public void DestroyBody()
        {
            if (body)
            {
                Destroy(body.gameObject);
            }
        }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            return body;
        }

        private BodyIndex killerBodyIndex = BodyIndex.None;

        public BodyIndex GetKillerBodyIndex() => killerBodyIndex;

        internal void OnBodyDeath(CharacterBody killer)
        {
            killerBodyIndex = killer ? killer.bodyIndex : BodyIndex.None;
            if (!playerCharacterMasterController)
            {
                Destroy(gameObject);
            }
        }
    }

    // The master that owns a minion (a drone, a turret), or null for a master of its own.
    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    // Marks a master that an item or skill placed (a turret, a ward).
    public class Deployable : MonoBehaviour
    {
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> all = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = all.AsReadOnly();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        // The player's name, which the host gives.
        public string userName = "";

        public string GetDisplayName() => userName;

        private void OnEnable() => all.Add(this);

        private void OnDisable() => all.Remove(this);
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        public int GetItemCountEffective(ItemIndex itemIndex) => permanentStacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public int GetItemCountPermanent(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        public int GetItemCountPermanent(ItemIndex itemIndex) => GetItemCountEffective(itemIndex);

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            currentEquipmentIndex = equipmentIndex;
            onInventoryChanged?.Invoke();
        }

        // Fills the array, indexed by item, with the permanent stacks.
        public void WriteAllPermanentItemStacks(int[] output)
        {
            foreach (KeyValuePair<ItemIndex, int> pair in permanentStacks)
            {
                output[(int)pair.Key] = pair.Value;
            }
        }

        public void AddItemsFrom(Inventory other)
        {
            foreach (KeyValuePair<ItemIndex, int> pair in other.permanentStacks)
            {
                GiveItemPermanent(pair.Key, pair.Value);
            }
        }

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            permanentStacks[itemIndex] = GetItemCountEffective(itemIndex) + count;
            // An item whose count falls to nothing leaves the inventory.
            if (permanentStacks[itemIndex] <= 0)
            {
                permanentStacks.Remove(itemIndex);
                itemAcquisitionOrder.Remove(itemIndex);
            }
            onInventoryChanged?.Invoke();
        }

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => RemoveItemPermanent(itemDef.itemIndex, count);

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => GiveItemPermanent(itemIndex, -Math.Min(count, GetItemCountEffective(itemIndex)));
    }
}
