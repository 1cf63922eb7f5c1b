using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// A scriptable procedural-noise heightmap source: its inspector fields are the shared definition
    /// of the terrain's look, and every <see cref="TerrainController"/> referencing an asset samples
    /// heights identically.
    ///
    /// Coordinates are the terrain's own (XZ): sampling at a position only needs that position, which
    /// keeps asset-backed terrains seamless because every field owner samples one provider.
    /// </summary>
    [CreateAssetMenu(fileName = "TerrainHeightGenerator", menuName = "MeldeTia/Terrain/Height Generator")]
    public class TerrainHeightGenerator : ScriptableObject, ITerrainHeightProvider
    {
        /// <summary>
        /// Integer seeds become fractional offsets so different seeds sample unrelated regions
        /// instead of whole-lattice shifts.
        /// </summary>
        private Vector2 SeedOffset => new Vector2(seed * 0.7193f + 13.7f, seed * 1.3719f + 41.3f);
        private Vector2 CliffSeedOffset => new Vector2(cliffSeed * 0.911f + 7.1f, cliffSeed * 1.273f + 23.9f);

        public float SampleHeight(float worldX, float worldZ)
        {
            // Noise in 0..1 is raised to a power, so low values shrink more, e.g. 0.5^1.6 ≈ 0.33,
            // times 320 m ≈ 106 m.
            var height = Mathf.Pow(Mathf.Clamp01(Fbm(worldX, worldZ, baseWavelength, octaves, SeedOffset)), Mathf.Max(0.01f, ridgeExponent)) * amplitude;

            if (cliffs)
            {
                // Cliff noise uses at most 4 octaves, so cliff regions stay broad even with
                // detailed base terrain.
                var cliffNoise = Fbm(worldX, worldZ, cliffWavelength, Mathf.Min(octaves, 4), CliffSeedOffset);
                // Coverage 0.25 puts the threshold at 0.75, so only noise above that rises;
                // coverage 0 means no cliffs unless noise reaches exactly 1.
                var floor = 1f - Mathf.Clamp01(cliffCoverage);
                // Dividing by the sharpness gives the edge width in noise units; e.g. 0.05 means
                // full height by noise 0.80 when the threshold is 0.75.
                var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((cliffNoise - floor) / Mathf.Max(0.002f, cliffSharpness)));
                height += t * cliffHeight;
            }

            return height;
        }

        /// <summary>
        /// Sum of `oct` octaves of Perlin noise (fractal Brownian motion). Returns [0,1]: each octave's
        /// contribution is weighted by `gain^k`, and the weights sum to the denominator so the result
        /// stays in range regardless of octave count or gain.
        /// </summary>
        private float Fbm(float x, float z, float wavelength, int oct, Vector2 offset)
        {
            // Wavelengths below 1 m are treated as 1, which caps the base frequency at one cycle
            // per metre.
            var frequency = 1f / Mathf.Max(1f, wavelength);
            var amplitude = 1f;
            var sum = 0f;
            var total = 0f;
            oct = Mathf.Clamp(oct, 1, 8);
            for (var i = 0; i < oct; i++)
            {
                // The 0..1 Perlin output is remapped to -1..1 so octaves cancel around a midpoint
                // of zero.
                var sample01 = Mathf.PerlinNoise((x + offset.x) * frequency, (z + offset.y) * frequency) * 2f - 1f;
                sum += sample01 * amplitude;
                total += amplitude;
                amplitude *= gain;
                frequency *= lacunarity;
            }
            // Divided by the summed weights and remapped to 0..1, e.g. gain 0.5 with 5 octaves
            // gives weights summing to 1.9375.
            return total > 0f ? Mathf.Clamp01(sum / total * 0.5f + 0.5f) : 0.5f;
        }

        [Tooltip("Changes the whole landscape. Offsets the noise sample domain.")]
        public int seed = 1337;

        [Tooltip("Metres per noise cycle of the largest hills. Bigger = broader, gentler landforms.")]
        public float baseWavelength = 2048f;

        [Tooltip("Peak height of the landscape in metres (before clamping to config maxHeight).")]
        public float amplitude = 320f;

        [Tooltip("Number of noise octaves summed. More = finer detail, slightly more cost.")]
        [Range(1, 8)]
        public int octaves = 5;

        [Tooltip("Frequency multiplier per octave (each octave this much finer).")]
        public float lacunarity = 2f;

        [Tooltip("Amplitude multiplier per octave (each octave this much weaker). < 1 = smoother.")]
        [Range(0.1f, 0.9f)]
        public float gain = 0.5f;

        [Tooltip("Raises the noise to this power to flatten valleys and sharpen peaks. 1 = linear.")]
        [Range(1f, 4f)]
        public float ridgeExponent = 1.6f;
    
        [Header("Cliffs (sharp features popping out of the landscape)")]
        [Tooltip("Add flat-topped cliffs/mesas that rise sharply from the surrounding terrain.")]
        public bool cliffs;

        [Tooltip("Height the cliffs rise above the landscape, in metres.")]
        public float cliffHeight = 140f;

        [Tooltip("Metres per cliff-region cycle. Bigger = larger, fewer cliffs; smaller = more, smaller outcrops.")]
        public float cliffWavelength = 600f;

        [Tooltip("How much of the map becomes cliff. Higher = cliffs cover more ground.")]
        [Range(0f, 1f)]
        public float cliffCoverage = 0.25f;

        [Tooltip("Width of the cliff edge: smaller = sharper, more vertical walls. Larger = sloped ramps.")]
        [Range(0.002f, 0.5f)]
        public float cliffSharpness = 0.05f;

        [Tooltip("Independent seed for where the cliffs sit (separate from the base landscape).")]
        public int cliffSeed = 91;
    }
}
