/*
 * Combines a base height provider with the edit data's per-tile delta grids, then lets an optional
 * overlay override the result. SampleHeight calls SampleBase, which finds the tile under the
 * point, reads its delta grid and interpolates it between the four nearest samples. SampleBase
 * stays public so callers can read edited heights without the overlay. The overlay is handed the
 * already edited height and decides whether to replace it.
 */
using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Height provider that adds the edit data's per-tile height deltas to a base source. The
    /// deltas are sampled bilinearly. An optional height overlay may replace the result.
    /// </summary>
    public class EditableHeightSource : ITerrainHeightProvider
    {
        readonly ITerrainHeightProvider _base;
        readonly TerrainEditData _data;
        readonly TerrainConfig _config;

        /// <summary>
        /// Public and assignable at any time. While it is null, SampleHeight returns the same value
        /// as SampleBase.
        /// </summary>
        public ITerrainHeightOverlay HeightOverlay;

        public EditableHeightSource(ITerrainHeightProvider baseSource, TerrainEditData data, TerrainConfig config)
        {
            _base = baseSource;
            _data = data;
            _config = config;
        }

        public ITerrainHeightProvider Base => _base;
        public TerrainEditData Data => _data;

        public float SampleHeight(float worldX, float worldZ)
        {
            float height = SampleBase(worldX, worldZ);
            if (HeightOverlay != null && HeightOverlay.TryGetHeight(worldX, worldZ, height, out var overlaid))
                return overlaid;
            return height;
        }

        // Base height plus the edit delta, without the overlay.
        public float SampleBase(float worldX, float worldZ)
        {
            float height = _base.SampleHeight(worldX, worldZ);
            if (_data == null) return height;
            var coord = _config.WorldToTile(worldX, worldZ);
            // A tile with no entry, or with no heightDelta array, adds nothing, so unedited ground
            // keeps its base height.
            if (!_data.TryGet(coord, out var chunk) || chunk.heightDelta == null) return height;
            return height + SampleDelta(chunk.heightDelta, _data.Resolution, coord, worldX, worldZ);
        }

        float SampleDelta(float[] delta, int res, Vector2Int coord, float worldX, float worldZ)
        {
            // A grid smaller than 2 has no spacing, and a length other than res*res cannot be
            // indexed safely, so both add a zero delta.
            if (res < 2 || delta.Length != res * res) return 0f;
            var origin = _config.TileOrigin(coord);
            // Maps the point into grid units. With res 5 and tileSize 10, a point 3 m past the
            // origin gives 0.3*4 = 1.2, so x0 is 1, x1 is 2 and tx is 0.2.
            float fx = Mathf.Clamp01((worldX - origin.x) / _config.tileSize) * (res - 1);
            float fz = Mathf.Clamp01((worldZ - origin.z) / _config.tileSize) * (res - 1);
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, res - 1);
            // On the far edge fx equals res-1, so x1 clamps to x0 and tx is 0, which keeps every
            // index in range.
            int x1 = Mathf.Min(x0 + 1, res - 1);
            int z1 = Mathf.Min(z0 + 1, res - 1);
            float tx = fx - x0;
            float tz = fz - z0;
            float h00 = delta[z0 * res + x0];
            float h10 = delta[z0 * res + x1];
            float h01 = delta[z1 * res + x0];
            float h11 = delta[z1 * res + x1];
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), tz);
        }
    }
}
