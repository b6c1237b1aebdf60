// Stand-in for the game's objects in the world: what a character uses interactables with, sphere
// and tube zones, pressure plates, the chest scanner (its reveal is the renderer's part; it is
// gone once the reveal ends), team levels (a body spawns at its team's), Shared Suffering's
// tethers and friendly fire.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class ApplyTorqueOnStart : MonoBehaviour
    {
    }

    // What a character uses interactables with.
    public class Interactor : MonoBehaviour
    {
    }

    public enum CostTypeIndex
    {
        None,
        Money
    }

    // A sphere whose radius the server sets.
    public class SphereZone : MonoBehaviour, IZone
    {
        public float radius;

        public float Networkradius
        {
            get => radius;
            set => radius = value;
        }

        public bool IsInBounds(Vector3 position) => Vector3.Distance(position, transform.position) <= radius;
    }

    // An upright tube whose radius the server sets: its height does not bound it.
    public class VerticalTubeZone : MonoBehaviour, IZone
    {
        public float radius;

        public float Networkradius
        {
            get => radius;
            set => radius = value;
        }

        public bool IsInBounds(Vector3 position) => Vector2.Distance(new Vector2(position.x, position.z), new Vector2(transform.position.x, transform.position.z)) <= radius;
    }

    // A plate that a body stands on within the radius.
    public class PressurePlateController : MonoBehaviour
    {
        public float overlapSphereRadius = 2f;
    }

    // Reveals the interactables within its radius until the reveal ends.
    public class ChestRevealer : MonoBehaviour
    {
        public float radius;
        public float revealDuration = 10f;

        public float Networkradius
        {
            get => radius;
            set => radius = value;
        }

        private void Start() => Destroy(gameObject, revealDuration);
    }

    // Each team's level.
    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }

        private readonly uint[] levels = { 1, 1, 1, 1, 1 };

        private void Awake() => instance = this;

        public uint GetTeamLevel(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? levels[(int)teamIndex] : 0;

        // The team's bodies take the level; one that goes up is told so.
        public void SetTeamLevel(TeamIndex teamIndex, uint newLevel)
        {
            levels[(int)teamIndex] = newLevel;
            foreach (CharacterBody body in TeamComponent.GetTeamMembers(teamIndex).Select(member => member.body).Where(body => body).ToList())
            {
                bool levelUp = newLevel > body.level;
                body.level = newLevel;
                body.MarkAllStatsDirty();
                if (levelUp)
                {
                    Items.WardOnLevelManager.OnCharacterLevelUp(body);
                }
            }
        }
    }

    // Draws a tether from its object to each afflicted body.
    public class SharedSufferingTetherManager : MonoBehaviour
    {
        public readonly List<CharacterBody> afflicted = new List<CharacterBody>();

        public void SetAfflicted(List<CharacterBody> bodies)
        {
            afflicted.Clear();
            afflicted.AddRange(bodies);
        }
    }

    // Friendly fire is off: a direct hit only lands on another team.
    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex) => victim.body.teamComponent.teamIndex != attackerTeamIndex;
    }
}
