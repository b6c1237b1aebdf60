// Stand-in for Unity's physics: gravity, and casts against the stand-in stage's one flat floor at
// y = 0.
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

    public static class Physics
    {
        // The gravity the game's bodies fall with.
        public static Vector3 gravity { get; set; } = new Vector3(0f, -30f, 0f);

        // A sphere swept along the direction hits the floor once its bottom reaches y = 0.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            if (dir.y >= 0f || origin.y < radius)
            {
                return false;
            }
            float distance = (origin.y - radius) / -dir.y;
            if (distance > maxDistance)
            {
                return false;
            }
            hitInfo = new RaycastHit { point = origin + dir * distance + Vector3.down * radius, normal = Vector3.up, distance = distance };
            return true;
        }
    }
}
