using System.Threading.Tasks;
using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// CPU build and update of a chunk's paint (splat) texture. Each texel holds the layer index
    /// (R) and the weight (G). Values come from the paint overlay, or else from the persisted
    /// edit data. Black means no paint.
    /// </summary>
    public static class ChunkPaintTexture
    {
        const int MaxPaintTextureRes = 257;

        /// <summary>
        /// Rewrites the texels of the chunk's paint texture that the box touches, widened by one
        /// texel. A chunk without a texture gets one, filled whole.
        /// </summary>
        public static void Refresh(TerrainChunk chunk, TerrainConfig config, TerrainEditData data, ITerrainPaintOverlay overlay,
                                   float minX, float minZ, float maxX, float maxZ)
        {
            if (chunk.PaintTexture == null)
            {
                int size = PaintTextureResolution(config, chunk.Size);
                chunk.PaintTexture = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
                {
                    name = "TerrainPaint", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point, hideFlags = HideFlags.DontSave,
                };
                minX = minZ = float.NegativeInfinity;
                maxX = maxZ = float.PositiveInfinity;
            }

            int res = chunk.PaintTexture.width;
            float step = chunk.Size / (res - 1);
            float ox = chunk.WorldOrigin.x, oz = chunk.WorldOrigin.z;
            // The box is cut to the chunk first, so an endless box means the whole chunk.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(minX, ox) - ox) / step) - 1, 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Min(maxX, ox + chunk.Size) - ox) / step) + 1, 0, res - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt((Mathf.Max(minZ, oz) - oz) / step) - 1, 0, res - 1);
            int z1 = Mathf.Clamp(Mathf.CeilToInt((Mathf.Min(maxZ, oz + chunk.Size) - oz) / step) + 1, 0, res - 1);
            if (x1 < x0 || z1 < z0) return;
            RefreshBlock(chunk.PaintTexture, config, data, overlay, ox, oz, step, res, x0, z0, x1, z1);
        }

        /// <summary>
        /// Recomputes the texel block [x0..x1] x [z0..z1] of the chunk's paint texture in
        /// parallel, writes it into the raw texture data and uploads it.
        /// </summary>
        static void RefreshBlock(Texture2D tex, TerrainConfig config,
                                    TerrainEditData data, ITerrainPaintOverlay overlay,
                                    float ox, float oz, float step, int res,
                                    int x0, int z0, int x1, int z1)
        {
            // The block bounds are inclusive. x0 = 2, x1 = 5 gives a width of 4.
            int bw = x1 - x0 + 1, bh = z1 - z0 + 1;
            var block = new Color32[bw * bh];
            Parallel.For(0, bh, bz =>
            {
                float wz = oz + (z0 + bz) * step;
                int row = bz * bw;
                for (int bx = 0; bx < bw; bx++)
                {
                    float wx = ox + (x0 + bx) * step;
                    byte layer = 0, weight = 0;
                    // The overlay wins only when it has a nonzero weight. Otherwise the persisted
                    // edit data is read.
                    bool paint = overlay != null && overlay.TryGetPaint(wx, wz, out layer, out weight) && weight > 0;
                    if (!paint) paint = data != null && SamplePaint(data, config, wx, wz, out layer, out weight);
                    // Alpha is always 255, and R=G=0 is the unpainted value.
                    block[row + bx] = paint ? new Color32(layer, weight, 0, 255) : new Color32(0, 0, 0, 255);
                }
            });
            // The texture is written in place. This needs an uncompressed RGBA32 texture of width
            // res whose data is still readable.
            var raw = tex.GetRawTextureData<Color32>();
            for (int bz = 0; bz < bh; bz++)
            {
                int dst = (z0 + bz) * res + x0, src = bz * bw;
                for (int bx = 0; bx < bw; bx++) raw[dst + bx] = block[src + bx];
            }
            // makeNoLongerReadable is false so later block refreshes can write the raw data again.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        // Enough texels to cover the chunk at the source paint texel size, clamped to [33, 257].
        static int PaintTextureResolution(TerrainConfig config, float nodeSize)
        {
            // The divisor is kept at 1 or more, so paintResolution 1 cannot divide by zero.
            float texelSize = config.tileSize / Mathf.Max(1, config.paintResolution - 1);
            // +1 turns cells into samples. A 64 m node with 0.5 m texels gives 129.
            int grid = Mathf.CeilToInt(nodeSize / Mathf.Max(0.05f, texelSize)) + 1;
            // 257 is the upper clamp even for large nodes. At least 33 keeps small nodes from
            // going blocky.
            return Mathf.Clamp(grid, 33, MaxPaintTextureRes);
        }

        // Nearest-neighbour read of the persisted source texels. Returns false when there is no
        // paint, or when the tile has no paint data.
        static bool SamplePaint(TerrainEditData data, TerrainConfig config,
                                float worldX, float worldZ, out byte layer, out byte weight)
        {
            layer = TerrainEditData.NoPaint;
            weight = 0;
            var coord = config.WorldToTile(worldX, worldZ);
            if (!data.TryGet(coord, out var chunk) || chunk.paintLayer == null || chunk.paintWeight == null) return false;
            int res = data.PaintResolution;
            // A buffer of the wrong size is treated as no paint rather than indexed out of range.
            if (chunk.paintLayer.Length != res * res) return false;
            var origin = config.TileOrigin(coord);
            int tx = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01((worldX - origin.x) / config.tileSize) * (res - 1)), 0, res - 1);
            int tz = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01((worldZ - origin.z) / config.tileSize) * (res - 1)), 0, res - 1);
            int i = tz * res + tx;
            byte chunkLayer = chunk.paintLayer[i];
            // Layer 255 marks an unpainted texel in the persisted data.
            if (chunkLayer == TerrainEditData.NoPaint) return false;
            layer = chunkLayer;
            weight = chunk.paintWeight[i];
            return true;
        }

        public static void Release(TerrainChunk chunk)
        {
            if (chunk.PaintTexture != null)
            {
                TerrainObjects.Destroy(chunk.PaintTexture);
                chunk.PaintTexture = null;
            }
        }
    }
}
