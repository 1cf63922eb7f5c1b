/*
 * Plain data for the road graph: nodes with position, optional tangent, width and flags, and
 * segments joining two nodes with a type index and a Straight flag that PathSpline uses to skip
 * curved handles.
 */
using UnityEngine;

namespace MeldeTia
{
    public class PathNode
    {
        public Vector3 Position;
        public bool HasTangent;
        public Vector3 Tangent;
        public float Width;
        public bool Locked;
        public bool AllowAttach;
        public bool SquareEnd;

        public bool NonNavigable;

        public PathNode(Vector3 position) { Position = position; }
    }

    public class PathSegment
    {
        public PathNode A;
        public PathNode B;
        public int TypeIndex;
        public bool Straight;

        public PathSegment(PathNode a, PathNode b, int typeIndex, bool straight)
        {
            A = a;
            B = b;
            TypeIndex = typeIndex;
            Straight = straight;
        }

        /// <summary>
        /// Returns null when the node is neither endpoint, which BakeTangent relies on to skip
        /// unrelated segments.
        /// </summary>
        public PathNode Other(PathNode node) => node == A ? B : node == B ? A : null;
        public bool Touches(PathNode node) => node == A || node == B;
    }
}
