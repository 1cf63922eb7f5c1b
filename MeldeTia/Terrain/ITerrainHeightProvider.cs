/*
 * Samples terrain height at world XZ; PlayableAreaHeightSource wraps one implementation.
 */
namespace MeldeTia.Terrain
{
    public interface ITerrainHeightProvider
    {
        float SampleHeight(float worldX, float worldZ);
    }
}
