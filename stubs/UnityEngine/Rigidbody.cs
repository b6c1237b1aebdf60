// Stand-in for Unity's physics parts that the mod reads: a Rigidbody's velocity, mass and
// kinematic flag, and a CapsuleCollider's size.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool isKinematic;
    }

    public class CapsuleCollider : Component
    {
        public float radius = 0.5f;
        public float height = 2f;
    }
}
