/*
 * Maps a rectangular XZ area onto a grid of square chunks, converting world positions to chunk
 * indices and chunk indices back to world-space corners and centres. FromArea sizes the grid from
 * a GameAreaSystem's extent. A default value has zero chunk size, so IsValid is false and every
 * TryWorldToChunk call fails.
 */
using UnityEngine;

namespace MeldeTia.GameArea
{
    public readonly struct AreaGrid
    {
        /// <summary>
        /// Four orthogonal offsets with no diagonals, used to find the chunks that share an edge
        /// with a given chunk.
        /// </summary>
        public static readonly Vector2Int[] Neighbours = {
            new(1, 0), new(-1, 0), new(0, 1), new(0, -1)
        };

        public readonly float MinX, MinZ, ChunkSize;
        public readonly int Cols, Rows;

        public AreaGrid(float minX, float minZ, float chunkSize, int cols, int rows)
        {
            MinX = minX; MinZ = minZ; ChunkSize = chunkSize; Cols = cols; Rows = rows;
        }

        public bool IsValid => ChunkSize > 0f && Cols > 0 && Rows > 0;
        public float MaxX => MinX + Cols * ChunkSize;
        public float MaxZ => MinZ + Rows * ChunkSize;

        public static AreaGrid FromArea(GameAreaSystem area, float chunkSize)
        {
            if (area == null || chunkSize <= 0f) return default;
            // Rounding lets the grid differ slightly from the area, e.g. width 26 with chunk size
            // 10 gives 3 columns, so MaxX lies 4 beyond the area; Max keeps at least one column
            // for tiny areas.
            int cols = Mathf.Max(1, Mathf.RoundToInt(area.Size.x / chunkSize));
            int rows = Mathf.Max(1, Mathf.RoundToInt(area.Size.y / chunkSize));
            return new AreaGrid(area.MinX, area.MinZ, chunkSize, cols, rows);
        }

        public bool Contains(Vector2Int c) => c.x >= 0 && c.x < Cols && c.y >= 0 && c.y < Rows;

        public bool TryWorldToChunk(float x, float z, out Vector2Int c)
        {
            c = default;
            if (!IsValid) return false;
            // FloorToInt sends points before MinX to negative indices, e.g. MinX 0, size 10, x
            // -0.5 gives -1, which Contains rejects while c still holds it.
            int ci = Mathf.FloorToInt((x - MinX) / ChunkSize);
            int cj = Mathf.FloorToInt((z - MinZ) / ChunkSize);
            c = new Vector2Int(ci, cj);
            return Contains(c);
        }

        /// <summary>
        /// World-space corners. Flat — no height sampling; this is XZ geometry only.
        /// </summary>
        public Vector2 CellMin(Vector2Int c) => new(MinX + c.x * ChunkSize, MinZ + c.y * ChunkSize);
        public Vector2 CellMax(Vector2Int c) => new(MinX + (c.x + 1) * ChunkSize, MinZ + (c.y + 1) * ChunkSize);
        public Vector2 CellCenter(Vector2Int c) => new(MinX + (c.x + 0.5f) * ChunkSize, MinZ + (c.y + 0.5f) * ChunkSize);
        /// <summary>
        /// i and j index grid lines, not cells, so they run from 0 to Cols and from 0 to Rows
        /// inclusive.
        /// </summary>
        public Vector2 CornerWorld(int i, int j) => new(MinX + i * ChunkSize, MinZ + j * ChunkSize);
    }
}
