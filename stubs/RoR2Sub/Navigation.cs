// Stand-in for the game's navigation (RoR2.Navigation: NodeGraph, NodeIndex, NodeFlags, MapNodeGroup.GraphType):
// a node graph holding node positions and flags, searched by distance. The empty world has no nodes.
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RoR2.Navigation
{
    [System.Flags]
    public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoCharacterSpawn = 4, NoChestSpawn = 8, NoShrineSpawn = 16 }

    public partial struct NodeIndex
    {
        public int nodeIndex;
        public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
    }

    public partial class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail }
    }

    public partial class NodeGraph : ScriptableObject
    {
        public partial struct Node
        {
            public Vector3 position;
            public NodeFlags flags;
            public HullMask forbiddenHulls;
        }

        public Node[] nodes = new Node[0];

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            if (nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length)
            {
                position = nodes[nodeIndex.nodeIndex].position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        // Nodes between minRange and maxRange of the position whose hulls are all allowed there.
        public List<NodeIndex> FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask)
        {
            var found = new List<NodeIndex>();
            float min2 = minRange * minRange, max2 = maxRange * maxRange;
            for (int i = 0; i < nodes.Length; i++)
            {
                if ((nodes[i].forbiddenHulls & hullMask) != 0) continue;
                float d2 = (nodes[i].position - position).sqrMagnitude;
                if (d2 >= min2 && d2 <= max2) found.Add(new NodeIndex(i));
            }
            return found;
        }
    }
}
