using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Brush math for sculpting and painting. It writes the edit data and returns the tiles
    /// whose textures must be rebuilt. Nothing here touches terrain rendering.
    /// </summary>
    public static class TerrainBrushOps
    {
        // Texel walker over the brushed tiles. The action receives the tile coord, the texel
        // index, its world XZ and the soft circle falloff.
        delegate void TexelAction(Vector2Int coord, int x, int z, float worldX, float worldZ, float falloff);

        static void ForEachChunkTexel(TerrainConfig config, int res, float step,
                                      Vector3 worldPos, float radius, TexelAction action)
        {
            float radiusSq = radius * radius;
            // WorldToTile on the brush's square corners gives the inclusive range of tiles the
            // circle can reach.
            var min = config.WorldToTile(worldPos.x - radius, worldPos.z - radius);
            var max = config.WorldToTile(worldPos.x + radius, worldPos.z + radius);

            for (int tz = min.y; tz <= max.y; tz++)
            {
                for (int tx = min.x; tx <= max.x; tx++)
                {
                    var coord = new Vector2Int(tx, tz);
                    // Tiles outside the level are skipped and get no edits.
                    if (!config.TileInBounds(coord)) continue;

                    var origin = config.TileOrigin(coord);
                    // Floor and ceil widen the texel range, so texels on the rim are still tested.
                    // Clamping keeps the range inside this tile.
                    int x0 = Mathf.Clamp(Mathf.FloorToInt((worldPos.x - radius - origin.x) / step), 0, res - 1);
                    int x1 = Mathf.Clamp(Mathf.CeilToInt((worldPos.x + radius - origin.x) / step), 0, res - 1);
                    int z0 = Mathf.Clamp(Mathf.FloorToInt((worldPos.z - radius - origin.z) / step), 0, res - 1);
                    int z1 = Mathf.Clamp(Mathf.CeilToInt((worldPos.z + radius - origin.z) / step), 0, res - 1);

                    // Uniform-grid texel walk (tile origin + index * step).
                    for (int z = z0; z <= z1; z++)
                    {
                        float wz = origin.z + z * step;
                        float dz = wz - worldPos.z;
                        for (int x = x0; x <= x1; x++)
                        {
                            float wx = origin.x + x * step;
                            float dx = wx - worldPos.x;
                            float distSq = dx * dx + dz * dz;
                            // The texel square is trimmed to the circle. A texel exactly on the
                            // rim gets falloff 0 but is still visited.
                            if (distSq > radiusSq) continue;
                            // SmoothStep falloff: full strength at the centre, fading to zero at the rim.
                            float falloff = Mathf.SmoothStep(0f, 1f, 1f - Mathf.Sqrt(distSq) / radius);
                            action(coord, x, z, wx, wz, falloff);
                        }
                    }
                }
            }
        }

        /// <param name="worldPos">Brush centre. Tiles outside the level are skipped.</param>
        /// <param name="baseSource">Source heights used as Flatten's reference.</param>
        /// <param name="liveSource">Live heights while texels are processed. Smooth takes its
        /// neighbourhood average from them, so it sees edits made to earlier texels.</param>
        public static HashSet<Vector2Int> Sculpt(TerrainEditData data,
                                         TerrainConfig config,
                                         ITerrainHeightProvider baseSource,
                                         ITerrainHeightProvider liveSource,
                                         Vector3 worldPos, float radius, float strength,
                                         SculptMode mode, float flattenHeight)
        {
            var affected = new HashSet<Vector2Int>();
            int res = data.Resolution;
            // Spacing of the delta texels. A 64 m tile with Resolution 65 gives 1 m.
            float step = config.tileSize / (res - 1);
            // Smooth's change per world texel, so both copies of a border texel get the one change.
            var smoothed = new Dictionary<Vector2Int, float>();

            ForEachChunkTexel(config, res, step, worldPos, radius, (coord, x, z, wx, wz, falloff) =>
            {
                // Texels on a shared border belong to each tile's own grid, so both tiles are
                // written and the seam stays matched.
                float[] height = data.GetOrCreateHeight(coord);
                int i = z * res + x;
                // strength is in world height units per stroke. At the centre the full strength is
                // added.
                float w = falloff * strength;

                switch (mode)
                {
                    case SculptMode.Raise:
                        height[i] += w;
                        break;

                    case SculptMode.Lower:
                        height[i] -= w;
                        break;

                    case SculptMode.Flatten:
                        // Pull the effective height (base + current delta) toward the target
                        // height, so dragging flattens toward one plane.
                        float effective = baseSource.SampleHeight(wx, wz) + height[i];
                        // The result is a fraction w of the gap. When w = 1 the texel lands
                        // exactly on flattenHeight.
                        height[i] += w * (flattenHeight - effective);
                        break;

                    case SculptMode.Smooth:
                        // The second copy of a border texel takes the change the first copy got from
                        // the heights before it, since the live height has moved since then.
                        var texel = new Vector2Int(Mathf.RoundToInt(wx / step), Mathf.RoundToInt(wz / step));
                        if (smoothed.TryGetValue(texel, out float change)) { height[i] += change; break; }
                        // Neighbours are one texel step away in world space, so across a tile
                        // border they come from the next tile through the source.
                        float average = (liveSource.SampleHeight(wx - step, wz)
                                       + liveSource.SampleHeight(wx + step, wz)
                                       + liveSource.SampleHeight(wx, wz - step)
                                       + liveSource.SampleHeight(wx, wz + step)) * 0.25f;
                        float live = liveSource.SampleHeight(wx, wz);
                        // Pulls the live height toward its neighbourhood average; this stops
                        // changing anything once the neighbourhood is uniform.
                        height[i] += smoothed[texel] = w * (average - live);
                        break;
                }

                // A tile is marked even when a texel's change was zero.
                affected.Add(coord);
            });

            return affected;
        }

        /// <returns>The coords of the tiles the brush touched. Erase drains weight, and a texel
        /// becomes unpainted at zero. Painting another layer first drains the existing layer,
        /// then hands the texel over with the leftover weight.</returns>
        public static HashSet<Vector2Int> Paint(TerrainEditData data,
                                        TerrainConfig config,
                                        Vector3 worldPos, float radius, float strength,
                                        int layerIndex, bool erase)
        {
            var affected = new HashSet<Vector2Int>();
            // Paint uses its own grid resolution, separate from the height deltas.
            int res = data.PaintResolution;
            float texelSize = config.tileSize / (res - 1);

            ForEachChunkTexel(config, res, texelSize, worldPos, radius, (coord, x, z, wx, wz, falloff) =>
            {
                data.GetOrCreatePaint(coord, out var paintLayer, out var paintWeight);
                int i = z * res + x;
                // amount is on the byte scale. strength 1 at the centre adds 255.
                float amount = falloff * strength * 255f;
                byte weight = paintWeight[i];
                byte layer = paintLayer[i];

                if (erase)
                {
                    // Drain the texel's weight. Once it is gone the texel is unpainted.
                    float reduced = weight - amount;
                    if (reduced <= 0f)
                    {
                        paintLayer[i] = TerrainEditData.NoPaint;
                        paintWeight[i] = 0;
                    }
                    else
                        paintWeight[i] = (byte)reduced;
                }
                else if (layer == layerIndex || layer == TerrainEditData.NoPaint)
                {
                    paintLayer[i] = (byte)layerIndex;
                    // The sum is capped at 255 so the byte cast cannot wrap.
                    paintWeight[i] = (byte)Mathf.Min(255f, weight + amount);
                }
                else
                {
                    // Drain the other layer first, then hand the texel over.
                    float reduced = weight - amount;
                    if (reduced <= 0f)
                    {
                        paintLayer[i] = (byte)layerIndex;
                        // The overshoot becomes the new layer's weight. With weight 40 and amount
                        // 100 the texel goes to the new layer at 60.
                        paintWeight[i] = (byte)Mathf.Min(255f, -reduced);
                    }
                    else
                        paintWeight[i] = (byte)reduced;
                }
                affected.Add(coord);
            });

            return affected;
        }
    }
}
