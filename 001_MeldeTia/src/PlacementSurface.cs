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
    }
}
