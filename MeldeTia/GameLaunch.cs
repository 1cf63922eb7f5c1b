/*
 * Static launch state: a continue-or-new-game intent and a studio name.
 */
namespace MeldeTia
{
    public static class GameLaunch
    {
        public enum Intent { Continue, NewGame }
        public static Intent NextIntent = Intent.Continue;
        public static string StudioName = string.Empty;
    }
}
