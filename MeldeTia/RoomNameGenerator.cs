namespace MeldeTia
{
    /// <summary>
    /// Names for newly detected regions, numbered in the order they appear this session.
    /// </summary>
    public static class RoomNameGenerator
    {
        static int _count;

        public static string Next()
        {
            _count++;
            return "Room " + _count;
        }
    }
}
