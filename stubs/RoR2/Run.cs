// Stand-in for the game's run: the Run (with every expansion enabled, its timer and the items it
// drops by tier) and its Stage (each the one instance while it exists), the Simulacrum's run and
// its wave credits, RoR2Application's update events and seeded random numbers, the teleporter
// whose holdout zone charges while a living player stands in it once it can be started, and the
// void fog, which this stand-in does not rebuild.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;
        public static event Action onUpdate;

        public static Xoroshiro128Plus rng;

        private void Awake() => rng = new Xoroshiro128Plus((ulong)UnityEngine.Random.Range(0, int.MaxValue));

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update() => onUpdate?.Invoke();
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunDestroyGlobal;

        public float fixedTime;
        public float difficultyCoefficient = 1f;

        // The run's timer, which sets how hard the run is.
        public float runStopwatch;

        public readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>(GameContent.expansionDefs);

        public List<PickupIndex> availableTier1DropList => DropList(ItemTier.Tier1);
        public List<PickupIndex> availableTier2DropList => DropList(ItemTier.Tier2);

        private void Awake() => instance = this;

        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (ShouldUpdateRunStopwatch())
            {
                runStopwatch += Time.fixedDeltaTime;
            }
        }

        protected virtual bool ShouldUpdateRunStopwatch() => On.RoR2.Run.shouldUpdateRunStopwatch.Chain<On.RoR2.Run.orig_ShouldUpdateRunStopwatch>(self => true, (hook, next) => self => hook(next, self))(this);

        private static List<PickupIndex> DropList(ItemTier tier) => ItemCatalog.itemDefs.Where(item => item.tier == tier).Select(item => PickupCatalog.FindPickupIndex(item.itemIndex)).ToList();
    }

    public class InfiniteTowerRun : Run
    {
        public InfiniteTowerWaveController waveController;

        protected override bool ShouldUpdateRunStopwatch() => On.RoR2.InfiniteTowerRun.shouldUpdateRunStopwatch.Chain<On.RoR2.InfiniteTowerRun.orig_ShouldUpdateRunStopwatch>(self => true, (hook, next) => self => hook(next, self))(this);
    }

    // A wave's credits are not spent here.
    public class InfiniteTowerWaveController : MonoBehaviour
    {
        public float totalWaveCredits;
        public float creditsPerSecond;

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

    // The one who uses an interactable.
    public class Interactor : MonoBehaviour
    {
    }

    public class Xoroshiro128Plus
    {
        private readonly System.Random generator;

        public Xoroshiro128Plus(ulong seed)
        {
            generator = new System.Random((int)seed);
        }

        public float nextNormalizedFloat => (float)generator.NextDouble();

        // From min up to, not including, max.
        public int RangeInt(int minInclusive, int maxExclusive) => generator.Next(minInclusive, maxExclusive);
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        private void Awake() => instance = this;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }

        public HoldoutZoneController holdoutZoneController { get; private set; }

        // Between a player's activation and the start of the charge.
        public bool isIdleToCharging { get; set; }

        public bool isCharging => holdoutZoneController.enabled && !isCharged;

        public bool isCharged => holdoutZoneController.charge >= 1f;

        // An idle teleporter can be started.
        public Interactability GetInteractability(Interactor activator) => On.RoR2.TeleporterInteraction.getInteractability.Chain<On.RoR2.TeleporterInteraction.orig_GetInteractability>((self, a) => self.holdoutZoneController.enabled ? Interactability.Disabled : Interactability.Available, (hook, next) => (self, a) => hook(next, self, a))(this, activator);

        private void Awake()
        {
            instance = this;
            holdoutZoneController = GetComponent<HoldoutZoneController>();
        }
    }

    // Charges only while enabled, and only while a living player stands within its radius.
    public class HoldoutZoneController : MonoBehaviour
    {
        public float currentRadius = 60f;
        public float chargeDuration = 90f;
        public float charge;

        private void FixedUpdate()
        {
            bool playerInside = PlayerCharacterMasterController.instances
                .Select(player => player.master.GetBody())
                .Any(body => body && body.healthComponent.alive && Vector3.Distance(body.transform.position, transform.position) <= currentRadius);
            if (playerInside)
            {
                charge = Mathf.Min(1f, charge + Time.fixedDeltaTime / chargeDuration);
            }
        }
    }
}
