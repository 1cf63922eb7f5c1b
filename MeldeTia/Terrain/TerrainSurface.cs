/*
 * Fills fixed-length per-slot arrays from the catalog's active layers and pushes them, together
 * with the catalog's shared scalars, to a material. Slot i is the catalog's active index i, which
 * is also the slice TerrainLayerArrays packs for that layer. With a null catalog the layer count
 * is 0, every slot gets neutral values, and each scalar falls back to a constant in this method.
 */
using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Uploads the shader's layer contract: the catalog's per-slot data → the material. Shared by every
    /// material that samples the terrain layers, so they all see the same layout.
    /// </summary>
    public static class TerrainSurface
    {
        /// <summary>
        /// Property IDs are looked up once so that each Bind avoids string lookups.
        /// </summary>
        private static readonly int LayerCountId = Shader.PropertyToID("_LayerCount");
        private static readonly int TilingOffsetId = Shader.PropertyToID("_LayerTilingOffset");
        private static readonly int HeightId = Shader.PropertyToID("_LayerHeight");
        private static readonly int SlopeId = Shader.PropertyToID("_LayerSlope");
        private static readonly int PbrId = Shader.PropertyToID("_LayerPBR");
        private static readonly int TintId = Shader.PropertyToID("_LayerTint");
        private static readonly int BlendSharpnessId = Shader.PropertyToID("_BlendSharpness");
        private static readonly int DetailInfluenceId = Shader.PropertyToID("_DetailInfluence");
        private static readonly int PaintSoftnessId = Shader.PropertyToID("_PaintSoftness");
        private static readonly int PaintEdgeNoiseId = Shader.PropertyToID("_PaintEdgeNoise");
        private static readonly int EdgeDarkenId = Shader.PropertyToID("_EdgeDarken");
        private static readonly int EdgeWidthId = Shader.PropertyToID("_EdgeWidth");
        private static readonly int MacroStrengthId = Shader.PropertyToID("_MacroStrength");
        private static readonly int MacroScaleId = Shader.PropertyToID("_MacroScale");
        private static readonly int MacroTexId = Shader.PropertyToID("_MacroTex");
        private static readonly int MacroHasTexId = Shader.PropertyToID("_MacroHasTex");
        private static readonly int BaseLayerId = Shader.PropertyToID("_BaseLayer");

        // Scratch arrays reused for every material bind (allocation-free per frame).
        private static readonly Vector4[] TilingOffset = new Vector4[TerrainLayerCatalog.MaxLayers];
        /// <summary>
        /// These static arrays are shared by every Bind call and are fully overwritten each time,
        /// so one material's values never carry over to another.
        /// </summary>
        private static readonly Vector4[] Height = new Vector4[TerrainLayerCatalog.MaxLayers];
        private static readonly Vector4[] Slope = new Vector4[TerrainLayerCatalog.MaxLayers];
        private static readonly Vector4[] Pbr = new Vector4[TerrainLayerCatalog.MaxLayers];
        private static readonly Vector4[] Tint = new Vector4[TerrainLayerCatalog.MaxLayers];

        private const int Max = TerrainLayerCatalog.MaxLayers;

        /// <summary>
        /// Pushes the catalog's per-layer arrays and all shared scalars.
        /// </summary>
        public static void Bind(Material material, TerrainLayerCatalog catalog)
        {
            // A null material is ignored; a null catalog is still bound, using neutral slots and
            // fallback scalars.
            if (material == null) return;
            int count = catalog != null ? catalog.ActiveCount : 0;

            // All 32 slots are written on every bind, so each uploaded vector array keeps the same
            // length no matter how many layers are active.
            for (int i = 0; i < Max; i++)
            {
                // Inactive slots get neutral default values.
                TerrainLayer layer = i < count ? catalog.GetActive(i) : null;
                // GetActive walks the catalog list for every slot, so a bind costs about layers
                // times slots list steps.
                if (layer != null)
                {
                    // Tiling is floored at 0.01 on each axis, so tiling (0, 4) is bound as (0.01,
                    // 4, offset.x, offset.y).
                    float tx = Mathf.Max(0.01f, layer.tiling.x);
                    float ty = Mathf.Max(0.01f, layer.tiling.y);
                    TilingOffset[i] = new Vector4(tx, ty, layer.offset.x, layer.offset.y);

                    // Height/slope ranges are (min, max, blend, flag); the flags are triplanar and has-normal-map.
                    Height[i] = new Vector4(layer.heightMin, layer.heightMax, Mathf.Max(0.001f, layer.heightBlend), layer.triplanar ? 1f : 0f);
                    // Both blend widths are floored at 0.001, so a heightBlend of 0 is bound as
                    // 0.001.
                    Slope[i] = new Vector4(layer.slopeMin, layer.slopeMax, Mathf.Max(0.001f, layer.slopeBlend), layer.normalMap != null ? 1f : 0f);
                    // z is 0 for paintOnly layers and 1 for all others; w is always 0.
                    Pbr[i] = new Vector4(layer.metallic, layer.smoothness, layer.paintOnly ? 0f : 1f, 0f);
                    Color t = layer.tint;
                    Tint[i] = new Vector4(t.r, t.g, t.b, t.a);
                }
                else
                {
                    // The neutral slot uses tiling 1, an empty 0..0 range with blend 1, both flags
                    // off, smoothness 0.2, z 0 and a mid-grey tint.
                    TilingOffset[i] = new Vector4(1f, 1f, 0f, 0f);
                    Height[i] = new Vector4(0f, 0f, 1f, 0f);
                    Slope[i] = new Vector4(0f, 0f, 1f, 0f);
                    Pbr[i] = new Vector4(0f, 0.2f, 0f, 0f);
                    Tint[i] = new Vector4(0.5f, 0.5f, 0.5f, 1f);
                }
            }

            // The count is bound as a float.
            material.SetFloat(LayerCountId, count);
            material.SetVectorArray(TilingOffsetId, TilingOffset);
            material.SetVectorArray(HeightId, Height);
            material.SetVectorArray(SlopeId, Slope);
            material.SetVectorArray(PbrId, Pbr);
            material.SetVectorArray(TintId, Tint);

            // Sharpness is floored at 0.001 whether it comes from the catalog or from the
            // fallback.
            float sharpness = catalog != null ? catalog.blendSharpness : 0.15f;
            float detail = catalog != null ? catalog.detailInfluence : 0.3f;
            material.SetFloat(BlendSharpnessId, Mathf.Max(0.001f, sharpness));
            material.SetFloat(DetailInfluenceId, detail);
            material.SetFloat(MacroStrengthId, catalog != null ? catalog.macroVariation : 0f);
            // Macro scale is floored at 1, so a catalog value of 0 is bound as 1; with no catalog
            // it is 60.
            material.SetFloat(MacroScaleId, catalog != null ? Mathf.Max(1f, catalog.macroScale) : 60f);

            Texture macroTex = catalog != null ? catalog.macroTexture : null;
            // When there is no macro texture, the white texture keeps the slot bound, and the flag
            // on the next line tells the material no map was given.
            material.SetTexture(MacroTexId, macroTex != null ? macroTex : Texture2D.whiteTexture);
            material.SetFloat(MacroHasTexId, macroTex != null ? 1f : 0f);
            // For example, with 3 active layers a baseLayer of 2 is bound as 2, while 5 or -1 is
            // bound as -1.
            material.SetFloat(BaseLayerId, catalog != null && catalog.baseLayer >= 0 && catalog.baseLayer < count ? catalog.baseLayer : -1f);
            material.SetFloat(PaintSoftnessId, catalog != null ? catalog.paintSoftness : 0.4f);
            material.SetFloat(PaintEdgeNoiseId, catalog != null ? catalog.paintEdgeNoise : 0.4f);
            material.SetFloat(EdgeDarkenId, catalog != null ? catalog.edgeDarkening : 0.4f);
            material.SetFloat(EdgeWidthId, catalog != null ? catalog.edgeWidth : 0.35f);
        }
    }
}
