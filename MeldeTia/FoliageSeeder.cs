using UnityEngine;
using MeldeTia.Terrain;

namespace MeldeTia
{
    /// <summary>
    /// Populates the terrain with foliage procedurally — no authoring. Attach next to
    /// <see cref="FoliageToolController"/> and <see cref="TerrainController"/>, give
    /// it a foliage type, and it scatters a random set of instances over a rectangular region by
    /// sampling the framework-independent prototype terrain (so it stays on the "hill" and off the water
    /// and the clearing). <see cref="SeedIfEmpty"/> only fills an EMPTY system — trees loaded
    /// from a saved level or placed with the brush are never overwritten or duplicated.
    ///
    /// Trees are CLUMPED, not evenly spaced: a low-frequency noise field decides how much of the region
    /// each spot's noise value claims, so you get dense woods, open bush, and clearings. Tune the
    /// density-noise fields to taste; turn <c>Use Density Noise</c> off for an even fill instead.
    /// Run <c>Seed Now</c> from the context menu to add instances after changing settings.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Foliage Seeder")]
    public class FoliageSeeder : MonoBehaviour
    {
        [Header("References (auto-found if empty)")]
        [SerializeField] private FoliageToolController controller;
        [SerializeField] private TerrainController terrain;

        [Header("What to seed")]
        [Tooltip("Stable id of the FoliageDef to scatter (leave empty to use the first catalog entry).")]
        [SerializeField] private string treeTypeId = "";
        [Tooltip("How many instances to place.")]
        [SerializeField] private int targetCount = 800;

        [Header("Region (world XZ)")]
        [SerializeField] private Vector2 regionCenter = Vector2.zero;
        [Tooltip("Width (X) and depth (Z) of the seeding rectangle, in metres.")]
        [SerializeField] private Vector2 regionSize = new Vector2(500f, 500f);

        [Header("Rules")]
        [Tooltip("Minimum spacing between instances, in metres.")]
        [SerializeField] private float minSpacing = 4f;
        [Tooltip("Skip ground steeper than this (degrees from flat).")]
        [SerializeField] private float maxSlopeDegrees = 35f;
        [Tooltip("Skip ground at or below this world height (keeps trees out of the sea). Set to your WaterController sea level. Defaults very low so it never rejects until you configure it.")]
        [SerializeField] private float seaLevel = -10000f;
        [Tooltip("Keep a clearing this big (metres) around the clear centre; 0 = no clearing.")]
        [SerializeField] private float clearRadius = 0f;
        [SerializeField] private Vector2 clearCenter = Vector2.zero;
        [Tooltip("Placement attempts per instance before giving up on it (higher = denser fills, more cost).")]
        [SerializeField] private int attemptsPerInstance = 8;

        [Header("Density noise (uneven distribution)")]
        [Tooltip("Vary tree density with a noise field so they gather into woods and clearings instead of an even scatter. Off = uniform fill.")]
        [SerializeField] private bool useDensityNoise = true;
        [Tooltip("Size of the noise features in metres — roughly the width of a stand of trees / a clearing. Larger = broader woods.")]
        [SerializeField] private float noiseScale = 120f;
        [Tooltip("How much of the region grows trees: 0 = almost none, 1 = nearly everywhere. Lower carves bigger clearings between the woods.")]
        [Range(0f, 1f)] [SerializeField] private float coverage = 0.55f;
        [Tooltip("Hardness of the tree line: 0 = trees thin out gradually toward a clearing; 1 = a crisp edge between dense wood and open ground.")]
        [Range(0f, 1f)] [SerializeField] private float edgeSharpness = 0.4f;
        [Tooltip("Detail octaves layered into the noise. More = more natural, less blobby stands.")]
        [Range(1, 4)] [SerializeField] private int noiseOctaves = 3;
        [Tooltip("Shifts the noise pattern so different maps get different forests (change for a new layout).")]
        [SerializeField] private Vector2 noiseOffset = Vector2.zero;

        private void Awake()
        {
            if (controller == null) controller = FindObjectOfType<FoliageToolController>();
            if (terrain == null) terrain = FindObjectOfType<TerrainController>();
        }

