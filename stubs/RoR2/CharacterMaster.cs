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

        // The team of an object's TeamComponent; an object without one is on no team.
        public static TeamIndex GetObjectTeam(GameObject gameObject) => gameObject && gameObject.TryGetComponent(out TeamComponent component) ? component.teamIndex : TeamIndex.None;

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

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        public int GetItemCountEffective(ItemIndex itemIndex) => permanentStacks.TryGetValue(itemIndex, out int count) ? count : 0;

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1)
        {
            if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            permanentStacks[itemIndex] = GetItemCountEffective(itemIndex) + count;
            onInventoryChanged?.Invoke();
        }
    }
}
