using System;
using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// User-sculpted starting land. Inside the rectangle the ground sits at one flat height; outside
    /// it the terrain's own generated height (mountains, etc.) shows above. Between the two there's a
    /// band (<see cref="falloff"/>) where the flat height rises/falls into the generated terrain, so
    /// the edge of the playable area flows into the mountains instead of cutting off.
    /// <para/>
    /// It works by overriding the terrain height at sample time, so it's a pure change of the
    /// underlying base height.
    /// </summary>
    [Serializable]
    public class TerrainPlayableArea
    {
        [Tooltip("Hold the ground flat inside the rectangle and blend out to the generated terrain around it.")]
        public bool enabled;
        [Tooltip("Height the flat playable area sits at, in metres.")]
        public float flatHeight;

        [Tooltip("Centre of the flat area, in world XZ metres.")]
        public Vector2 center = Vector2.zero;
        [Tooltip("Size of the flat area, in world XZ metres.")]
        public Vector2 size = new Vector2(256f, 256f);

        [Tooltip("Width of the band over which the flat area blends up to the generated terrain, in metres.")]
        [Min(0f)] public float falloff = 128f;
    }

    /// <summary>
    /// Wraps the real terrain height provider so that, blended by the playable area, the result is the
    /// flat height (inside) fading into the underlying generated height (outside).
    /// </summary>
    public sealed class PlayableAreaHeightSource : ITerrainHeightProvider
    {
        private readonly ITerrainHeightProvider _base;
        private readonly TerrainPlayableArea _area;

        public PlayableAreaHeightSource(ITerrainHeightProvider baseSource, TerrainPlayableArea area)
        {
            _base = baseSource;
            _area = area;
        }

        public float SampleHeight(float worldX, float worldZ)
        {
            // The base height is sampled even when the area is disabled, so wrapping a provider
            // never changes the output in that case.
            float generated = _base.SampleHeight(worldX, worldZ);
            TerrainPlayableArea a = _area;
            if (a == null || !a.enabled) return generated;

            // Distance outside the rectangle (0 inside).
            float dx = Mathf.Max(Mathf.Abs(worldX - a.center.x) - a.size.x * 0.5f, 0f);
            float dz = Mathf.Max(Mathf.Abs(worldZ - a.center.y) - a.size.y * 0.5f, 0f);
            float dist = Mathf.Sqrt(dx * dx + dz * dz);

            // With falloff 128 and dist 64, t = SmoothStep(0.5) = 0.5, giving a midway height. A
            // near-zero falloff gives a hard step at the rectangle edge.
            float t = a.falloff > 0.001f
                ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / a.falloff))
                : (dist > 0f ? 1f : 0f);

            return Mathf.Lerp(a.flatHeight, generated, t);
        }
    }
}
