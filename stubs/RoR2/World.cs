// Stand-in for the game's objects in the world: the layers rays are cast against, team filters,
// ownership, the Grandparent's sun (it burns the bodies of other teams in its reach until it has no
// owner), oil puddles, tethers, friendly fire, interactables, sphere zones and team levels.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };

        public int intVal;

        public LayerMask mask => 1 << intVal;
    }

    public class GenericOwnership : MonoBehaviour
    {
        public GameObject ownerObject;
    }

    public class OilController : MonoBehaviour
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

    // Bought once. The example's players use what they come within reach of, so a living player
    // that comes within reach buys it.
    public class PurchaseInteraction : MonoBehaviour
    {
        public class PurchaseEvent : UnityEngine.Events.UnityEvent<Interactor>
        {
        }

        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost = 25;
        public bool available = true;
        public float reach = 3f;
        public PurchaseEvent onPurchase = new PurchaseEvent();

        // Each copy has listeners of its own, as Unity copies a serialized event.
        private void Awake() => onPurchase = new PurchaseEvent();

        private void FixedUpdate()
        {
            CharacterBody buyer = available && cost == 0 ? PlayerCharacterMasterController.instances.Select(player => player.master.GetBody())
                .FirstOrDefault(body => body && body.healthComponent.alive && Vector3.Distance(body.footPosition, transform.position) <= reach) : null;
            if (buyer)
            {
                available = false;
                onPurchase.Invoke(buyer.GetComponent<Interactor>());
            }
        }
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

    // Each team's level.
    public class TeamManager : MonoBehaviour
    {
        public static TeamManager instance { get; private set; }

        private readonly uint[] levels = { 1, 1, 1, 1, 1 };

        private void Awake() => instance = this;

        public uint GetTeamLevel(TeamIndex teamIndex) => teamIndex >= 0 && teamIndex < TeamIndex.Count ? levels[(int)teamIndex] : 0;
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

    public class GrandParentSunController : MonoBehaviour
    {
        public GameObject buffApplyEffect;
        public float cycleInterval = 1f;
        public float maxDistance = 100f;
        public float burnDamage = 10f;

        private float cycleTimer;

        private void FixedUpdate() => On.RoR2.GrandParentSunController.serverFixedUpdate.Chain<On.RoR2.GrandParentSunController.orig_ServerFixedUpdate>(ServerFixedUpdate, (hook, next) => self => hook(next, self))(this);

        // A sun whose owner is gone goes out; else each cycle it burns the bodies of other teams
        // within reach.
        private static void ServerFixedUpdate(GrandParentSunController self)
        {
            GenericOwnership ownership = self.GetComponent<GenericOwnership>();
            if (ownership && !ownership.ownerObject)
            {
                Destroy(self.gameObject);
                return;
            }
            self.cycleTimer -= Time.fixedDeltaTime;
            if (self.cycleTimer > 0f)
            {
                return;
            }
            self.cycleTimer = self.cycleInterval;
            TeamFilter team = self.GetComponent<TeamFilter>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList())
            {
                if (body && body.healthComponent.alive && (!team || body.teamComponent.teamIndex != team.teamIndex) && Vector3.Distance(body.corePosition, self.transform.position) <= self.maxDistance)
                {
                    body.healthComponent.TakeDamage(new DamageInfo { damage = self.burnDamage, inflictor = self.gameObject, position = body.corePosition });
                }
            }
        }
    }
}
