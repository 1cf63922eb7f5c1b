using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// One terrain chunk: its level, grid coord, world origin and size, its height, normal and
    /// paint textures, its collider and its grass buffers.
    /// </summary>
    public class TerrainChunk
    {
        public readonly int Level;
        public readonly Vector2Int Coord;              // chunk position in level grid
        public readonly Vector3 WorldOrigin;
        public readonly float Size;

        public Texture2D HeightTexture;
        public Texture2D NormalTexture;

        // Paint (splat) texture: layer index and weight per texel. It stays null while the chunk has no paint.
        public Texture2D PaintTexture;

        public GameObject Collider;
        public GraphicsBuffer GrassInstances;
        public GraphicsBuffer GrassArgs;
        public int GrassCapacity;
        public bool GrassReady;
        public int GrassGen;

        // World-space bounds: the chunk's square in XZ, and heights from 0 to maxHeight.
        public Bounds WorldBounds;

        public int LastSeenFrame;

        public bool HasGrass => GrassInstances != null;
        public bool HasCollider => Collider != null;
        public bool HeightReady => HeightTexture != null;

        public TerrainChunk(int level, Vector2Int coord, Vector3 worldOrigin, float size, float maxHeight)
        {
            Level = level;
            Coord = coord;
            WorldOrigin = worldOrigin;
            Size = size;
            // The centre sits at half size in XZ and at half maxHeight in Y.
            WorldBounds = new Bounds(worldOrigin + new Vector3(size * 0.5f, maxHeight * 0.5f, size * 0.5f),
                                     new Vector3(size, maxHeight, size));
        }

        public Vector3 CenterXZ => WorldOrigin + new Vector3(Size * 0.5f, 0f, Size * 0.5f);
    }
}
