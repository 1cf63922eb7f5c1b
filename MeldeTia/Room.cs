using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One region the walls enclose: its loop of wall nodes, counter-clockwise in x/z, the loops of the
    /// regions nested inside it, and the kind the user gave it. RoomSystem keeps the record across
    /// rebuilds, so the name given at creation never changes.
    /// </summary>
    public class Room
    {
        static readonly IReadOnlyList<IReadOnlyList<WallNode>> NoHoles = new List<IReadOnlyList<WallNode>>();

        /// <summary>
        /// The loop's distinct nodes; a face walk can pass a node twice where a wall dangles inside.
        /// </summary>
        readonly HashSet<WallNode> _nodes = new HashSet<WallNode>();
        List<WallNode> _loop;
        IReadOnlyList<IReadOnlyList<WallNode>> _holes = NoHoles;

        public Room(string name, List<WallNode> loop)
        {
            Name = name;
            UpdateLoop(loop);
        }

        public string Name { get; }

        public IReadOnlyList<WallNode> Loop => _loop;

        /// <summary>
        /// Empty, never null, when nothing is nested inside.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<WallNode>> Holes => _holes;

        /// <summary>
        /// Read live, so it follows nodes that move; y is the floor of the loop.
        /// </summary>
        public Vector3 Center => RoomGeometry.Centroid(_loop);

        public RoomKind Kind { get; private set; }

        /// <summary>
        /// False while the region waits for the user to call it interior or courtyard.
        /// </summary>
        public bool Classified { get; private set; }

        public int NodeCount => _nodes.Count;

        public void Classify(RoomKind kind)
        {
            Kind = kind;
            Classified = true;
        }

        public void MarkPending()
        {
            Classified = false;
        }

        public void UpdateLoop(List<WallNode> loop)
        {
            _loop = loop;
            _nodes.Clear();
            _nodes.UnionWith(loop);
        }

        public void SetHoles(List<IReadOnlyList<WallNode>> holes)
        {
            _holes = holes ?? NoHoles;
        }

        public bool Contains(WallNode node)
        {
            return _nodes.Contains(node);
        }
    }
}
