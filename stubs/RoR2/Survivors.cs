// Stand-in for the game's survivors and what a player picks for them: the survivor catalogue (one
// survivor for each body the example's players may take), loadouts (the skill variant picked for
// each slot of each body), body handling configs, the network user that stands for a connected
// player (with its connection, and how long a message takes to it and back: no time, as the
// example hosts every client in its own process), and the expansion a body may require (none
// does here).
using System.Collections.Generic;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SurvivorIndex
    {
        None = -1
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SurvivorDef
    {
        public GameObject bodyPrefab;
        public bool hidden;
        public UnlockableDef unlockableDef;

        public ExpansionDef GetRequiredExpansion() => bodyPrefab.TryGetComponent(out ExpansionRequirementComponent requirement) ? requirement.requiredExpansion : null;
    }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();

        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => survivorDefs;

        public static SurvivorDef FindSurvivorDefFromBody(GameObject bodyPrefab) => survivorDefs.Find(survivor => survivor.bodyPrefab == bodyPrefab);

        public static SurvivorIndex GetSurvivorIndexFromBodyIndex(BodyIndex bodyIndex) => (SurvivorIndex)survivorDefs.FindIndex(survivor => BodyCatalog.FindBodyIndex(survivor.bodyPrefab) == bodyIndex);
    }

    // A player's connection: its name and the unlockables it has.
    // The user sits on its player's master, beside the player's controller, and holds the
    // player's connection.
    public class NetworkUser : NetworkBehaviour
    {
        public string userName = "";
        public List<UnlockableDef> unlockables = new List<UnlockableDef>();
    }

    public class Loadout
    {
        public readonly Dictionary<(BodyIndex body, int slot), int> skillVariants = new Dictionary<(BodyIndex body, int slot), int>();

        public static Loadout RequestInstance() => new Loadout();

        public static void ReturnInstance(Loadout loadout) => loadout.skillVariants.Clear();

        public void Copy(Loadout target)
        {
            target.skillVariants.Clear();
            foreach (KeyValuePair<(BodyIndex body, int slot), int> variant in skillVariants)
            {
                target.skillVariants[variant.Key] = variant.Value;
            }
        }
    }

    public enum BodyHandlingPresetIndex
    {
        DefaultUnlockablesCheck
    }

    public class BodyHandlingConfig
    {
        public readonly BodyIndex bodyIndex;
        public readonly BodyHandlingPresetIndex presetIndex;

        public BodyHandlingConfig(BodyIndex bodyIndex, BodyHandlingPresetIndex presetIndex)
        {
            this.bodyIndex = bodyIndex;
            this.presetIndex = presetIndex;
        }
    }
}

namespace RoR2.Networking
{
    public static class RttManager
    {
        public static float GetConnectionRTT(NetworkConnection connection) => 0f;
    }

    // Smooths a body's position on the clients; no body here has one.
    public class CharacterNetworkTransform : MonoBehaviour
    {
        public float interpolationDelay;
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
    }

    // On a body that only players with the expansion may take.
    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;

        public bool PlayerCanUseBody(PlayerCharacterMasterController player) => !requiredExpansion || (Run.instance && Run.instance.IsExpansionEnabled(requiredExpansion));
    }
}
