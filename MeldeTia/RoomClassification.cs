using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// The kind a region was given, keyed by where it is: RoomSystem matches it to the nearest region
    /// centre on the same floor when walls are rebuilt from a save.
    /// </summary>
    public readonly struct RoomClassification
    {
        public RoomClassification(Vector2 center, int floorY, RoomKind kind)
        {
            Center = center;
            FloorY = floorY;
            Kind = kind;
        }

        /// <summary>
        /// The region's centre in x and z.
        /// </summary>
        public Vector2 Center { get; }

        public int FloorY { get; }

        public RoomKind Kind { get; }
    }
}
