// Stand-in for the game's masters: a CharacterMaster owns a team, an inventory, a loadout and the
// body it spawns from its body prefab; a player's master also has a PlayerCharacterMasterController
// with its client's connection. A monster's master goes a second after its body dies; a player's
// stays, and may be revived. An inventory keeps permanent, temporary and
// channeled (lent) stacks apart; an item's effective count is their sum. It also holds one
// equipment, and its items may be transformed (a Delicate Watch breaks) or copied from another.
// GivePickupsOnStart gives a master its starting items. A master counts the deployables added to it,
// while they live, against a limit per slot.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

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

        // Set alone, it changes the team without moving the component between the member lists.
        public TeamIndex _teamIndex = TeamIndex.None;

        public CharacterBody body => GetComponent<CharacterBody>();

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                Leave();
                _teamIndex = value;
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
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count && !members[(int)_teamIndex].Contains(this))
            {
                members[(int)_teamIndex].Add(this);
            }
        }

        private void Leave()
        {
            if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count)
            {
                members[(int)_teamIndex].Remove(this);
            }
        }
    }

    public static class MasterCatalog
    {
        // The master prefab of each monster and ally, as GameContent makes them.
        internal static readonly List<CharacterMaster> aiMasters = new List<CharacterMaster>();

        public enum MasterIndex
        {
            none = -1
        }

        public static IEnumerable<CharacterMaster> allAiMasters => aiMasters;

        // Each body of the catalogue has its AI master.
        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex)
        {
            GameObject body = BodyCatalog.GetBodyPrefab(bodyIndex);
            return body ? GameContent.MasterPrefab(body, false).GetComponent<CharacterMaster>().masterIndex : MasterIndex.none;
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex) => GameContent.MasterPrefab(masterIndex);

        public static GameObject FindMasterPrefab(string name) => aiMasters.Find(master => master.name == name)?.gameObject;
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
        public uint money;

        private CharacterBody body;
        private Vector3 deathPosition;

        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }
        public CharacterAI.BaseAI[] AiComponents => GetComponents<CharacterAI.BaseAI>();

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);
        public Loadout loadout { get; } = new Loadout();

        // The body the master goes back to once a body handling config (a transformation) ends.
        public GameObject originalBodyPrefab { get; private set; }

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            minionOwnership = GetComponent<MinionOwnership>();
            inventory.onInventoryChanged += () =>
            {
                UpdateMoneyBasedItems();
                if (body)
                {
                    body.MarkAllStatsDirty();
                }
            };
        }

        // No item of the stand-in depends on money, so there is nothing to update.
        public void UpdateMoneyBasedItems()
        {
        }

        public event Action<CharacterBody> onBodyStart;

        public CharacterBody GetBody() => body;

        // A slot is full once it holds this many live deployables (the stand-in's own limit).
        public bool IsDeployableLimited(DeployableSlot slot) => deployables.Count(entry => entry.slot == slot && entry.deployable) >= 3;

        public void AddDeployable(Deployable deployable, DeployableSlot slot)
        {
            deployable.ownerMaster = this;
            deployables.Add((deployable, slot));
        }

        private readonly List<(Deployable deployable, DeployableSlot slot)> deployables = new List<(Deployable, DeployableSlot)>();

        public GameObject GetBodyObject() => body ? body.gameObject : null;

        internal void BodyStarted(CharacterBody started) => onBodyStart?.Invoke(started);

        public void DestroyBody()
        {
            if (body)
            {
                Destroy(body.gameObject);
            }
        }

        public void SetLoadoutServer(Loadout newLoadout) => newLoadout.Copy(loadout);

        public void SetBaseBodyHandlingConfig(BodyHandlingConfig config, GameObject baseBodyPrefab, bool keepBody) => originalBodyPrefab = baseBodyPrefab;

        public void PushBodyHandlingConfig(BodyHandlingConfig config, GameObject newBodyPrefab, bool keepBody) => bodyPrefab = newBodyPrefab;

        public void RestoreOriginalBodyPrefab() => On.RoR2.CharacterMaster.restoreOriginalBodyPrefab.Chain<On.RoR2.CharacterMaster.orig_RestoreOriginalBodyPrefab>(RestoreOriginalBodyPrefabPlain, (hook, next) => self => hook(next, self))(this);

        private static void RestoreOriginalBodyPrefabPlain(CharacterMaster self)
        {
            if (self.originalBodyPrefab)
            {
                self.bodyPrefab = self.originalBodyPrefab;
            }
        }

        // The old body goes and a new one starts from the body prefab, after the master went back
        // to its original body.
        public CharacterBody Respawn(Vector3 position, Quaternion rotation, bool wasRevivedMidStage)
        {
            DestroyBody();
            RestoreOriginalBodyPrefab();
            return SpawnBody(position, rotation);
        }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            body = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            body.master = this;
            body.teamComponent.teamIndex = teamIndex;
            if (TeamManager.instance)
            {
                body.level = TeamManager.instance.GetTeamLevel(teamIndex);
            }
            return body;
        }

        private BodyIndex killerBodyIndex = BodyIndex.None;

        public BodyIndex GetKillerBodyIndex() => killerBodyIndex;

        // A revive leaves the master; otherwise a monster's goes a second after its body, so that
        // what holds the master finds it with a dead body first.
        internal void OnBodyDeath(CharacterBody killer)
        {
            killerBodyIndex = killer ? killer.bodyIndex : BodyIndex.None;
            deathPosition = body.footPosition;
            if (!TryReviveOnBodyDeath(body) && !playerCharacterMasterController)
            {
                Destroy(gameObject, 1f);
            }
        }

        // The game's own ways back (extra lives and the like) are not rebuilt, so only a hook revives.
        public bool TryReviveOnBodyDeath(CharacterBody deadBody) => On.RoR2.CharacterMaster.tryReviveOnBodyDeath.Chain<On.RoR2.CharacterMaster.orig_TryReviveOnBodyDeath>((self, b) => false, (hook, next) => (self, b) => hook(next, self, b))(this, deadBody);

        public bool IsDeadAndOutOfLivesServer() => !(body && body.healthComponent.alive);

        // Brings the body back where it died.
        public void RespawnExtraLifeShrine() => SpawnBody(deathPosition, Quaternion.identity);
    }

    // The master that owns a minion (a drone, a turret), or null for a master of its own.
    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;

        public void SetOwner(CharacterMaster newOwner) => ownerMaster = newOwner;
    }

    // Marks a master that an item or skill placed (a turret, a ward).
    public class Deployable : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public enum DeployableSlot
    {
        DeathProjectile
    }

    // The equipment in a slot, its charges, and when the next charge is ready (never while full).
    public readonly struct EquipmentState
    {
        public readonly EquipmentIndex equipmentIndex;
        public readonly Run.FixedTimeStamp chargeFinishTime;
        public readonly byte charges;

        public EquipmentState(EquipmentIndex equipmentIndex, Run.FixedTimeStamp chargeFinishTime, byte charges)
        {
            this.equipmentIndex = equipmentIndex;
            this.chargeFinishTime = chargeFinishTime;
            this.charges = charges;
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> all = new List<PlayerCharacterMasterController>();

        public static ReadOnlyCollection<PlayerCharacterMasterController> instances { get; } = all.AsReadOnly();

        public CharacterMaster master => GetComponent<CharacterMaster>();

        public NetworkUser networkUser => GetComponent<NetworkUser>();

        // A player is connected while it has a network user.
        public bool isConnected => networkUser;

        public string GetDisplayName() => networkUser ? networkUser.userName : "";

        private void OnEnable() => all.Add(this);

        private void OnDisable() => all.Remove(this);
    }

    // The host's own player, the one whose connection is local.
    public static class LocalUserManager
    {
        public static LocalUser GetFirstLocalUser()
        {
            PlayerCharacterMasterController player = PlayerCharacterMasterController.instances.FirstOrDefault(p => p.networkUser && p.networkUser.connectionToClient != null && p.networkUser.connectionToClient.isLocal);
            return player ? new LocalUser { cachedMasterController = player } : null;
        }
    }

    public class LocalUser
    {
        public PlayerCharacterMasterController cachedMasterController;
    }

    // Gives its master's inventory the items, one of each, as the master starts.
    public class GivePickupsOnStart : MonoBehaviour
    {
        public ItemDef[] items = new ItemDef[0];

        private void Start() => On.RoR2.GivePickupsOnStart.start.Chain<On.RoR2.GivePickupsOnStart.orig_Start>(self => Array.ForEach(self.items, item => self.GetComponent<Inventory>().GiveItemPermanent(item, 1)), (hook, next) => self => hook(next, self))(this);
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> tempStacks = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, int> channeledStacks = new Dictionary<ItemIndex, int>();

        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentState currentEquipmentState { get; private set; } = new EquipmentState(EquipmentIndex.None, Run.FixedTimeStamp.positiveInfinity, 0);

        public EquipmentIndex currentEquipmentIndex => currentEquipmentState.equipmentIndex;

        public EquipmentLocation activeEquipmentLocation { get; private set; }

        public void AddItemsFrom(Inventory other)
        {
            foreach (KeyValuePair<ItemIndex, int> stack in other.permanentStacks.ToList())
            {
                GiveItemPermanent(stack.Key, stack.Value);
            }
        }

        // Its own items give way to the other's.
        public void CopyItemsFrom(Inventory other)
        {
            permanentStacks.Keys.ToList().ForEach(item => RemoveItemPermanent(item, Count(permanentStacks, item)));
            AddItemsFrom(other);
        }

        // The stand-in has one slot, so there is no other slot to copy.
        public void CopyEquipmentFrom(Inventory other, bool allSlots) => SetEquipment(other.currentEquipmentState, activeEquipmentLocation);

        public event Action onInventoryChanged;

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountEffective(itemDef.itemIndex);

        // Negative channeled stacks cancel the others, down to none.
        public int GetItemCountEffective(ItemIndex itemIndex) => Math.Max(0, Count(permanentStacks, itemIndex) + Count(tempStacks, itemIndex) + Count(channeledStacks, itemIndex));

        public int GetItemCountPermanent(ItemDef itemDef) => Count(permanentStacks, itemDef.itemIndex);

        public int GetItemCountPermanent(ItemIndex itemIndex) => Count(permanentStacks, itemIndex);

        public int GetItemCountTemp(ItemIndex itemIndex) => Count(tempStacks, itemIndex);

        public int GetItemCountChanneled(ItemDef itemDef) => GetItemCountChanneled(itemDef.itemIndex);

        public int GetItemCountChanneled(ItemIndex itemIndex) => Count(channeledStacks, itemIndex);

        // The array is indexed by ItemIndex and must hold every item of the catalogue.
        public void WriteAllPermanentItemStacks(int[] stacks)
        {
            Array.Clear(stacks, 0, stacks.Length);
            foreach (KeyValuePair<ItemIndex, int> stack in permanentStacks)
            {
                stacks[(int)stack.Key] = stack.Value;
            }
        }

        // Turns every stack of one item into the other.
        public struct ItemTransformation
        {
            public ItemIndex originalItemIndex;
            public ItemIndex newItemIndex;

            public struct ItemStackValues
            {
                public int permanentStacks;
            }

            public struct ItemAndStackValues
            {
                public ItemIndex itemIndex;
                public ItemStackValues stackValues;
            }

            public struct TryTransformResult
            {
                public ItemAndStackValues takenItem;
                public ItemAndStackValues givenItem;
            }

            public bool TryTransform(Inventory inventory, out TryTransformResult result) => On.RoR2.Inventory.ItemTransformation.tryTransform.Chain<On.RoR2.Inventory.ItemTransformation.orig_TryTransform>(Transform, (hook, next) => (ref ItemTransformation self, Inventory inv, out TryTransformResult r) => hook(next, ref self, inv, out r))(ref this, inventory, out result);

            private static bool Transform(ref ItemTransformation self, Inventory inventory, out TryTransformResult result)
            {
                int count = inventory.GetItemCountPermanent(self.originalItemIndex);
                result = new TryTransformResult
                {
                    takenItem = new ItemAndStackValues { itemIndex = self.originalItemIndex, stackValues = new ItemStackValues { permanentStacks = count } },
                    givenItem = new ItemAndStackValues { itemIndex = self.newItemIndex, stackValues = new ItemStackValues { permanentStacks = count } }
                };
                if (count == 0)
                {
                    return false;
                }
                inventory.RemoveItemPermanent(self.originalItemIndex, count);
                inventory.GiveItemPermanent(self.newItemIndex, count);
                return true;
            }
        }

        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => Add(permanentStacks, itemIndex, count);

        public void RemoveItemPermanent(ItemDef itemDef, int count = 1) => RemoveItemPermanent(itemDef.itemIndex, count);

        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => Add(permanentStacks, itemIndex, -Math.Min(count, GetItemCountPermanent(itemIndex)));

        internal void GiveItemTemp(ItemIndex itemIndex, int count) => Add(tempStacks, itemIndex, count);

        public void RemoveItemTemp(ItemIndex itemIndex, int count) => Add(tempStacks, itemIndex, -Math.Min(count, GetItemCountTemp(itemIndex)));

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex, EquipmentLocation location) => SetEquipmentIndex(equipmentIndex, ref location);

        // An equipment given this way comes fully charged.
        public void SetEquipmentIndex(EquipmentIndex equipmentIndex, ref EquipmentLocation location)
        {
            activeEquipmentLocation = location;
            SetEquipment(new EquipmentState(equipmentIndex, Run.FixedTimeStamp.positiveInfinity, GetEquipmentSlotMaxCharges()), location);
        }

        // The stand-in has one slot, wherever the location points.
        public EquipmentState GetEquipment(EquipmentLocation location) => currentEquipmentState;

        public void SetEquipment(EquipmentState equipmentState, EquipmentLocation location)
        {
            currentEquipmentState = equipmentState;
            onInventoryChanged?.Invoke();
        }

        public byte GetEquipmentSlotMaxCharges() => 1;

        public void RemoveItemChanneled(ItemIndex itemIndex, int count) => Add(channeledStacks, itemIndex, -count);

        // Into the slot in use.
        public void SetEquipmentIndex(EquipmentIndex equipmentIndex)
        {
            EquipmentLocation location = activeEquipmentLocation;
            SetEquipmentIndex(equipmentIndex, ref location);
        }

        // A negative count lends negative stacks, which take from the effective count.
        public void GiveItemChanneled(ItemIndex itemIndex, int count = 1) => Add(channeledStacks, itemIndex, count);

        private static int Count(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex) => stacks.TryGetValue(itemIndex, out int count) ? count : 0;

        // The acquisition order holds the items with an effective count, in the order they came.
        private void Add(Dictionary<ItemIndex, int> stacks, ItemIndex itemIndex, int count)
        {
            stacks[itemIndex] = Count(stacks, itemIndex) + count;
            if (GetItemCountEffective(itemIndex) <= 0)
            {
                itemAcquisitionOrder.Remove(itemIndex);
            }
            else if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            onInventoryChanged?.Invoke();
        }
    }

    // Where an equipment sits: the stand-in has one slot.
    public struct EquipmentLocation
    {
        public int slot;
    }
}
