// Stand-in for the game's navigation: the scene's node graphs (ground and air) that spawns and
// moves are placed on. The stand-in stage is one flat floor at y = 0, so the ground graph is a
// square grid of nodes on it and the air graph the same grid higher up; every node fits every hull.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }

        private readonly Navigation.NodeGraph groundNodes = new Navigation.NodeGraph(0f);
        private readonly Navigation.NodeGraph airNodes = new Navigation.NodeGraph(10f);

        private void Awake() => instance = this;

        public Navigation.NodeGraph GetNodeGraph(Navigation.MapNodeGroup.GraphType nodeGraphType) => nodeGraphType == Navigation.MapNodeGroup.GraphType.Ground ? groundNodes : nodeGraphType == Navigation.MapNodeGroup.GraphType.Air ? airNodes : null;
    }
}

namespace RoR2.Navigation
{
    public class NodeGraph
    {
        public struct NodeIndex
        {
            public int nodeIndex;

            public NodeIndex(int nodeIndex)
            {
                this.nodeIndex = nodeIndex;
            }
        }

        private const float Spacing = 4f;
        private const int HalfWidth = 50;

        private readonly List<Vector3> nodes = new List<Vector3>();

        public NodeGraph(float height)
        {
            for (int x = -HalfWidth; x <= HalfWidth; x++)
            {
                for (int z = -HalfWidth; z <= HalfWidth; z++)
                {
                    nodes.Add(new Vector3(x * Spacing, height, z * Spacing));
                }
            }
        }

        // The nodes between the two ranges from the position; here no node has flags and each
        // fits every hull.
        public List<NodeIndex> FindNodesInRangeWithFlagConditions(Vector3 position, float minRange, float maxRange, HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            var found = new List<NodeIndex>();
            if (requiredFlags != NodeFlags.None)
            {
                return found;
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                float sqrDistance = (nodes[i] - position).sqrMagnitude;
                if (sqrDistance >= minRange * minRange && sqrDistance <= maxRange * maxRange)
                {
                    found.Add(new NodeIndex(i));
                }
            }
            return found;
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            bool valid = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Count;
            position = valid ? nodes[nodeIndex.nodeIndex] : Vector3.zero;
            return valid;
        }
    }
}
