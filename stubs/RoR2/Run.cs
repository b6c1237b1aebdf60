// Stand-in for the game's run: the Run and its Stage (each the one instance while it exists),
// RoR2Application's update events, and the teleporter whose holdout zone charges while a living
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

        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus();

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update() => onUpdate?.Invoke();
    }

    // The game's random generator; here it draws from Unity's seeded Random.
    public class Xoroshiro128Plus
    {
        public float nextNormalizedFloat => UnityEngine.Random.value;

        public float RangeFloat(float minInclusive, float maxInclusive) => UnityEngine.Random.Range(minInclusive, maxInclusive);

        public int RangeInt(int minInclusive, int maxExclusive) => UnityEngine.Random.Range(minInclusive, maxExclusive);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public float fixedTime;

        // The level monsters spawn at.
        public float ambientLevel = 1f;

        // Every expansion is enabled, and every item is available, in the stand-in's runs.
        public readonly HashSet<ExpansionDef> disabledExpansions = new HashSet<ExpansionDef>();

        public IEnumerable<ItemIndex> availableItems => ItemCatalog.allItemDefs.Where(item => !IsItemExpansionLocked(item.itemIndex)).Select(item => item.itemIndex);

        private void Awake() => instance = this;

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => !disabledExpansions.Contains(expansionDef);

        public bool IsItemExpansionLocked(ItemIndex itemIndex)
        {
            ItemDef item = ItemCatalog.GetItemDef(itemIndex);
            return item && item.requiredExpansion && !IsExpansionEnabled(item.requiredExpansion);
        }

        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
    }

    // The Simulacrum's run, which comes in waves.
    public class InfiniteTowerRun : Run
    {
        public InfiniteTowerWaveController waveController;
    }

    public class InfiniteTowerWaveController : MonoBehaviour
    {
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
