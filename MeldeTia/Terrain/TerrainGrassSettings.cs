/*
 * Holds the grass system's tunables as a serializable Unity settings block, grouped by header into
 * density and range, blade size, geometry, colour and wind. It has no logic, only fields with
 * defaults. Range attributes clamp values only in the inspector, so values assigned from code are
 * not limited by them.
 */
using System;
using UnityEngine;

namespace MeldeTia.Terrain
{
    // Tunables for the grass system.
    [Serializable]
    public class TerrainGrassSettings
    {
        [Tooltip("Master switch for the grass system.")]
        public bool enabled = true;

        /// <summary>
        /// Defaults to 0, the first non-empty slot in the Layers list.
        /// </summary>
        [Tooltip("Active-layer index whose placement (height/slope band + your painting) grows grass. This is the index in the Layers list, counting only non-empty slots.")]
        public int grassLayer;

        [Header("Density & range")]
        [Tooltip("Grass density: 0 = none, 1 = the maximum supported. Each grass node gets the same blade budget regardless of size, so coarser/farther nodes are automatically sparser (distance LOD); the count also thins toward the grass layer's borders.")]
        [Range(0f, 1f)] public float density = 0.6f;
        [Tooltip("Grass is scattered on leaf nodes within this distance of the camera (metres). Larger = grass draws farther, riding more quadtree LOD levels (each level sparser).")]
        public float range = 200f;
        /// <summary>
        /// With the defaults, grass shrinks away between 165 and 200 metres, since the 35 metre
        /// fade is measured back from range.
        /// </summary>
        [Tooltip("Distance over which grass shrinks away to nothing as it approaches `range`, so the far edge fades instead of popping at the chunk boundary.")]
        public float fadeRange = 35f;
        [Tooltip("Only nodes at most this large (metres) grow grass — caps how coarse a LOD level grass reaches. ~4× the finest node size gives roughly three LOD bands.")]
        public float maxNodeSize = 140f;
        [Tooltip("Resolution of the top-down terrain colour map grass samples to take its colour from the real ground beneath it. Higher = sharper colour matching, more memory.")]
        public int groundCaptureResolution = 1024;
        /// <summary>
        /// At the default of 3, streaming in 30 nodes spreads their scattering over 10 frames.
        /// </summary>
        [Tooltip("Max nodes scattered per frame, so streaming spreads the compute cost.")]
        public int buildsPerFrame = 3;
        [Tooltip("In-cell position jitter, to hide the scatter grid. 1 = a blade may sit anywhere in its cell.")]
        [Range(0f, 1f)] public float jitter = 1f;

        [Header("Blade size (metres)")]
        [Tooltip("Random blade height range (min, max).")]
        public Vector2 bladeHeight = new Vector2(0.3f, 0.7f);
        [Tooltip("Random blade half-width range (min, max).")]
        public Vector2 bladeHalfWidth = new Vector2(0.02f, 0.05f);

        [Header("Geometry")]
        [Tooltip("Height segments per blade. Vertices per blade = (segments + 1) × 2: 1 = a flat quad (4 verts), more = a smoother bend curve at more cost. Changing this rebuilds the blade.")]
        [Range(1, 8)] public int bladeSegments = 4;
        [Tooltip("Resting forward lean — each blade droops along its own random facing. 0 = upright.")]
        [Range(0f, 1f)] public float droop = 0.15f;

        [Header("Colour")]
        [Tooltip("Designer colour gradient at the blade root.")]
        public Color rootColor = new Color(0.10f, 0.22f, 0.06f);
        [Tooltip("Designer colour gradient at the blade tip.")]
        public Color tipColor = new Color(0.45f, 0.62f, 0.22f);
        [Tooltip("0 = use the designer gradient above; 1 = take colour from the terrain ground beneath the blade; in between blends the two.")]
        [Range(0f, 1f)] public float groundInfluence = 0.7f;
        /// <summary>
        /// The default of 0.5 halves brightness at the root.
        /// </summary>
        [Tooltip("Brightness at the blade root, faking ambient occlusion. 1 = no darkening.")]
        [Range(0f, 1f)] public float rootDarken = 0.5f;
        /// <summary>
        /// The lower bound of 1 keeps the boost from ever darkening the tip; the default raises tip
        /// brightness by 15 percent.
        /// </summary>
        [Tooltip("Brightness boost at the blade tip.")]
        [Range(1f, 2f)] public float tipBoost = 1.15f;
        [Tooltip("Specular smoothness at the blade tip. The root stays matte; only the tips catch a highlight. 0 = no tip specular.")]
        [Range(0f, 1f)] public float tipSmoothness = 0.6f;
        [Tooltip("Bows the shading normal across the blade's width so it reads as a rounded cross-section and the highlight rolls off smoothly edge to edge. 0 = flat blade.")]
        [Range(0f, 1f)] public float bladeRound = 0.5f;
        [Tooltip("Random per-blade brightness variation, to break up flatness.")]
        [Range(0f, 0.5f)] public float variation = 0.15f;
        [Tooltip("Greys out the sky/ambient light's colour cast on the grass. 0 = lit exactly like the terrain (grass picks up the same sky ambient); 1 = ambient is fully neutral.")]
        [Range(0f, 1f)] public float ambientDesaturation;

        [Header("Wind")]
        [Tooltip("How far a blade leans at the peak of a gust.")]
        public float windStrength = 0.3f;
        [Tooltip("Wind direction on the XZ plane.")]
        public Vector2 windDir = new Vector2(1f, 0.35f);

        [Header("Wind — rolling gusts")]
        [Tooltip("Spatial frequency of the rolling gust swells (smaller = broader, longer rolling waves).")]
        public float gustScale = 0.15f;
        [Tooltip("How fast the gust fronts roll across the field.")]
        public float gustSpeed = 0.9f;

        [Header("Wind — per-blade flutter")]
        [Tooltip("Amount of fast, incoherent shimmer layered on top of the gust (0 = pure rolling gusts).")]
        [Range(0f, 1f)] public float flutter = 0.18f;
        [Tooltip("Flutter speed.")]
        public float windFrequency = 2.2f;
        /// <summary>
        /// By default this 0.25 is higher than the gust's 0.15, so flutter changes over shorter
        /// distances than the rolling swells.
        /// </summary>
        [Tooltip("Spatial frequency of the flutter over the world.")]
        public float windScale = 0.25f;
    }
}
