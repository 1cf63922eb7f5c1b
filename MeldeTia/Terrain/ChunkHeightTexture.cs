using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Terrain
{
    public static class ChunkHeightTexture
    {
        // Creates the chunk's readable height (RFloat) and normal (two half floats) textures, then
        // fills them from the source.
        public static void Bake(TerrainChunk chunk, TerrainConfig config, ITerrainHeightProvider source)
        {
            int res = config.nodeResolution;
            chunk.HeightTexture = new Texture2D(res, res, TextureFormat.RFloat, false, true)
            {
                name = "TerrainHeight", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave,
            };
            chunk.NormalTexture = new Texture2D(res, res, TextureFormat.RGHalf, false, true)
            {
                name = "TerrainNormal", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontSave,
            };
            Refill(chunk, config, source);
        }

        // Refills the height and normal textures from the source. If the region box covers
        // the whole chunk, every texel is resampled. Otherwise only the texel block that
        // intersects the region is resampled, widened by two texels on each side. In both
        // cases the chunk bounds are then recomputed from the whole height texture.
        public static void Refill(TerrainChunk chunk, TerrainConfig config, ITerrainHeightProvider source,
            float regionMinX = float.NegativeInfinity, float regionMinZ = float.NegativeInfinity,
            float regionMaxX = float.PositiveInfinity, float regionMaxZ = float.PositiveInfinity)
        {
            // Both textures are written together, so a chunk missing either one is left untouched,
            // bounds included.
            if (chunk.HeightTexture == null || chunk.NormalTexture == null) return;

            int res = config.nodeResolution;
            // Texels span the chunk edge to edge, so res texels give res-1 gaps; with res 65 and
            // size 64 the step is 1.0. Needs res of at least 2.
            float step = chunk.Size / (res - 1);
            float ox = chunk.WorldOrigin.x;
            float oz = chunk.WorldOrigin.z;

            // Infinite defaults make this true when no region is given, so a plain call resamples
            // the whole chunk.
            bool fullChunk =
                regionMinX <= ox && regionMinZ <= oz &&
                regionMaxX >= ox + chunk.Size && regionMaxZ >= oz + chunk.Size;
            if (fullChunk)
            {
                Fill(chunk.HeightTexture, chunk.NormalTexture, chunk.WorldOrigin, chunk.Size, res, source);
                UpdateBounds(chunk, config);
                return;
            }

            // Texel block covering the region, widened by two texels on each side and
            // clamped to the texture.
            int tx0 = Mathf.Clamp(Mathf.FloorToInt((regionMinX - ox) / step) - 2, 0, res - 1);
            int tx1 = Mathf.Clamp(Mathf.CeilToInt((regionMaxX - ox) / step) + 2, 0, res - 1);
            int tz0 = Mathf.Clamp(Mathf.FloorToInt((regionMinZ - oz) / step) - 2, 0, res - 1);
            int tz1 = Mathf.Clamp(Mathf.CeilToInt((regionMaxZ - oz) / step) + 2, 0, res - 1);
            // Both ends are clamped into [0, res-1], so an inverted block only comes from a region
            // lying wholly off one side of the chunk.
            if (tx1 < tx0 || tz1 < tz0) return; // empty block — nothing to do

            FillBlock(chunk.HeightTexture, chunk.NormalTexture, ox, oz, step, res, source, tx0, tz0, tx1, tz1);
            UpdateBounds(chunk, config);
        }

        // Recomputes a chunk's bounds from its height texture: surface min/max, skirt depth
        // subtracted from the min, box centred on the chunk. Only scans the stored heights,
        // no resampling.
        public static void UpdateBounds(TerrainChunk chunk, TerrainConfig config)
        {
            if (chunk.HeightTexture == null) return;

            NativeArray<float> heights = chunk.HeightTexture.GetRawTextureData<float>();
            float minH = float.PositiveInfinity;
            float maxH = float.NegativeInfinity;
            for (int i = 0; i < heights.Length; i++)
            {
                float h = heights[i];
                if (h < minH) minH = h;
                if (h > maxH) maxH = h;
            }
            // Only an empty height buffer leaves min above max; the previous bounds are then kept.
            if (minH > maxH) return; // no height texture data
            // Skirts hang below the lowest surface point, so the box is extended down to enclose
            // them.
            minH -= config.skirtDepth;

            float cx = chunk.WorldOrigin.x + chunk.Size * 0.5f;
            float cz = chunk.WorldOrigin.z + chunk.Size * 0.5f;
            chunk.WorldBounds = new Bounds(
                new Vector3(cx, (minH + maxH) * 0.5f, cz),
                new Vector3(chunk.Size, Mathf.Max(0.01f, maxH - minH), chunk.Size));
        }

        // Height + normal write of texels [x0..x1] x [z0..z1]: resamples the block in
        // parallel rows into temporary buffers, copies each row into the textures' raw data,
        // then applies both textures.
        private static void FillBlock(Texture2D heightTex, Texture2D normalTex, float ox, float oz, float step,
            int res, ITerrainHeightProvider source, int x0, int z0, int x1, int z1)
        {
            int bw = x1 - x0 + 1;
            int bh = z1 - z0 + 1;
            var overlay = (source as EditableHeightSource)?.HeightOverlay;

            float[] hBlock = new float[bw * bh];
            ushort[] nBlock = new ushort[bw * bh * 2];
            // Each row writes only its own slice of the buffers, so rows can run in parallel
            // without locking.
            Parallel.For(0, bh, bz =>
            {
                float z = oz + (z0 + bz) * step;
                int rowOfs = bz * bw;
                for (int bx = 0; bx < bw; bx++)
                {
                    float x = ox + (x0 + bx) * step;
                    SampleTexel(source, overlay, x, z, step, out float h, out ushort nx, out ushort nz);
                    hBlock[rowOfs + bx] = h;
                    int ni = (rowOfs + bx) * 2;
                    nBlock[ni] = nx;
                    nBlock[ni + 1] = nz;
                }
            });
            // Raw data is row-major with res texels per row, hence the (z * res + x) offsets
            // below.
            NativeArray<float> hData = heightTex.GetRawTextureData<float>();
            NativeArray<ushort> nData = normalTex.GetRawTextureData<ushort>();
            for (int bz = 0; bz < bh; bz++)
            {
                int dst = (z0 + bz) * res + x0;
                int src = bz * bw;
                for (int bx = 0; bx < bw; bx++)
                    hData[dst + bx] = hBlock[src + bx];
                // Two half-float components per texel, so offsets into the normal data are
                // doubled.
                int nd = ((z0 + bz) * res + x0) * 2;
                int ns = bz * bw * 2;
                for (int i = 0; i < bw * 2; i++)
                    nData[nd + i] = nBlock[ns + i];
            }
            // Textures stay readable because later partial refreshes and bounds scans read their
            // raw data on the CPU.
            heightTex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            normalTex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        // Single full-texture write of the height + normal texels, resample parallelised
        // per row.
        private static void Fill(Texture2D heightTex, Texture2D normalTex, Vector3 origin, float size, int res, ITerrainHeightProvider source)
        {
            float[] heights = new float[res * res];
            // two half-float normal components (x, z) per texel
            ushort[] normals = new ushort[res * res * 2];
            float step = size / (res - 1);
            float ox = origin.x;
            float oz = origin.z;
            var overlay = (source as EditableHeightSource)?.HeightOverlay;

            Parallel.For(0, res, z =>
            {
                float wz = oz + z * step;
                int row = z * res;
                for (int x = 0; x < res; x++)
                {
                    float wx = ox + x * step;
                    SampleTexel(source, overlay, wx, wz, step, out float h, out ushort nx, out ushort nz);
                    heights[row + x] = h;
                    int n = (row + x) * 2;
                    normals[n] = nx;
                    normals[n + 1] = nz;
                }
            });

            // The buffers are laid out exactly like the texture data, one row of res texels after
            // another.
            heightTex.SetPixelData(heights, 0, sourceDataStartIndex: 0);
            heightTex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            normalTex.SetPixelData(normals, 0, sourceDataStartIndex: 0);
            normalTex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        private static void SampleTexel(ITerrainHeightProvider source, ITerrainHeightOverlay overlay,
            float wx, float wz, float e, out float h, out ushort nx, out ushort nz)
        {
            // An overlay hit replaces the source height; the slope comes from the neighbours either
            // way, and they prefer the overlay too.
            h = HeightAt(source, overlay, wx, wz);
            float hL = HeightAt(source, overlay, wx - e, wz);
            float hR = HeightAt(source, overlay, wx + e, wz);
            float hD = HeightAt(source, overlay, wx, wz - e);
            float hU = HeightAt(source, overlay, wx, wz + e);
            // Central difference over two texel spacings: with step 0.5 and neighbours 1.0 and 2.0
            // on x, the unnormalised x component is -1.0 against a y of 1.0.
            var normal = new Vector3(hL - hR, 2f * e, hD - hU).normalized;
            nx = Mathf.FloatToHalf(normal.x);
            nz = Mathf.FloatToHalf(normal.z);
        }

        private static float HeightAt(ITerrainHeightProvider source, ITerrainHeightOverlay overlay, float wx, float wz)
        {
            return overlay != null && overlay.TryGetHeightNoBase(wx, wz, out float h) ? h : source.SampleHeight(wx, wz);
        }

        public static void Release(TerrainChunk chunk)
        {
            if (chunk.HeightTexture != null)
            {
                // Each reference is cleared after destruction so that Refill and UpdateBounds then
                // return early, and a second Release does nothing.
                TerrainObjects.Destroy(chunk.HeightTexture);
                chunk.HeightTexture = null;
            }
            if (chunk.NormalTexture != null)
            {
                TerrainObjects.Destroy(chunk.NormalTexture);
                chunk.NormalTexture = null;
            }
        }
    }
}
