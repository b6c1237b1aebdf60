// Stand-in for the game's run: the Run (with every expansion enabled) and its Stage (each the one
// instance while it exists), the Simulacrum's run and its wave credits, the run's artifacts, RoR2Application's update
// events and seeded random numbers, and the teleporter whose holdout zone charges while a living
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

        public static Xoroshiro128Plus rng;

        private void Awake() => rng = new Xoroshiro128Plus((ulong)UnityEngine.Random.Range(0, int.MaxValue));

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update() => onUpdate?.Invoke();
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public float fixedTime;
        public float difficultyCoefficient = 1f;

        public readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>(GameContent.expansionDefs);

        // The level monsters spawn at.
        public float ambientLevel = 1f;

        public IEnumerable<ItemIndex> availableItems => ItemCatalog.allItemDefs.Where(item => !IsItemExpansionLocked(item.itemIndex)).Select(item => item.itemIndex);

        private void Awake() => instance = this;

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);

        public bool IsItemExpansionLocked(ItemIndex itemIndex)
        {
            ItemDef item = ItemCatalog.GetItemDef(itemIndex);
            return item && item.requiredExpansion && !IsExpansionEnabled(item.requiredExpansion);
        }

        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
    }

    public class InfiniteTowerRun : Run
    {
        public InfiniteTowerWaveController waveController;
    }

    public class InfiniteTowerWaveController : MonoBehaviour
    {
        public float totalWaveCredits;
        public float creditsPerSecond;
        public bool isFinished;
        public bool isTimerActive;
        public float progress;
        public CombatSquad combatSquad;

        public bool HasFullProgress() => progress >= 1f;
    }

    public class CombatSquad : MonoBehaviour
    {
        public readonly List<CharacterMaster> readOnlyMembersList = new List<CharacterMaster>();

        public void AddMember(CharacterMaster memberMaster) => readOnlyMembersList.Add(memberMaster);
    }

    // The artifacts of the run.
    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance { get; private set; }

        private readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();

        private void Awake() => instance = this;

        public bool IsArtifactEnabled(ArtifactDef artifactDef) => enabledArtifacts.Contains(artifactDef);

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

    public class Xoroshiro128Plus
    {
        private readonly System.Random generator;

        public Xoroshiro128Plus(ulong seed)
        {
            generator = new System.Random((int)seed);
        }

        public float nextNormalizedFloat => (float)generator.NextDouble();

        public float RangeFloat(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * nextNormalizedFloat;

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

        // Between a player's activation and the start of the charge.
        public bool isIdleToCharging { get; set; }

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
