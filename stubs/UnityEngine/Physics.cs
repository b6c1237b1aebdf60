// Stand-in for Unity's physics: rays, lines and sphere casts against one flat floor at y = 0, overlap
// tests against the sphere colliders of the scene, rigidbodies that move by their velocity (and
// fall when they use gravity) and stop on the floor, and renderers with their bounds.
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
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        // The floor is the one thing a ray can hit.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(ray.origin, ray.direction, out RaycastHit hit, maxDistance, layerMask, queryTriggerInteraction) ? new[] { hit } : new RaycastHit[0];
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

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Object.FindObjectsOfType<SphereCollider>()
                .Where(collider => collider.enabled && (layerMask & (1 << collider.gameObject.layer)) != 0 && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore))
                .Where(collider => (collider.transform.position - position).magnitude <= radius + collider.radius)
                .ToArray<Collider>();
        }

        // Two spheres: the way out for the first and how far it has to go.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Vector3 offset = positionA - positionB;
            distance = Radius(colliderA) + Radius(colliderB) - offset.magnitude;
            direction = offset.sqrMagnitude > 0f ? offset.normalized : Vector3.up;
            return distance > 0f;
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

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f;
    }

    // A MonoBehaviour here only so that the frame loop moves it.
    public class Rigidbody : MonoBehaviour
    {
        public Vector3 velocity;
        public bool useGravity = true;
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

    public class Renderer : Component
    {
        public bool enabled = true;

        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }
}
