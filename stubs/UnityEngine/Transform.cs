// Stand-in for Unity's Transform: a position (which follows the parent's) and rotation, and the
// parent and children that make up a game object's hierarchy.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        private Vector3 offset;

        // A child keeps its offset from its parent, so it moves along with it (its rotation stays
        // its own).
        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.position + offset : offset;
            set => offset = parentTransform != null ? value - parentTransform.position : value;
        }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 world = position;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                position = world;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        internal IEnumerable<Transform> SelfAndDescendants() => new[] { this }.Concat(children.ToList().SelectMany(child => child.SelfAndDescendants()));
    }
}
