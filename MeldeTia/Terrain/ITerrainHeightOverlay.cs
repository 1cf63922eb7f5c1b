namespace MeldeTia.Terrain
{
    /// <summary>
    /// Optional sculpt edits layered on top of the base terrain height.
    /// </summary>
    public interface ITerrainHeightOverlay
    {
        /// <summary>Height at world XZ with the edit applied, or false when nothing is edited
        /// there.</summary>
        bool TryGetHeight(float worldX, float worldZ, float baseHeight, out float height);

        /// <summary>The edit's height without a base height, or false without an edit.</summary>
        bool TryGetHeightNoBase(float worldX, float worldZ, out float height);
    }
}
