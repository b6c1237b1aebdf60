// Stand-in for Unity's physics: rays, lines and swept spheres against one flat floor at y = 0,
// overlap and ray tests against the floor and the sphere colliders of the scene, gravity, the
// collider parts of an object, and renderers with their bounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct LayerMask
    {
        public int value;

        public static implicit operator int(LayerMask mask) => mask.value;

        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin;
        public Vector3 direction;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size / 2f;
        }

        public Vector3 center;
        public Vector3 extents;

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 low = new Vector3(Mathf.Min(min.x, bounds.min.x), Mathf.Min(min.y, bounds.min.y), Mathf.Min(min.z, bounds.min.z));
            Vector3 high = new Vector3(Mathf.Max(max.x, bounds.max.x), Mathf.Max(max.y, bounds.max.y), Mathf.Max(max.z, bounds.max.z));
            center = (low + high) / 2f;
            extents = (high - low) / 2f;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Unity's default gravity is (0, -9.81, 0); this stub starts at -20 on y.
        /// </summary>
        public static Vector3 gravity = new Vector3(0f, -20f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // Unlike Unity, which tests every collider on the masked layers, this stub's Raycast
            // only meets the floor, ignores layerMask and queryTriggerInteraction, and leaves
            // hitInfo.collider null.
            return SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        // The floor and the sphere colliders of the masked layers that the ray passes through.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            if (Raycast(ray.origin, ray.direction, out RaycastHit floorHit, maxDistance, layerMask, queryTriggerInteraction))
            {
                floorHit.collider = Floor;
                hits.Add(floorHit);
            }
            foreach (SphereCollider sphere in Spheres(layerMask, queryTriggerInteraction))
            {
                // The sphere's centre is its transform position and its radius is used unscaled,
                // whereas Unity applies the collider's centre offset and the object's scale.
                Vector3 toCenter = sphere.transform.position - ray.origin;
                float along = Vector3.Dot(toCenter, ray.direction);
                float inside = sphere.radius * sphere.radius - (toCenter - ray.direction * along).sqrMagnitude;
                float distance = along - Mathf.Sqrt(Mathf.Max(0f, inside));
                if (inside >= 0f && distance >= 0f && distance <= maxDistance)
                {
                    Vector3 point = ray.origin + ray.direction * distance;
                    hits.Add(new RaycastHit { point = point, normal = (point - sphere.transform.position).normalized, distance = distance, collider = sphere });
                }
            }
            return hits.ToArray();
        }

        // The sphere meets the floor when its centre comes down to its radius.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            direction = direction.normalized;
            float height = origin.y - radius;
            if (direction.y >= 0f || height < 0f || height / -direction.y > maxDistance)
            {
                return false;
            }
            hitInfo.distance = height / -direction.y;
            hitInfo.normal = Vector3.up;
            hitInfo.point = origin + direction * hitInfo.distance + Vector3.down * radius;
            return true;
        }

        // True when the line passes through the floor.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => (start.y < 0f) != (end.y < 0f);

        // The floor when the sphere reaches below it, and the sphere colliders of the masked layers
        // that it touches.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            IEnumerable<Collider> spheres = Spheres(layerMask, queryTriggerInteraction).Where(collider => (collider.transform.position - position).magnitude <= radius + collider.radius);
            return (position.y < radius ? spheres.Prepend(Floor) : spheres).ToArray();
        }

        // The way out for the first sphere, from the floor straight up, or from another sphere.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Vector3 offset = positionA - positionB;
            bool floor = colliderB == Floor;
            // Rotations are ignored and a capsule counts as a sphere of its radius, where Unity's
            // ComputePenetration uses the real shapes and rotations.
            distance = floor ? Radius(colliderA) - positionA.y : Radius(colliderA) + Radius(colliderB) - offset.magnitude;
            direction = floor || offset.sqrMagnitude == 0f ? Vector3.up : offset.normalized;
            return distance > 0f;
        }

        private static Collider floor;

        // The floor as a collider, made again after the scene is cleared.
        private static Collider Floor => floor ? floor : floor = new GameObject("Floor").AddComponent<Collider>();

        private static IEnumerable<SphereCollider> Spheres(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Object.FindObjectsOfType<SphereCollider>()
                .Where(collider => collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0 && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore));
        }

        private static float Radius(Collider collider) => collider is SphereCollider sphere ? sphere.radius : collider is CapsuleCollider capsule ? capsule.radius : 0f;
    }

    public class Collider : Behaviour
    {
        public bool isTrigger;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Renderer : Component
    {
        public bool enabled = true;

        /// <summary>
        /// Unity gives the world-space box of the mesh; this stub always gives a unit cube centred
        /// on the transform.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }
}
