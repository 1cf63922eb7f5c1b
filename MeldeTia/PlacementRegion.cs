/*
 * Lists three placement regions; Both is value zero, so it is the default.
 */
namespace MeldeTia
{
    public enum PlacementRegion
    {
        Both,
        Inside,
        Outside,
    }
}
