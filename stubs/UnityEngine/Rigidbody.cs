// Stand-in for Unity's physics parts that the mod reads: a Rigidbody, which moves by its velocity
// (falling when it uses gravity) and stops on the floor unless kinematic, and a CapsuleCollider's
// size.
namespace UnityEngine
{
    // A MonoBehaviour here only so that the frame loop moves it. Gravity is off unless set, as on
    // the game's projectiles.
    public class Rigidbody : MonoBehaviour
    {
        public Vector3 velocity;
        public bool useGravity;
        public bool isKinematic;
        public float mass = 1f;

        public void AddForce(Vector3 force) => velocity += force / mass;

        private void FixedUpdate()
        {
            if (isKinematic)
            {
                return;
            }
            if (useGravity)
            {
                velocity += Physics.gravity * Time.fixedDeltaTime;
            }
            Vector3 position = transform.position + velocity * Time.fixedDeltaTime;
            if (position.y < 0f)
            {
                position.y = 0f;
                velocity.y = 0f;
            }
            transform.position = position;
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
    }
}
