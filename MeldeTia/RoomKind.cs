namespace MeldeTia
{
    /// <summary>
    /// Whether a walled area is a room or open ground.
    /// </summary>
    public enum RoomKind
    {
        // One room: the common case.
        Interior,

        // A courtyard: an area the level treats as outside.
        Courtyard,
    }
}
