namespace MeldeTia
{
    /// <summary>
    /// Which surface an object is placed against.
    /// </summary>
    public enum PlacementSurface
    {
        Floor,
        Wall,
        Ceiling,
        /// <summary>
        /// Stands on the floor like a floor item, but only wholly inside a room.
        /// </summary>
        Room,
    }
}
