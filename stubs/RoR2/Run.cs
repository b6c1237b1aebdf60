// Stand-in for the game's run: the Run (with every expansion enabled and every item available, its
// timer and the items it drops by tier) and its Stage (each the one instance while it exists), the
// Simulacrum's run with its wave credits, enemy items and safe ward, the run's artifacts,
// RoR2Application's update events and random generator, the teleporter whose holdout zone charges
// while it is enabled and a living player stands in it (its start asks the combat directors for a
// boss; it can be started while it is idle), and the Void Fields mission whose cells are such zones
// and whose monsters share items. Small chests drop from the run's tiers, the commoner the
// likelier. The out-of-map zone asks its hook whether a body may be teleported back. The void
// fog is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;
        public static event Action onUpdate;

        public static Xoroshiro128Plus rng { get; } = new Xoroshiro128Plus();

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update() => onUpdate?.Invoke();
    }

    // Draws from the program's one seeded generator.
    public class Xoroshiro128Plus
    {
        public float nextNormalizedFloat => UnityEngine.Random.value;

        public int RangeInt(int minInclusive, int maxExclusive) => UnityEngine.Random.Range(minInclusive, maxExclusive);

        public float RangeFloat(float min, float max) => UnityEngine.Random.Range(min, max);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunDestroyGlobal;

        public float fixedTime;
        public float difficultyCoefficient = 1f;

        // Every player of the run takes part.
        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;

        // The run's timer, which sets how hard the run is.
        public float runStopwatch;

        public readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>(GameContent.expansionDefs);

        public List<PickupIndex> availableTier1DropList => DropList(ItemTier.Tier1);
        public List<PickupIndex> availableTier2DropList => DropList(ItemTier.Tier2);

        public readonly HashSet<ItemIndex> availableItems = new HashSet<ItemIndex>();

        public float ambientLevel = 1f;

        public readonly WeightedSelection<List<PickupIndex>> smallChestDropTierSelector = new WeightedSelection<List<PickupIndex>>();

        private void Awake()
        {
            instance = this;
            availableItems.UnionWith(ItemCatalog.allItems);
            foreach ((ItemTier tier, float weight) in new[] { (ItemTier.Tier1, 0.8f), (ItemTier.Tier2, 0.2f), (ItemTier.Tier3, 0.01f) })
            {
                smallChestDropTierSelector.AddChoice(DropList(tier), weight);
            }
        }

        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);

        public bool IsItemExpansionLocked(ItemIndex itemIndex)
        {
            ItemDef item = ItemCatalog.GetItemDef(itemIndex);
            return item && item.requiredExpansion && !IsExpansionEnabled(item.requiredExpansion);
        }

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (ShouldUpdateRunStopwatch())
            {
                runStopwatch += Time.fixedDeltaTime;
            }
        }

        protected virtual bool ShouldUpdateRunStopwatch() => On.RoR2.Run.shouldUpdateRunStopwatch.Chain<On.RoR2.Run.orig_ShouldUpdateRunStopwatch>(self => true, (hook, next) => self => hook(next, self))(this);

        private static List<PickupIndex> DropList(ItemTier tier) => ItemCatalog.itemDefs.Where(item => item.tier == tier && !item.hidden).Select(item => PickupCatalog.FindPickupIndex(item.itemIndex)).ToList();

        // A moment on the run's fixed clock; positive infinity stands for never.
        public readonly struct FixedTimeStamp : IEquatable<FixedTimeStamp>
        {
            public readonly float t;

            public FixedTimeStamp(float t) => this.t = t;

            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : 0f);

            public static readonly FixedTimeStamp positiveInfinity = new FixedTimeStamp(float.PositiveInfinity);

            public bool isPositiveInfinity => float.IsPositiveInfinity(t);

            public bool hasPassed => t <= now.t;

            public float timeUntil => t - now.t;

            public static FixedTimeStamp operator +(FixedTimeStamp a, float b) => new FixedTimeStamp(a.t + b);

            public static bool operator ==(FixedTimeStamp a, FixedTimeStamp b) => a.Equals(b);

            public static bool operator !=(FixedTimeStamp a, FixedTimeStamp b) => !a.Equals(b);

            public bool Equals(FixedTimeStamp other) => t.Equals(other.t);

            public override bool Equals(object obj) => obj is FixedTimeStamp other && Equals(other);

            public override int GetHashCode() => t.GetHashCode();
        }
    }

    // The Simulacrum's run: its enemies share an inventory, and its safe ward holds the zone the
    // players keep to.
    public class InfiniteTowerRun : Run
    {
        public int waveIndex;
        public InfiniteTowerWaveController waveController;
        public Inventory enemyInventory;
        public InfiniteTowerSafeWardController safeWardController;

        protected override bool ShouldUpdateRunStopwatch() => On.RoR2.InfiniteTowerRun.shouldUpdateRunStopwatch.Chain<On.RoR2.InfiniteTowerRun.orig_ShouldUpdateRunStopwatch>(self => true, (hook, next) => self => hook(next, self))(this);
    }

    public class InfiniteTowerSafeWardController : MonoBehaviour
    {
        public HoldoutZoneController holdoutZoneController;

        public IZone safeZone => holdoutZoneController;
    }

    public interface IZone
    {
        bool IsInBounds(Vector3 position);
    }

    // A wave's credits are not spent here.
    public class InfiniteTowerWaveController : MonoBehaviour
    {
        public float totalWaveCredits;
        public float creditsPerSecond;
        public bool isFinished;
        public bool isTimerActive;
        public float progress;
        public CombatSquad combatSquad;

        public bool HasFullProgress() => progress >= 1f;

        private void FixedUpdate() => On.RoR2.InfiniteTowerWaveController.fixedUpdate.Chain<On.RoR2.InfiniteTowerWaveController.orig_FixedUpdate>(self => { }, (hook, next) => self => hook(next, self))(this);
    }

    public class FogDamageController : MonoBehaviour
    {
        private void FixedUpdate() => On.RoR2.FogDamageController.fixedUpdate.Chain<On.RoR2.FogDamageController.orig_FixedUpdate>(self => { }, (hook, next) => self => hook(next, self))(this);
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available
    }

    public class CombatSquad : MonoBehaviour
    {
        public readonly List<CharacterMaster> readOnlyMembersList = new List<CharacterMaster>();
        public bool delayDefeat;

        public void AddMember(CharacterMaster memberMaster) => readOnlyMembersList.Add(memberMaster);
    }

    // Where a boss squad's reward drops; no squad here drops one, and its health bar is the
    // renderer's.
    public class BossGroup : MonoBehaviour
    {
        public Transform dropPosition;
    }

    // The artifacts of the run.
    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance { get; private set; }

        private readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        private void Awake() => instance = this;

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);

        // None while the run has no manager.
        public static IEnumerable<ArtifactDef> enabledArtifactsEnumerable => instance ? instance.enabledArtifacts : Enumerable.Empty<ArtifactDef>();

        public void SetArtifactEnabled(ArtifactDef artifactDef, bool newEnabled)
        {
            if (newEnabled)
            {
                enabledArtifacts.Add(artifactDef);
            }
            else
            {
                enabledArtifacts.Remove(artifactDef);
            }
        }
    }

    // The zone that brings a body that fell out of the map back onto it; one not eligible is left
    // to fall.
    public class MapZone : MonoBehaviour
    {
        public bool CharacterEligibleForTeleport(CharacterBody characterBody) => On.RoR2.MapZone.characterEligibleForTeleport.Chain<On.RoR2.MapZone.orig_CharacterEligibleForTeleport>(EligibleForTeleport, (hook, next) => (self, body) => hook(next, self, body))(this, characterBody);

        private static bool EligibleForTeleport(MapZone self, CharacterBody characterBody) => characterBody;
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        public bool completed;

        private void Awake() => instance = this;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }

        public HoldoutZoneController holdoutZoneController { get; private set; }

        public bool isCharging => holdoutZoneController.enabled && !isCharged;

        public bool isCharged => holdoutZoneController.charge >= 1f;

        // An idle teleporter can be started.
        public Interactability GetInteractability(Interactor activator) => On.RoR2.TeleporterInteraction.getInteractability.Chain<On.RoR2.TeleporterInteraction.orig_GetInteractability>((self, a) => self.holdoutZoneController.enabled ? Interactability.Disabled : Interactability.Available, (hook, next) => (self, a) => hook(next, self, a))(this, activator);
        // The stand-in's teleporter goes from idle straight to charging.
        public bool isIdleToCharging => false;

        private bool bossAsked;

        private void Awake()
        {
            instance = this;
            holdoutZoneController = GetComponent<HoldoutZoneController>();
        }

        private void FixedUpdate()
        {
            if (isCharging && !bossAsked)
            {
                bossAsked = true;
                foreach (CombatDirector director in CombatDirector.instancesList)
                {
                    director.SetNextSpawnAsBoss();
                }
            }
        }
    }

    // Void Fields: its cells are holdout zones on the mission's object, charged one at a time;
    // its monsters share an inventory.
    public class ArenaMissionController : MonoBehaviour
    {
        public static ArenaMissionController instance { get; private set; }

        public Inventory inventory;

        // The arena's cells, each with a holdout zone of its own that charges while enabled.
        public GameObject[] nullWards = new GameObject[0];

        private void Awake() => instance = this;
    }

    // Charges only while enabled, and only while a living player stands within its radius.
    public class HoldoutZoneController : MonoBehaviour, IZone
    {
        public float currentRadius = 60f;
        public float chargeDuration = 90f;
        public float charge;

        public bool IsInBounds(Vector3 position) => Vector3.Distance(position, transform.position) <= currentRadius;

        private void FixedUpdate()
        {
            bool playerInside = PlayerCharacterMasterController.instances
                .Select(player => player.master.GetBody())
                .Any(body => body && body.healthComponent.alive && IsInBounds(body.transform.position));
            if (playerInside)
            {
                charge = Mathf.Min(1f, charge + Time.fixedDeltaTime / chargeDuration);
            }
        }
    }
}
