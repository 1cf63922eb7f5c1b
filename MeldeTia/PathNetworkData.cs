/*
 * Converts a path network to and from flat, serializable lists and back. Pack stores nodes in the
 * network's list order and records each segment's endpoints as indices into that list. ApplyTo
 * clears the network inside one bulk batch, recreates the nodes in the same order so those indices
 * map back through an array, and re-adds the segments. It then bakes the splines and closes the
 * batch. The catalog is optional in both directions; without it, only the raw type index is stored
 * and used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Serializable snapshot of a <see cref="PathNetwork"/>. Splines aren't snapshotted: they're pure
    /// geometry, rebaked on load via <see cref="PathSpline.BakeAll"/>.
    /// </summary>
    [Serializable]
    public class PathNetworkData
    {
        [Serializable]
        public struct NodeData
        {
            public Vector3 position;
            public bool hasTangent;
            public Vector3 tangent;
            public float width;
            public bool locked;
            public bool allowAttach;
            public bool nonNavigable;
            public bool squareEnd;
        }

        [Serializable]
        public struct SegmentData
        {
            /// <summary>
            /// Positions in nodes; ApplyTo turns an index outside that list into a null endpoint,
            /// so that segment is dropped.
            /// </summary>
            public int a, b;            // indices into nodes
            public int typeIndex;
            public string typeId;       // type's id in the catalog — survives catalog reordering
            public bool straight;
        }

        public List<NodeData> nodes = new List<NodeData>();
        public List<SegmentData> segments = new List<SegmentData>();

        /// <summary>Capture the live network into this snapshot.</summary>
        public void Pack(PathNetwork net, PathCatalog catalog)
        {
            nodes.Clear();
            segments.Clear();
            if (net == null) return;
            // Maps each live node to its position in the nodes list, which is what segment entries
            // store.
            var index = new Dictionary<PathNode, int>();
            var liveNodes = net.Nodes;
            for (int i = 0; i < liveNodes.Count; i++)
            {
                index[liveNodes[i]] = i;
                nodes.Add(new NodeData
                {
                    position = liveNodes[i].Position,
                    hasTangent = liveNodes[i].HasTangent,
                    tangent = liveNodes[i].Tangent,
                    width = liveNodes[i].Width,
                    locked = liveNodes[i].Locked,
                    allowAttach = liveNodes[i].AllowAttach,
                    nonNavigable = liveNodes[i].NonNavigable,
                    squareEnd = liveNodes[i].SquareEnd,
                });
            }

            // Runs after every node is indexed, so both endpoints can be looked up.
            foreach (var s in net.Segments)
                segments.Add(new SegmentData
                {
                    a = index[s.A],
                    b = index[s.B],
                    typeIndex = s.TypeIndex,
                    typeId = catalog != null ? catalog.GetId(s.TypeIndex) : null,
                    straight = s.Straight,
                });
        }

        /// <summary>Rebuild the live network from this snapshot. The splines are baked before the bulk
        /// batch closes, so the change notification fired at its end already sees baked curves.</summary>
        public void ApplyTo(PathNetwork net, PathCatalog catalog)
        {
            if (net == null) return;
            // Suppresses dirty rects for all the adds below. If a caller already opened a batch,
            // the notification waits for that outer EndBulk.
            net.BeginBulk();    // no per-edit dirty rects; EndBulk notifies once
            // Clear calls NotifyChanged, which empties the dirty log and bumps Revision even
            // inside the batch.
            net.Clear();
            var nodeMap = new PathNode[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = net.AddNode(nodes[i].position);
                n.HasTangent = nodes[i].hasTangent;
                n.Tangent = nodes[i].tangent;
                n.Width = nodes[i].width;
                n.Locked = nodes[i].locked;
                n.AllowAttach = nodes[i].allowAttach;
                n.NonNavigable = nodes[i].nonNavigable;
                n.SquareEnd = nodes[i].squareEnd;
                nodeMap[i] = n;
            }
            foreach (var sg in segments)
            {
                var a = sg.a >= 0 && sg.a < nodeMap.Length ? nodeMap[sg.a] : null;
                var b = sg.b >= 0 && sg.b < nodeMap.Length ? nodeMap[sg.b] : null;
                int typeIndex = sg.typeIndex;
                // The stored id wins over the stored index when the catalog still knows it. For
                // example, a type saved at index 3 whose id now sits at 5 loads as 5. An unknown
                // id keeps 3.
                if (catalog != null && !string.IsNullOrEmpty(sg.typeId))
                {
                    int resolved = catalog.IndexOf(sg.typeId);
                    if (resolved >= 0) typeIndex = resolved;
                }
                // AddSegment returns null and adds nothing for a null endpoint, a self-loop or a
                // duplicate pair, so such entries are skipped.
                net.AddSegment(a, b, typeIndex, sg.straight);
            }
            PathSpline.BakeAll(net);
            net.EndBulk();
        }
    }
}
