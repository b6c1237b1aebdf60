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

        public static TeamIndex GetObjectTeam(GameObject gameObject) => gameObject && gameObject.TryGetComponent(out TeamComponent teamComponent) ? teamComponent.teamIndex : TeamIndex.None;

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

    public enum DeployableSlot
    {
        DeathProjectile
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public uint money;
        public bool isBoss;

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

        // Nothing here deploys through a master, so no slot is ever full.
        public bool IsDeployableLimited(DeployableSlot slot) => false;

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

        // The example hosts every player's client, so each is connected.
        public bool isConnected => true;

        private void OnEnable() => all.Add(this);

        private void OnDisable() => all.Remove(this);
    }

    // The equipment in a slot, its charges, and when the next charge is ready (never while full).
    public struct EquipmentState
    {
        public EquipmentIndex equipmentIndex;
        public byte charges;
        public float chargeFinishTime;
    }

    // Items are permanent or channeled (given for a while by an effect); both count.
    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> channeledStacks = new Dictionary<ItemIndex, int>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentState currentEquipmentState { get; private set; } = new EquipmentState { equipmentIndex = EquipmentIndex.None, chargeFinishTime = float.PositiveInfinity };

        public EquipmentIndex currentEquipmentIndex => currentEquipmentState.equipmentIndex;

        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        public int GetItemCountEffective(ItemIndex itemIndex) => Count(permanentStacks, itemIndex) + Count(channeledStacks, itemIndex);

        private static int Count(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex) => stacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public void SetEquipment(EquipmentState equipmentState)
        {
            currentEquipmentState = equipmentState;
            onInventoryChanged?.Invoke();
        }

        public byte GetEquipmentSlotMaxCharges() => 1;

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => Change(permanentStacks, itemDef.itemIndex, -count);

        public void GiveItemChanneled(ItemIndex itemIndex, int count) => Change(channeledStacks, itemIndex, count);

        public void RemoveItemChanneled(ItemIndex itemIndex, int count) => Change(channeledStacks, itemIndex, -count);

        // A count never goes below zero; an item no longer held leaves the acquisition order.
        private void Change(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex, int count)
        {
            stacks[itemIndex] = Math.Max(0, Count(stacks, itemIndex) + count);
            if (GetItemCountEffective(itemIndex) > 0 && !itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            else if (GetItemCountEffective(itemIndex) == 0)
            {
                itemAcquisitionOrder.Remove(itemIndex);
            }
            onInventoryChanged?.Invoke();
        }

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            Change(permanentStacks, itemIndex, count);
        }
    }
}
