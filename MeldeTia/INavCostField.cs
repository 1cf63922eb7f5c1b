using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Optional per-cell weighting, letting some cells cost more to enter
    /// without changing the pathfinder itself.
    /// </summary>
    public interface INavCostField
    {
        /// <summary>Weight applied to the cost of entering this cell.</summary>
        float CellWeight(int x, int z);
    }


    public interface INavGraph
    {
        /// <summary>
        /// Immutable view of the current layout, safe to hand off to a background
        /// pathfinding job while the main thread keeps editing. Implementations
        /// rebuild this lazily only when geometry has actually changed.
        /// </summary>
        INavSnapshot Snapshot();
    }

}
