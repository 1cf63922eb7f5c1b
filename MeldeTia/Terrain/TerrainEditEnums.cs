namespace MeldeTia.Terrain
{
    /// <summary>How a sculpt stroke shapes the height under the brush.</summary>
    public enum SculptMode { Raise, Lower, Smooth, Flatten }

    /// <summary>
    /// Edit-map resolution per node (vertices per side).
    /// </summary>
    public enum TerrainResolution
    {
        R32 = 33, R64 = 65, R128 = 129, R256 = 257, R512 = 513,
        R1024 = 1025, R2048 = 2049, R4096 = 4097, R8192 = 8193
    }
}
