/*
 * Holds the serializable terrain settings and turns them into derived sizes: resolution presets
 * are cast to integers, world and per-level node sizes follow from them, and world X/Z positions
 * map onto a square grid of edit-storage tiles centred on the origin. Sanitize clamps the authored
 * numbers in place, and the derived members read the fields as they stand, so they reflect the
 * clamped ranges only after it has run.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// All terrain tunables. Defaults build an 8 km square world with a
    /// 64×64 sample grid per node. Resolution is set by preset, and
    /// subdivision changes world size per node, never sample count per node.
    /// </summary>
    [Serializable]
    public class TerrainConfig
    {
        // ---------------------------------------------------------------
        //  World
        // ---------------------------------------------------------------
        [Header("World")]
        [Tooltip("Side length of the (square) world. R8192 = 8192 m (8 km). Bump Max Level alongside this to keep the finest node size constant.")]
        [SerializeField] private TerrainResolution worldSizePreset = TerrainResolution.R8192;
        /// <summary>
        /// Sanitize raises this to at least 1 m. The colour capture puts its overhead eye at
        /// maxHeight + 100 m and its far plane at maxHeight + 200 m, so it looks down from above
        /// the highest terrain.
        /// </summary>
        [Tooltip("Highest terrain altitude in metres. Heights are clamped to [0, maxHeight]; drives the collider scaling.")]
        public float maxHeight = 600f;

        /// <summary>
        /// This is one less than the preset's integer value, while the other presets are used
        /// as-is. NodeSize divides it by 2^level, with level clamped to [0, maxLevel]. For example,
        /// a worldSize of 8192 at level 8 gives 8192 / 256 = 32 m.
        /// </summary>
        public float worldSize => (int)worldSizePreset - 1;

        // ---------------------------------------------------------------
        //  Quadtree
        // ---------------------------------------------------------------
        [Header("Quadtree LOD")]
        [Tooltip("Deepest subdivision level. The finest node = worldSize / 2^maxLevel. 8 → 32 m nodes under the camera for an 8 km world.")]
        [Range(1, 12)] public int maxLevel = 8;
        /// <summary>
        /// Sanitize keeps this in [1, 8].
        /// </summary>
        [Tooltip("A node subdivides while the camera is within nodeSize × this. Larger = more aggressive subdivision (more, finer nodes, more draws); smaller = coarser but cheaper.")]
        public float splitFactor = 2f;
        /// <summary>
        /// The ground colour capture treats this as a sample count, so one grid cell spans 1 /
        /// (nodeResolution - 1) in UV. For example, 64 samples give 63 cells.
        /// </summary>
        [Tooltip("Height samples per node side, shared by the render mesh grid, the height texture and the collider. R64 = a 64×64 grid per node, at any size.")]
        [FormerlySerializedAs("nodeResolution")]
        [SerializeField] private TerrainResolution nodeResolutionPreset = TerrainResolution.R64;

        public int nodeResolution => (int)nodeResolutionPreset;

        /// <summary>
        /// Sanitize floors this at 0.
        /// </summary>
        [Tooltip("How far skirt vertices hang below a node edge, in metres. Hides cracks between nodes of different sizes; must exceed the worst height step there.")]
        public float skirtDepth = 8f;

        /// <summary>World-space side length of a node at a quadtree level — halves per level.</summary>
        public float NodeSize(int level) => worldSize / (1 << Mathf.Clamp(level, 0, maxLevel));

        // ---------------------------------------------------------------
        //  Streaming budgets
        // ---------------------------------------------------------------
        [Header("Streaming budgets")]
        [Tooltip("Max node height/paint textures filled per frame, so a moving camera spreads the cost.")]
        public int nodeBuildsPerFrame = 6;

        /// <summary>
        /// Sanitize clamps this to [1, 16] and nodeBuildsPerFrame to [1, 64], so neither budget can
        /// be zero or negative.
        /// </summary>
        [Tooltip("Max colliders baked per frame (the most expensive step).")]
        public int colliderBakesPerFrame = 1;

        // ---------------------------------------------------------------
        //  Colliders
        // ---------------------------------------------------------------
        [Header("Colliders")]
        [Tooltip("Bake physics colliders only for leaf nodes within this distance of the camera (metres).")]
        public float colliderRange = 300f;
        /// <summary>
        /// Sanitize floors this at 1 m and colliderRange at 0 m.
        /// </summary>
        [Tooltip("...and only for leaf nodes at most this large (metres). Keeps colliders fine + cheap.")]
        public float colliderMaxNodeSize = 80f;

        // ---------------------------------------------------------------
        //  Edit-data storage
        // ---------------------------------------------------------------
        [Header("Edit data (storage grid — independent of rendering)")]
        [Tooltip("Side length of one edit-data storage tile, in metres. worldSize / tileSize must be whole.")]
        public float tileSize = 256f;
        [Tooltip("Height-delta samples per edit tile. R256 over a 256 m tile = ~1 m sculpt detail.")]
        [FormerlySerializedAs("editResolution")]
        [SerializeField] private TerrainResolution editResolutionPreset = TerrainResolution.R256;

        /// <summary>Height-delta samples per edit tile (per side).</summary>
        public int editResolution => (int)editResolutionPreset;

        [Tooltip("Paint samples per edit tile. R512 over a 256 m tile = ~0.5 m paint detail.")]
        [FormerlySerializedAs("paintResolution")]
        [SerializeField] private TerrainResolution paintResolutionPreset = TerrainResolution.R512;

        /// <summary>Paint samples per edit tile (per side).</summary>
        public int paintResolution => (int)paintResolutionPreset;

        // ---------------------------------------------------------------
        //  Derived
        // ---------------------------------------------------------------

        public float WorldHalf => worldSize * 0.5f;

        /// <summary>Tiles along one axis of the storage grid (square world).</summary>
        public int TilesPerAxis => Mathf.Max(1, Mathf.RoundToInt(worldSize / tileSize));

        /// <summary>Tile index containing a world position (clamped to the grid).</summary>
        public Vector2Int WorldToTile(float worldX, float worldZ)
        {
            // Adding WorldHalf moves the centred world onto a grid that starts at 0. For example,
            // with worldSize 8192 and tileSize 256, worldX = -4096 gives tile 0, and worldX = 100
            // gives floor(4196 / 256) = 16.
            int tx = Mathf.FloorToInt((worldX + WorldHalf) / tileSize);
            int tz = Mathf.FloorToInt((worldZ + WorldHalf) / tileSize);
            // Positions past the far edge clamp to the outermost tile. For example, worldX = 4096
            // gives 32, which clamps to 31 because TilesPerAxis is 32. Positions past the near
            // edge clamp to 0.
            int last = TilesPerAxis - 1;
            return new Vector2Int(Mathf.Clamp(tx, 0, last), Mathf.Clamp(tz, 0, last));
        }

        /// <summary>World-space origin of a tile (its min X/Z corner).</summary>
        public Vector3 TileOrigin(Vector2Int tile) =>
            new Vector3(tile.x * tileSize - WorldHalf, 0, tile.y * tileSize - WorldHalf);

        /// <summary>Whether a tile index is inside the grid.</summary>
        public bool TileInBounds(Vector2Int tile)
        {
            // Unlike WorldToTile, this reports out-of-range indices instead of clamping them.
            int last = TilesPerAxis - 1;
            return tile.x >= 0 && tile.y >= 0 && tile.x <= last && tile.y <= last;
        }

        /// <summary>Clamp obviously-bad authored values.</summary>
        public void Sanitize()
        {
            // The [Range] attribute only limits the inspector slider, so maxLevel is clamped again
            // here to the same [1, 12].
            maxHeight = Mathf.Max(1f, maxHeight);
            maxLevel = Mathf.Clamp(maxLevel, 1, 12);
            splitFactor = Mathf.Clamp(splitFactor, 1f, 8f);
            skirtDepth = Mathf.Max(0f, skirtDepth);
            nodeBuildsPerFrame = Mathf.Clamp(nodeBuildsPerFrame, 1, 64);
            colliderBakesPerFrame = Mathf.Clamp(colliderBakesPerFrame, 1, 16);
            colliderRange = Mathf.Max(0f, colliderRange);
            colliderMaxNodeSize = Mathf.Max(1f, colliderMaxNodeSize);
            // A minimum of 1 m keeps the divisions in TilesPerAxis and WorldToTile finite. A size
            // that does not divide the world is still accepted: for example, 8192 / 300 rounds to
            // 27 tiles, and positions beyond them clamp to the last tile.
            tileSize = Mathf.Max(1f, tileSize);
        }
    }
}
