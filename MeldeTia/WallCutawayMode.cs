/*
 * Lists three cutaway modes; Full is value zero, so it is the default.
 */
namespace MeldeTia
{
    public enum WallCutawayMode
    {
        Full,
        Low,
        Angle,
    }
}