        /// <summary>Play-start fill: seeds only if the foliage system is empty, so loaded/placed trees persist.</summary>
        public void SeedIfEmpty()
        {
            if (controller != null && controller.System.Items.Count == 0) Seed();
        }

        [ContextMenu("Seed Now")]
        public void Seed()
        {
            if (controller == null) controller = FindObjectOfType<FoliageToolController>();
            if (terrain == null) terrain = FindObjectOfType<TerrainController>();
            if (controller == null || controller.Catalog == null || terrain == null)
            {
                Debug.LogWarning("[FoliageSeeder] Missing controller, catalog or terrain — nothing seeded.");
                return;
            }
            ITerrainHeightProvider provider = terrain.HeightProvider;
            if (provider == null) return;

            // An unknown id makes IndexOf negative, and the next line falls back to the first
            // catalog entry rather than giving up.
            int type = string.IsNullOrEmpty(treeTypeId) ? 0 : controller.Catalog.IndexOf(treeTypeId);
            if (type < 0) type = 0;
            FoliageDef def = controller.Catalog.Get(type);
            if (def == null) { Debug.LogWarning("[FoliageSeeder] No foliage type to seed."); return; }

            FoliageSystem system = controller.System;
            // The normal's y component is the cosine of its tilt from vertical, so a 35° limit
            // gives minCos ≈ 0.819 and steeper ground has a smaller n.y.
            float minCos = Mathf.Cos(maxSlopeDegrees * Mathf.Deg2Rad);
            // Spacing is the larger of the seeder's and the type's own, so a type that wants 6 m
            // still gets 6 m when minSpacing is 4.
            float spacing = Mathf.Max(minSpacing, def.scatterSpacing);
            float halfX = regionSize.x * 0.5f, halfZ = regionSize.y * 0.5f;
            float clearR2 = clearRadius * clearRadius;

            // Diagnostics: if a run places nothing, this tells us why so we can tune quickly.
            int added = 0, rejWater = 0, rejClear = 0, rejNoise = 0, rejSlope = 0, rejSpacing = 0;
            // Start inverted so the first sample sets both; if nothing is sampled they stay at the
            // float extremes in the log.
            float minH = float.MaxValue, maxH = float.MinValue;

            // Each target gets up to attemptsPerInstance tries; a target whose tries are all
            // rejected is dropped, so fewer than targetCount may be placed.
            for (int i = 0; i < targetCount; i++)
            {
                // At least one attempt runs even when attemptsPerInstance is zero or negative.
                for (int a = 0; a < Mathf.Max(1, attemptsPerInstance); a++)
                {
                    float wx = regionCenter.x + Random.Range(-halfX, halfX);
                    float wz = regionCenter.y + Random.Range(-halfZ, halfZ);

                    float h = provider.SampleHeight(wx, wz);
                    // Height range is tracked before any rejection so the log shows what the
                    // region really contains, which helps pick seaLevel.
                    minH = Mathf.Min(minH, h); maxH = Mathf.Max(maxH, h);
                    if (h <= seaLevel) { rejWater++; continue; }          // below / at the sea
                    // A zero radius skips the distance test entirely.
                    if (clearR2 > 0f)
                    {
                        float dx = wx - clearCenter.x, dz = wz - clearCenter.y;
                        if (dx * dx + dz * dz <= clearR2) { rejClear++; continue; } // clearing
                    }
                    // Clumping: skip spots the noise says are "open ground" so trees gather into woods
                    // with natural clearings. Done before sampling the normal to keep the hot path cheap.
                    if (useDensityNoise && Random.value > DensityAt(wx, wz)) { rejNoise++; continue; }

                    // The ground height is reused as y, so the tree sits on the sampled surface.
                    Vector3 pos = new Vector3(wx, h, wz);
                    Vector3 n = SampleNormal(provider, wx, wz);
                    if (n.y < minCos) { rejSlope++; continue; }            // too steep
                    // AnyWithin compares XZ only and across every type, including trees already in
                    // the system before this run.
                    if (system.AnyWithin(pos, spacing)) { rejSpacing++; continue; } // too close

                    float yaw = def.randomYaw ? Random.value * 360f : 0f;
                    system.Add(new FoliageInstance(type, pos, n, yaw, def.RandomScale()));
                    added++;
                    // One success ends the attempts for this target.
                    break;
                }
            }
            // The rejection breakdown is logged only on a short fill; a full fill logs just the
            // count.
            if (added < targetCount)
                Debug.Log($"[FoliageSeeder] Seeded {added}/{targetCount} '{def.displayName}'. "
                    + $"Sampled height range [{minH:0.0}..{maxH:0.0}]. Rejected — water:{rejWater} "
                    + $"clearing:{rejClear} noise:{rejNoise} slope:{rejSlope} spacing:{rejSpacing}. "
                    + $"(region center {regionCenter} size {regionSize})");
            else
                Debug.Log($"[FoliageSeeder] Seeded {added}/{targetCount} '{def.displayName}'.");
        }

