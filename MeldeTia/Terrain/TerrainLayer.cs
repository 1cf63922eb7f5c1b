using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// A shader-driven terrain layer: a texture set plus the height/slope range where it should appear.
    /// The controller builds a layer table from these at runtime;
    /// the terrain shader picks each layer by weight from the node's height and slope at render time.
    ///
    /// Like the height-generator asset, this is a shared catalog piece: adding or retuning a layer
    /// here changes terrain everywhere the asset is referenced, nothing is copied per-object.
    /// </summary>
    [CreateAssetMenu(fileName = "TerrainLayer", menuName = "MeldeTia/Terrain/Layer")]
    public class TerrainLayer : ScriptableObject
    {
        /// <summary>
        /// Not read by any placement logic.
        /// </summary>
        [Tooltip("Label shown in the layers list. Cosmetic.")]
        public string displayName = "Layer";

        [Header("Textures (optional — falls back to tint)")]
        [Tooltip("Base colour / albedo. Leave empty to use the flat tint only.")]
        public Texture2D albedo;

        /// <summary>
        /// White keeps the albedo unchanged.
        /// </summary>
        [Tooltip("Multiplies the albedo (or replaces it when no albedo texture is set).")]
        public Color tint = Color.white;

        [Tooltip("Tangent-space normal map. Optional; the geometric surface normal is used where empty.")]
        public Texture2D normalMap;

        [Header("Tiling & PBR")]
        [Tooltip("World metres per texture repeat, per axis. Larger = the texture stretches over more ground. (8,8) repeats every 8 m.")]
        public Vector2 tiling = new Vector2(8f, 8f);

        [Tooltip("Shifts the texture in world metres, to break alignment between layers that share tiling.")]
        public Vector2 offset = Vector2.zero;

        [Range(0f, 1f)]
        public float smoothness = 0.2f;

        [Range(0f, 1f)]
        public float metallic;

        [Header("Placement")]
        [Tooltip("Paint-only: skip height/slope auto-placement entirely — this layer appears ONLY where it is painted (or written under buildings). Use for accents like dirt/path that you place by hand rather than have the terrain scatter automatically.")]
        public bool paintOnly;

        [Tooltip("Project the texture on all three axes (no vertical stretching). Best for rock/cliff layers; unnecessary cost for flat ground layers.")]
        public bool triplanar;

        [Header("Height placement (world metres)")]
        public float heightMin;
        public float heightMax = 600f;

        /// <summary>
        /// Grass floors this at 0.001, so 0 acts as a near-hard edge.
        /// </summary>
        [Tooltip("Soft transition distance at each height edge, in metres.")]
        public float heightBlend = 8f;

        [Header("Slope placement (degrees, 0 = flat, 90 = vertical)")]
        [Range(0f, 90f)]
        public float slopeMin;
        [Range(0f, 90f)]
        public float slopeMax = 90f;

        /// <summary>
        /// Grass floors this at 0.001 degrees.
        /// </summary>
        [Tooltip("Soft transition width at each slope edge, in degrees.")]
        public float slopeBlend = 8f;
    }
}
