// Stand-in for Unity's physics: the world is one flat floor at y = 0, which rays, lines and swept
// spheres meet; gravity; and the collider part of an object.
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
        public float distance;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -20f, 0f);

        // A sphere swept along the direction hits the floor once its bottom reaches y = 0.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => Raycast(origin + Vector3.down * radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // Only a ray that starts on or above the floor and heads down can reach it.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            if (origin.y < 0f || unit.y >= 0f || origin.y / -unit.y > maxDistance)
            {
                return false;
            }
            hitInfo.distance = origin.y / -unit.y;
            hitInfo.point = origin + unit * hitInfo.distance;
            return true;
        }

        // A line is blocked when it passes through the floor.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) => (start.y < 0f) != (end.y < 0f);
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }
}
