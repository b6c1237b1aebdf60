// Stand-in for Unity's physics parts that the mod reads: a Rigidbody's velocity and a
// CapsuleCollider's size.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    public class CapsuleCollider : Component
    {
        public float radius = 0.5f;
        public float height = 2f;
    }
}
