// Stand-in for the game's interactables and their odds and ends: chests and barrels that can be
// opened (PurchaseInteraction, which says whether one can be bought, is with the effects), objects
// that go after a while, and the thrown-object projectile that carries its passenger to where it
// lands. The Poltergeist's throw (PassengerThrow) stands in for its attack: it throws what its seat
// holds at its AI's target.
using RoR2.CharacterAI;
using UnityEngine;

namespace RoR2
{
    public class ChestBehavior : MonoBehaviour
    {
        public bool isChestOpened;
    }

    public class BarrelInteraction : MonoBehaviour
    {
        public bool opened;
    }

    public class DestroyOnTimer : MonoBehaviour
    {
        public float duration;
        private float age;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= duration)
            {
                Destroy(gameObject);
            }
        }
    }

    internal class PassengerThrow : MonoBehaviour
    {
        private const float HoldTime = 2f;
        private float held;

        private void FixedUpdate()
        {
            VehicleSeat seat = GetComponent<VehicleSeat>();
            CharacterBody body = GetComponent<CharacterBody>();
            BaseAI ai = body && body.master ? body.master.GetComponent<BaseAI>() : null;
            GameObject target = !ai ? null : ai.customTarget.gameObject ? ai.customTarget.gameObject : ai.currentEnemy.gameObject;
            held = seat && seat.hasPassenger && target ? held + Time.fixedDeltaTime : 0f;
            if (held < HoldTime)
            {
                return;
            }
            held = 0f;
            var projectile = new GameObject("ThrownObjectProjectile").AddComponent<Projectile.ThrownObjectProjectileController>();
            projectile.transform.position = transform.position;
            projectile.passenger = seat.passengerBodyObject;
            projectile.finalPosition = target.transform.position;
            seat.EjectPassenger();
        }
    }
}

namespace RoR2.Projectile
{
    // Flies its passenger to the final position, then lets it go there.
    public class ThrownObjectProjectileController : MonoBehaviour
    {
        public GameObject passenger;
        public Vector3 finalPosition;
        public float speed = 20f;

        private void FixedUpdate()
        {
            transform.position = Vector3.MoveTowards(transform.position, finalPosition, speed * Time.fixedDeltaTime);
            if (passenger)
            {
                passenger.transform.position = transform.position;
            }
            if (transform.position == finalPosition)
            {
                EjectPassengerToFinalPosition();
                Destroy(gameObject);
            }
        }

        public void EjectPassengerToFinalPosition() => On.RoR2.Projectile.ThrownObjectProjectileController.ejectPassengerToFinalPosition.Chain<On.RoR2.Projectile.ThrownObjectProjectileController.orig_EjectPassengerToFinalPosition>(Eject, (hook, next) => self => hook(next, self))(this);

        private static void Eject(ThrownObjectProjectileController self)
        {
            if (self.passenger)
            {
                self.passenger.transform.position = self.finalPosition;
            }
            self.passenger = null;
        }
    }
}
