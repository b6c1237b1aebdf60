// Stand-in for the game's movers besides CharacterMotor: the kinematic motor a CharacterMotor sets
// positions through, the rigidbody motor of some flyers, TeleportHelper that puts a body somewhere
// else at once, and seats that carry a passenger.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        // A motor whose velocity points up leaves the floor by itself; nothing holds it down here.
        public void ForceUnground(float time = 0.1f)
        {
        }
    }
}

namespace RoR2
{
    public class RigidbodyMotor : MonoBehaviour
    {
    }

    public static class TeleportHelper
    {
        // The body's feet go to the position.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition)
        {
            body.transform.position = targetFootPosition;
            if (body.characterMotor)
            {
                body.characterMotor.velocity = Vector3.zero;
            }
        }
    }

    // A seat on a body that carries another object, its passenger, along with it.
    public class VehicleSeat : MonoBehaviour
    {
        public GameObject passengerBodyObject { get; private set; }

        public bool hasPassenger => passengerBodyObject;

        public void AssignPassenger(GameObject bodyObject)
        {
            passengerBodyObject = bodyObject;
            if (bodyObject.TryGetComponent(out CharacterBody passenger))
            {
                passenger.currentVehicle = this;
            }
        }

        public void EjectPassenger()
        {
            if (passengerBodyObject && passengerBodyObject.TryGetComponent(out CharacterBody passenger))
            {
                passenger.currentVehicle = null;
            }
            passengerBodyObject = null;
        }

        private void FixedUpdate()
        {
            if (hasPassenger)
            {
                passengerBodyObject.transform.position = transform.position;
            }
        }
    }
}
