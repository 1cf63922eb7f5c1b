/*
 * An asset holding the ordered terrain layer list together with the blend, painted-edge,
 * macro-variation and base-coverage settings that every terrain material shares. Null entries in
 * the list are skipped, so a layer's active index is its position among the non-null entries only.
 * TerrainLayerArrays uses that active index as the texture-array slice, and TerrainSurface uses it
 * as the shader slot, both through ActiveCount and GetActive.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Ordered list of terrain texture layers (max 32, the fixed array size). Shared across the
    /// whole terrain; each layer's own height/slope ranges gate where it appears.
    /// </summary>
    [CreateAssetMenu(fileName = "TerrainLayerCatalog", menuName = "MeldeTia/Terrain/Layer Catalog")]
    public class TerrainLayerCatalog : ScriptableObject
    {
        /// <summary>
        /// TerrainSurface sizes its per-slot shader arrays with this value, and ActiveCount stops
        /// counting here.
        /// </summary>
        public const int MaxLayers = 32;

        /// <summary>
        /// Entries may be null; they keep their place in the inspector but take no shader slot or
        /// array slice.
        /// </summary>
        [SerializeField] private List<TerrainLayer> layers = new List<TerrainLayer>();

        /// <summary>
        /// TerrainLayerArrays snaps this to the closest power of two and clamps it to 64..2048, so
        /// 1000 builds at 1024, 3000 at 2048 and 40 at 64.
        /// </summary>
        [Header("Texture array")]
        [Tooltip("Resolution every layer texture is resampled to when packed into the shared Texture2DArrays. Higher = sharper but more VRAM (res² × 4 bytes × layers × 2 arrays, plus mips). 1024 is a good default; drop to 512 for many layers or tight memory.")]
        public int arrayResolution = 1024;

        /// <summary>
        /// TerrainSurface floors blendSharpness at 0.001 before binding it; detailInfluence is
        /// passed through unchanged.
        /// </summary>
        [Header("Blending")]
        [Tooltip("Width of the transition between overlapping layers. Smaller = crisper borders (the sharp height-blend); larger = softer fades.")]
        [Range(0.001f, 1f)] public float blendSharpness = 0.15f;
        [Tooltip("How much per-pixel detail breaks up layer borders, for natural ragged edges instead of clean contour lines. 0 = borders follow height/slope exactly.")]
        [Range(0f, 1f)] public float detailInfluence = 0.3f;

        [Header("Painted edges")]
        [Tooltip("How soft/wide the painted border blend is. 0 = hard edge, 1 = very gradual fade.")]
        [Range(0.02f, 1f)] public float paintSoftness = 0.4f;
        [Tooltip("How much noise wiggles the painted border for an organic, non-blocky edge. 0 = clean line.")]
        [Range(0f, 1f)] public float paintEdgeNoise = 0.4f;
        [Tooltip("Darkens the thin band where two layers meet, for a stylised outline at the edge. 0 = no rim, 1 = black rim.")]
        [Range(0f, 1f)] public float edgeDarkening = 0.4f;
        [Tooltip("How wide the darkened transition rim is. Larger = thicker, softer outline.")]
        [Range(0.01f, 0.9f)] public float edgeWidth = 0.35f;

        /// <summary>
        /// TerrainSurface floors macroScale at 1 metre; with no macroTexture it binds the white
        /// texture and sets a has-texture flag of 0.
        /// </summary>
        [Header("Macro variation (anti-tiling)")]
        [Tooltip("Low-frequency brightness variation that breaks up visible texture repetition at distance. 0 = off.")]
        [Range(0f, 1f)] public float macroVariation = 0.35f;
        [Tooltip("World metres per macro-variation patch. Larger = broader, gentler patches.")]
        public float macroScale = 60f;
        [Tooltip("Optional macro-variation map, tiled over the world. RGB tints/dims the surface in large patches (0.5 grey = neutral). Leave empty to use procedural noise instead.")]
        public Texture2D macroTexture;

        /// <summary>
        /// TerrainSurface binds this only when it lies in 0..ActiveCount-1; any other value is sent
        /// as -1.
        /// </summary>
        [Header("Base coverage")]
        [Tooltip("Active layer index used as the substrate EVERYWHERE (paint overrides it locally). -1 = procedural height/slope placement. Set via the 'Fill' buttons in the layer list.")]
        public int baseLayer = -1;

        public List<TerrainLayer> Layers => layers;

        /// <summary>
        /// Walks the whole list on every read, so cache the value when it is used in a loop.
        /// </summary>
        public int ActiveCount
        {
            get
            {
                int n = 0;
                // Counts non-null entries and stops once 32 are found; for the list [A, null, B]
                // the result is 2.
                for (int i = 0; i < layers.Count && n < MaxLayers; i++)
                {
                    if (layers[i] != null) n++;
                }
                return n;
            }
        }

        /// <summary>Active (non-null) layer at index. Shader index == this value.</summary>
        public TerrainLayer GetActive(int index)
        {
            // Counts only non-null entries, so for [A, null, B] index 0 gives A, index 1 gives B,
            // and index 2 or more gives null.
            int n = 0;
            for (int i = 0; i < layers.Count; i++)
            {
                if (layers[i] == null) continue;
                if (n == index) return layers[i];
                n++;
            }
            return null;
        }
    }
}
