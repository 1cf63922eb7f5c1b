/*
 * Lists three colour modes; Fixed is value zero, so it is the default.
 */
namespace MeldeTia
{
    public enum SurfaceColorMode
    {
        Fixed,
        Swatches,
        FreeColor,
    }
}
