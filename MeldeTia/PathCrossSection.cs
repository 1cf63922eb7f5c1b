namespace MeldeTia
{
    /// <summary>
    /// The curb a path type stands in: only a meshed type whose curb has both a width and a height
    /// has one; every other type reads 0 for both, which the mesh builder takes as no curb.
    /// </summary>
    public static class PathCrossSection
    {
        public static float CurbWidth(PathType type) => HasCurb(type) ? type.curbWidth : 0f;

        public static float CurbHeight(PathType type) => HasCurb(type) ? type.curbHeight : 0f;

        static bool HasCurb(PathType type)
            => type != null && type.WantsMesh && type.curbWidth > 0.001f && type.curbHeight > 0.001f;
    }
}
