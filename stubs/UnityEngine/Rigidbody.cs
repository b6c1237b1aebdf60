// Stand-in for Unity's physics parts that the mod reads: a Rigidbody's velocity, mass, gravity and
// kinematic flag (with Unity's defaults: it falls, and physics moves it, here by its velocity
// alone), and a CapsuleCollider's size.
namespace UnityEngine
{
    // A MonoBehaviour here only so that the frame loop moves it by its velocity, unless it is
    // kinematic; the stand-in gives it no fall of its own.
    public class Rigidbody : MonoBehaviour
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;

        public void AddForce(Vector3 force) => velocity += force / mass;

        private void FixedUpdate()
        {
            if (!isKinematic)
            {
                transform.position += velocity * Time.fixedDeltaTime;
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
        public float height = 2f;
    }
}
