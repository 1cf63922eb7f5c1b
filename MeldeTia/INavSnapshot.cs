using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// A frozen view of a building's walkable space at one moment,
    /// shared with background pathfinding jobs.
    /// Cells are (x, y, z) with y = floor level index, not world units.
    /// </summary>
    public interface INavSnapshot
    {
        /// <summary>
        /// Coordinates are in cells, not world units; y is the level index.
        /// </summary>
        bool IsWalkable(Vector3Int cell);
        /// <summary>Collects walkable neighbours of <paramref name="cell"/> with their step cost.</summary>
        void GetNeighbours(Vector3Int cell, List<NavStep> result);
        /// <summary>Estimated cost between two cells, used by A*.</summary>
        float Heuristic(Vector3Int from, Vector3Int to);
        /// <summary>
        /// Unused by Pathfinder.
        /// </summary>
        bool LineOfSight(Vector3Int from, Vector3Int to);
        /// <summary>
        /// Used to map both ends of a world-space request onto the same snapshot that is searched.
        /// </summary>
        Vector3Int WorldToCell(Vector3 world);
        Vector3 CellToWorld(Vector3Int cell);
    }
}
