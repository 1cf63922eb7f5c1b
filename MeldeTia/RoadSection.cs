namespace MeldeTia
{
    /// <summary>Which mesh bucket a piece of road geometry belongs to.</summary>
    public enum PathBucket
    {
        /// <summary>
        /// Explicit values keep the numbering stable if members are reordered.
        /// </summary>
        Surface = 0,
        Curb = 1,
    }

    /// <summary>Direction a generated face points.</summary>
    public enum PathNormal
    {
        Up = 0,
        Outward = 1,
        Inward = 2,
    }

    /// <summary>Identifies a submesh: a path type plus its bucket.</summary>
    public struct PathSubmesh
    {
        public int Type;
        public PathBucket Bucket;
    }

    /// <summary>How a road's surface is shown: as a mesh, as terrain paint, or both.</summary>
    public enum PathSurfaceMode
    {
        /// <summary>
        /// Values are fixed explicitly so stored settings keep their meaning.
        /// </summary>
        Mesh = 0,
        Paint = 1,
        Both = 2,
    }
}
