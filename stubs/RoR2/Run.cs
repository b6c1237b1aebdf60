// Stand-in for the game's run: the Run and its Stage (each the one instance while it exists),
// RoR2Application's update events and random generator, the teleporter whose holdout zone charges
// while a living player stands in it, and the expansions that content may require.
using System;
using System.Linq;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2
{
    public class RoR2Application : MonoBehaviour
    {
        public static event Action onFixedUpdate;
        public static event Action onUpdate;

        // The generator the game draws its random choices from; the host seeds it.
        public static Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update() => onUpdate?.Invoke();
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public float fixedTime;

        private void Awake() => instance = this;

        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;

        // The example's run has every expansion on.
        public bool IsExpansionEnabled(ExpansionDef expansionDef) => true;
    }

    // A seeded random number generator.
    public class Xoroshiro128Plus
    {
        private readonly System.Random generator;

        public Xoroshiro128Plus(ulong seed)
        {
            generator = new System.Random((int)seed ^ (int)(seed >> 32));
        }

        // In [0, 1).
        public float nextNormalizedFloat => (float)generator.NextDouble();

        // The range includes min and leaves out max.
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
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

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
    }

    // Content that only comes with the expansion it names.
    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }
}
