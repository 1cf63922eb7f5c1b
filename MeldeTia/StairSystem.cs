using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    // Stairs live outside the node graph. This system owns their existence; Revision changes
    // on every addition or removal so views know when to rebuild.
    public class StairSystem
    {
        private readonly List<Stair> _stairs = new List<Stair>();

        public IReadOnlyList<Stair> Stairs => _stairs;
        public int Revision { get; private set; }

        /// <summary>
        /// Null is ignored without a revision change; the same stair can be added twice.
        /// </summary>
        public void Add(Stair stair)
        {
            if (stair == null) return;
            _stairs.Add(stair);
            Revision++;
        }

        public void Remove(Stair stair)
        {
            // Revision changes only when the stair was actually in the list.
            if (stair == null || !_stairs.Remove(stair)) return;
            Revision++;
        }

        public void Clear()
        {
            // Clearing an empty list leaves Revision unchanged, so views do not rebuild.
            if (_stairs.Count == 0) return;
            _stairs.Clear();
            Revision++;
        }

        /// <summary>
        /// Returns the first stair on that lower cell, or null.
        /// </summary>
        public Stair FindAt(Vector3Int lowerCell)
        {
            foreach (Stair stair in _stairs)
            {
                if (stair.LowerCell == lowerCell) return stair;
            }

            return null;
        }
    }
}