        /// <summary>
        /// Tree density at a spot, 0..1, from a multi-octave noise field. Dense where the noise is high,
        /// open where it is low — that's the uneven clumping. <see cref="coverage"/> shifts the threshold
        /// (more/less of the map grows trees) and <see cref="edgeSharpness"/> sets how gradual the tree
        /// line is, turning it into a graded falloff rather than a flat on/off mask.
        /// </summary>
        private float DensityAt(float wx, float wz)
        {
            // noiseScale below 1 is treated as 1, which also keeps the division away from zero.
            float inv = 1f / Mathf.Max(1f, noiseScale);
            // The fixed offsets move sampling away from the integer lattice near the origin, where
            // Perlin noise tends toward a flat mid value.
            float x = (wx + noiseOffset.x) * inv + 123.4f;
            float y = (wz + noiseOffset.y) * inv + 567.8f;
            float n = Fbm(x, y, Mathf.Clamp(noiseOctaves, 1, 4)); // ~0..1

            // Map coverage to a noise threshold, then fade smoothly across a band around it whose width
            // edgeSharpness controls: wide band = gradual thinning, narrow band = crisp tree line.
            float threshold = Mathf.Lerp(0.85f, 0.15f, Mathf.Clamp01(coverage));
            // Half-width of the fade band: sharpness 0.4 gives 0.25 - 0.24 * 0.4 = 0.154, so
            // density rises from 0 at n ≈ 0.311 to 1 at n ≈ 0.619.
            float half = Mathf.Lerp(0.25f, 0.01f, Mathf.Clamp01(edgeSharpness));
            // InverseLerp clamps, so noise outside the band gives exactly 0 or 1.
            float g = Mathf.InverseLerp(threshold - half, threshold + half, n);
            return Mathf.SmoothStep(0f, 1f, g);
        }

        /// <summary>Fractal Brownian motion: summed Perlin octaves, each finer and fainter. Returns ~0..1.</summary>
        private static float Fbm(float x, float y, int octaves)
        {
            // Octaves halve in amplitude and double in frequency; dividing by the summed
            // amplitudes (1 + 0.5 + 0.25 = 1.75 for three) keeps the result near 0..1.
            float sum = 0f, amp = 1f, freq = 1f, norm = 0f;
            for (int i = 0; i < octaves; i++)
            {
                sum += amp * Mathf.PerlinNoise(x * freq, y * freq);
                norm += amp;
                amp *= 0.5f;
                freq *= 2f;
            }
            return norm > 0f ? sum / norm : 0f; // PerlinNoise already returns 0..1
        }

        /// <summary>Central-difference surface normal from the prototype terrain (no Collider hit needed).</summary>
        private static Vector3 SampleNormal(ITerrainHeightProvider provider, float x, float z)
        {
            // Samples half a metre on each side; the x and z slopes over that 1 m span make the
            // normal, with y fixed at 1 before normalising.
            const float s = 0.5f;
            float hl = provider.SampleHeight(x - s, z), hr = provider.SampleHeight(x + s, z);
            float hd = provider.SampleHeight(x, z - s), hu = provider.SampleHeight(x, z + s);
            return new Vector3(hl - hr, 1f, hd - hu).normalized;
        }
    }
}
