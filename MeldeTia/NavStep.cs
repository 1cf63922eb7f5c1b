using UnityEngine;

namespace MeldeTia
{
    /// <summary>A reachable neighbouring cell and the cost of stepping into it.</summary>
    public readonly struct NavStep
    {
        public readonly Vector3Int Cell;
        /// <summary>
        /// Already includes the diagonal factor and cell weight, or the floor spacing for stairs.
        /// </summary>
        public readonly float Cost;

        public NavStep(Vector3Int cell, float cost)
        {
            Cell = cell;
            Cost = cost;
        }
    }
}
