// Stand-in for the game's run: the Run and its Stage (each the one instance while it exists),
// RoR2Application's update events and random numbers, the enabled expansions and artifacts, the
// out-of-map zone, and the teleporter whose holdout zone charges while a living
// player stands in it.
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

        // From min up to, not including, max.
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public float fixedTime;

        // Every expansion is on unless the host turns one off.
        public readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>(GameContent.expansions);

        // A run starts with no artifact on.
        private void Awake()
        {
            instance = this;
            RunArtifactManager.enabledArtifacts.Clear();
        }

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);

        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
    }

    public static class RunArtifactManager
    {
        public static readonly List<ArtifactDef> enabledArtifacts = new List<ArtifactDef>();

        public static IEnumerable<ArtifactDef> enabledArtifactsEnumerable => enabledArtifacts;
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
