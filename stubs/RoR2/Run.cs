// Stand-in for the game's run: the Run and its Stage (each the one instance while it exists),
// RoR2Application's update events, and the teleporter whose holdout zone charges while a living
// player stands in it.
using System;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;
        public static event Action onUpdate;

        public static Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update() => onUpdate?.Invoke();
    }

    // A seeded generator of its own.
    public class Xoroshiro128Plus
    {
        private readonly System.Random generator;

        public Xoroshiro128Plus(ulong seed)
        {
            generator = new System.Random((int)seed);
        }

        public float nextNormalizedFloat => (float)generator.NextDouble();

        public float RangeFloat(float minInclusive, float maxExclusive) => minInclusive + (maxExclusive - minInclusive) * nextNormalizedFloat;

        // From min up to, not including, max.
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public float fixedTime;

        private void Awake() => instance = this;

        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;

        // The example's run has every expansion.
        public bool IsExpansionEnabled(ExpansionDef expansionDef) => true;
    }

    // The Simulacrum: its enemies share an inventory, and its safe ward holds the zone the
    // players keep to.
    public class InfiniteTowerRun : Run
    {
        public Inventory enemyInventory;
        public InfiniteTowerSafeWardController safeWardController;
    }

    public class InfiniteTowerSafeWardController : MonoBehaviour
    {
        public IZone safeZone => holdoutZoneController;
        public HoldoutZoneController holdoutZoneController => GetComponent<HoldoutZoneController>();
    }

    // Void Fields: its monsters share an inventory.
    public class ArenaMissionController : MonoBehaviour
    {
        public static ArenaMissionController instance { get; private set; }

        public Inventory inventory;

        private void Awake() => instance = this;
    }

    public interface IZone
    {
        bool IsInBounds(Vector3 position);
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

        // The example's teleporter starts charging when it starts, so it never waits idle.
        public bool isIdleToCharging => false;

        public bool isCharging => holdoutZoneController.enabled && !isCharged;

        public bool isCharged => holdoutZoneController.charge >= 1f;

        private void Awake()
        {
            instance = this;
            holdoutZoneController = GetComponent<HoldoutZoneController>();
        }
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
                .Any(body => body && body.healthComponent.alive && Vector3.Distance(body.transform.position, transform.position) <= currentRadius);
            if (playerInside)
            {
                charge = Mathf.Min(1f, charge + Time.fixedDeltaTime / chargeDuration);
            }
        }
    }
}
