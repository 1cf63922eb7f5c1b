namespace MeldeTia.Terrain
{
    /// <summary>A height provider that returns zero everywhere (a flat plane).</summary>
    public sealed class FlatHeightSource : ITerrainHeightProvider
    {
        /// <summary>
        /// Inputs are ignored, so results never depend on position or on NaN inputs.
        /// </summary>
        public float SampleHeight(float worldX, float worldZ)
        {
            return 0f;
        }
    }
}
