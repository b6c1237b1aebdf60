// Stand-in for the game's run: the Run and its Stage (each the one instance while it exists), the
// run's timer and the items it drops by tier, RoR2Application's update events and random numbers,
// the teleporter whose holdout zone charges while a living player stands in it once it can be
// started, and the parts that drive a stage on: the combat director gaining credits to spend on
// monsters (the stage's monster pool is empty here), the Simulacrum's waves and the void fog,
// neither of which this stand-in rebuilds.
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

        public static Xoroshiro128Plus rng = new Xoroshiro128Plus(0ul);

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update() => onUpdate?.Invoke();
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunDestroyGlobal;

        public float fixedTime;

        // The run's timer, which sets how hard the run is.
        public float runStopwatch;

        public List<PickupIndex> availableTier1DropList => DropList(ItemTier.Tier1);
        public List<PickupIndex> availableTier2DropList => DropList(ItemTier.Tier2);

        private void Awake() => instance = this;

        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);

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

    // The Simulacrum's run.
    public class InfiniteTowerRun : Run
    {
        protected override bool ShouldUpdateRunStopwatch() => On.RoR2.InfiniteTowerRun.shouldUpdateRunStopwatch.Chain<On.RoR2.InfiniteTowerRun.orig_ShouldUpdateRunStopwatch>(self => true, (hook, next) => self => hook(next, self))(this);
    }

    public class InfiniteTowerWaveController : MonoBehaviour
    {
        private void FixedUpdate() => On.RoR2.InfiniteTowerWaveController.fixedUpdate.Chain<On.RoR2.InfiniteTowerWaveController.orig_FixedUpdate>(self => { }, (hook, next) => self => hook(next, self))(this);
    }

    public class FogDamageController : MonoBehaviour
    {
        private void FixedUpdate() => On.RoR2.FogDamageController.fixedUpdate.Chain<On.RoR2.FogDamageController.orig_FixedUpdate>(self => { }, (hook, next) => self => hook(next, self))(this);
    }

    // Gains credits every second; it would spend them on cards of the stage's monster pool.
    public class CombatDirector : MonoBehaviour
    {
        public float monsterCredit;
        public float creditPerSecond = 1f;

        private void FixedUpdate() => On.RoR2.CombatDirector.fixedUpdate.Chain<On.RoR2.CombatDirector.orig_FixedUpdate>(self => self.monsterCredit += self.creditPerSecond * Time.fixedDeltaTime, (hook, next) => self => hook(next, self))(this);
    }

    // The xoroshiro128+ generator.
    public class Xoroshiro128Plus
    {
        private ulong state0;
        private ulong state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15ul;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
            return z ^ (z >> 31);
        }

        public ulong Next()
        {
            ulong s0 = state0;
            ulong s1 = state1 ^ s0;
            ulong result = s0 + state1;
            state0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
            state1 = (s1 << 37) | (s1 >> 27);
            return result;
        }

        // From min up to, not including, max.
        public int RangeInt(int minInclusive, int maxExclusive) => minInclusive + (int)(Next() % (ulong)(maxExclusive - minInclusive));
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

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }

        private void Awake() => instance = this;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance { get; private set; }

        public HoldoutZoneController holdoutZoneController { get; private set; }

        public bool isCharging => holdoutZoneController.enabled && !isCharged;

        public bool isCharged => holdoutZoneController.charge >= 1f;

        // Started, before its zone charges; the zone charges as soon as it is started here.
        public bool isIdleToCharging => false;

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
