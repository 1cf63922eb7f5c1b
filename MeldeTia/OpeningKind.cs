/*
 * Lists two opening kinds; Door is value zero, so it is the default.
 */
namespace MeldeTia
{
    public enum OpeningKind
    {
        Door,
        Window,
    }
}
