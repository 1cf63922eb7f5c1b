/*
 * Wall node at an integer grid position that only MoveTo can change after construction.
 */
using UnityEngine;

namespace MeldeTia
{
    public class WallNode
    {
        public Vector3Int Position { get; private set; }

        public WallNode(Vector3Int position)
        {
            Position = position;
        }

        public void MoveTo(Vector3Int position)
        {
            Position = position;
        }
    }

}
