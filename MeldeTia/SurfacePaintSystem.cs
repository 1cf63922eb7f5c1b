/*
 * Stores one paint entry per grid cell. Revision counts only real changes, so views can rebuild
 * just when something differs. PaintFloor overwrites a cell, ClearFloor and Clear remove entries,
 * and FloorCells and TryGetFloor read them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    // Painted floor cells keyed by grid cell; Revision changes only when a cell actually changes.
    public class SurfacePaintSystem
    {
        private readonly Dictionary<Vector3Int, PaintedFloor> _floor = new Dictionary<Vector3Int, PaintedFloor>();

        public IReadOnlyDictionary<Vector3Int, PaintedFloor> FloorCells => _floor;
        public int Revision { get; private set; }

        public void PaintFloor(Vector3Int cell, int styleIndex, Color color)
        {
            // Repainting a cell with the same style and colour is a no-op and leaves Revision
            // unchanged.
            if (_floor.TryGetValue(cell, out PaintedFloor current)
                && current.StyleIndex == styleIndex && current.Color == color) return;

            _floor[cell] = new PaintedFloor(styleIndex, color);
            Revision++;
        }

        public void ClearFloor(Vector3Int cell)
        {
            // Clearing an unpainted cell does not count as a change.
            if (!_floor.Remove(cell)) return;
            Revision++;
        }

        public void Clear()
        {
            if (_floor.Count == 0) return;
            _floor.Clear();
            Revision++;
        }

        public bool TryGetFloor(Vector3Int cell, out PaintedFloor painted) => _floor.TryGetValue(cell, out painted);

        /// <summary>
        /// Being a struct, the PaintedFloor values handed out by TryGetFloor are copies, so editing
        /// one does not alter the stored cell.
        /// </summary>
        public struct PaintedFloor
        {
            public int StyleIndex;
            public Color Color;

            public PaintedFloor(int styleIndex, Color color)
            {
                StyleIndex = styleIndex;
                Color = color;
            }
        }
    }
}
