// Stand-in for Unity's physics parts that the mod reads: a Rigidbody's velocity, mass, gravity and
// kinematic flag (with Unity's defaults: it falls, and physics moves it), and a CapsuleCollider's
// size.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
    }

    public class CapsuleCollider : Component
    {
        public float radius = 0.5f;
        public float height = 2f;
    }
}
