// Stand-in for the game's masters: a CharacterMaster owns a team, an inventory (permanent and
// temporary item stacks, and an equipment) and the body it spawns from its body prefab; a
// player's master also has a PlayerCharacterMasterController, a monster's an AI. A monster's
// master goes when its body dies; a player's stays.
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

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;

        private CharacterBody body;

        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            inventory.onInventoryChanged += () =>
            {
                if (body)
                {
                    body.MarkAllStatsDirty();
                }
            };
        }

        public CharacterBody GetBody() => body;

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            return body;
        }

        internal void OnBodyDeath()
        {
            if (!playerCharacterMasterController)
            {
                Destroy(gameObject);
            }
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> all = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = all.AsReadOnly();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void OnEnable() => all.Add(this);

        private void OnDisable() => all.Remove(this);
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> tempStacks = new Dictionary<ItemIndex, int>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public EquipmentLocation activeEquipmentLocation { get; private set; }

        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + (tempStacks.TryGetValue(itemIndex, out int count) ? count : 0);

        public int GetItemCountPermanent(ItemIndex itemIndex) => permanentStacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            permanentStacks[itemIndex] = GetItemCountPermanent(itemIndex) + count;
            onInventoryChanged?.Invoke();
        }

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => Remove(permanentStacks, itemIndex, count);

        internal void GiveItemTemp(ItemIndex itemIndex, int count)
        {
            if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            tempStacks[itemIndex] = (tempStacks.TryGetValue(itemIndex, out int held) ? held : 0) + count;
            onInventoryChanged?.Invoke();
        }

        public void RemoveItemTemp(ItemIndex itemIndex, int count) => Remove(tempStacks, itemIndex, count);

        // An item whose stacks are all gone leaves the acquisition order.
        private void Remove(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex, int count)
        {
            stacks[itemIndex] = Math.Max(0, (stacks.TryGetValue(itemIndex, out int held) ? held : 0) - count);
            if (GetItemCountEffective(itemIndex) == 0)
            {
                itemAcquisitionOrder.Remove(itemIndex);
            }
            onInventoryChanged?.Invoke();
        }

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex, ref EquipmentLocation location)
        {
            currentEquipmentIndex = equipmentIndex;
            activeEquipmentLocation = location;
            onInventoryChanged?.Invoke();
        }

        // ItemTransformation turns one item into another, such as a broken one.
        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex;
            public ItemIndex newItemIndex;

            public struct TryTransformResult
            {
                public int count;
            }

            public bool TryTransform(Inventory inventory, out TryTransformResult result) => On.RoR2.Inventory.ItemTransformation.tryTransform.Chain<On.RoR2.Inventory.ItemTransformation.orig_TryTransform>(PlainTryTransform, (hook, next) => (ref ItemTransformation self, Inventory inv, out TryTransformResult r) => hook(next, ref self, inv, out r))(ref this, inventory, out result);

            // Every stack of the original item becomes the new one.
            private static bool PlainTryTransform(ref ItemTransformation self, Inventory inventory, out TryTransformResult result)
            {
                result = new TryTransformResult { count = inventory.GetItemCountPermanent(self.originalItemIndex) };
                if (result.count == 0)
                {
                    return false;
                }
                inventory.RemoveItemPermanent(self.originalItemIndex, result.count);
                inventory.GiveItemPermanent(self.newItemIndex, result.count);
                return true;
            }
        }
    }

    // Where an equipment sits: the stand-in has one slot.
    public struct EquipmentLocation
    {
        public int slot;
    }
}
