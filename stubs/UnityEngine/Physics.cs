// Stand-in for Unity's physics: the world is one flat floor at y = 0, which rays and lines hit
// from above; gravity; and the collider part of an object.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (origin.y < 0f || dir.y >= 0f)
            {
                return false;
            }
            float distance = origin.y / -dir.y;
            if (distance > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit { point = new Vector3(origin.x + dir.x * distance, 0f, origin.z + dir.z * distance), normal = Vector3.up, distance = distance };
            return true;
        }

        // True when the line passes through the floor.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => (start.y < 0f) != (end.y < 0f);
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }
}
