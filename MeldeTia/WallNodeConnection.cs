/*
 * Fixed pair of wall nodes; because nodes move via MoveTo, the connection's geometry follows them.
 */
using UnityEngine;

namespace MeldeTia
{
    public class WallNodeConnection
    {
        public WallNode NodeA { get; }
        public WallNode NodeB { get; }

        public WallNodeConnection(WallNode nodeA, WallNode nodeB)
        {
            NodeA = nodeA;
            NodeB = nodeB;
        }
    }

}
