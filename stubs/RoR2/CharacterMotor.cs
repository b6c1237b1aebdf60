// Stand-in for the game's movers: a CharacterMotor moves its body by its velocity, lets it fall
// with gravity and lands it on the floor at y = 0 (telling onHitGroundAuthority), with the
// kinematic motor it sets positions through; TeleportHelper puts a body somewhere else at once;
// LayerIndex names the world layer that casts hit.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        internal float ungroundTime;

        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;

        // The motor stays off the ground for that long even when it touches it.
        public void ForceUnground(float time = 0.1f) => ungroundTime = time;
    }
}

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public struct HitGroundInfo
        {
            public Vector3 velocity;
            public Vector3 position;
        }

        public delegate void HitGroundDelegate(ref HitGroundInfo hitGroundInfo);

        public event HitGroundDelegate onHitGroundAuthority;

        public Vector3 velocity;
        public float mass = 100f;
        public float gravityScale = 1f;
        public bool isFlying;

        public KinematicCharacterController.KinematicCharacterMotor Motor { get; private set; }

        public bool isGrounded { get; private set; }

        private void Awake()
        {
            Motor = gameObject.EnsureComponent<KinematicCharacterController.KinematicCharacterMotor>();
            isGrounded = transform.position.y <= 0f;
        }

        public void ApplyForce(Vector3 force) => velocity += force / Mathf.Max(1f, mass);

        // Falls unless grounded or flying; on the ground, sideways speed dies away.
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            Motor.ungroundTime -= dt;
            if (!isFlying && (!isGrounded || velocity.y > 0f))
            {
                velocity += Physics.gravity * gravityScale * dt;
            }
            Vector3 position = transform.position + velocity * dt;
            if (!isFlying && position.y <= 0f && velocity.y <= 0f && Motor.ungroundTime <= 0f)
            {
                position.y = 0f;
                if (!isGrounded)
                {
                    isGrounded = true;
                    var info = new HitGroundInfo { velocity = velocity, position = position };
                    velocity.y = 0f;
                    transform.position = position;
                    onHitGroundAuthority?.Invoke(ref info);
                    return;
                }
                velocity *= Mathf.Max(0f, 1f - 10f * dt);
            }
            else if (position.y > 0f)
            {
                isGrounded = false;
            }
            transform.position = position;
        }
    }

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

    public struct LayerIndex
    {
        public int mask;

        public static LayerIndex world => new LayerIndex { mask = 1 };
    }
}

namespace RoR2
{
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
