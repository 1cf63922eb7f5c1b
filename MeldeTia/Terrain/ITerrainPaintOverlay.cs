namespace MeldeTia.Terrain
{
    /// <summary>
    /// Manual texture paint as a layer over the procedural height/slope rules — the paint-side
    /// twin of <see cref="ITerrainHeightOverlay"/>.
    /// </summary>
    public interface ITerrainPaintOverlay
    {
        /// <summary>The texel's paint layer and weight 0..255, or false when nothing was painted
        /// there (then the procedural rules decide).</summary>
        bool TryGetPaint(float worldX, float worldZ, out byte layer, out byte weight);
    }
}
