using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One look the paint tools put on walls and floors: a texture with its normal map and tiling, the
    /// material values, and the colour a fresh stroke starts with.
    /// </summary>
    [CreateAssetMenu(fileName = "SurfaceStyle", menuName = "MeldeTia/Building/Surface Style")]
    public class SurfaceStyleDef : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable unique id. Saves reference this, not the catalog list position, so reordering never " +
                 "breaks references.")]
        public string id;
        public string displayName = "Style";
        [Tooltip("Only offered in the editor's build menus, not to players.")]
        public bool editorOnly;

        [Header("Look")]
        [Tooltip("Colour a new stroke of this style starts with.")]
        public Color defaultColor = Color.white;
        [Tooltip("Left empty, the colour alone shows.")]
        public Texture2D texture;
        public Texture2D normalMap;
        [Tooltip("Texture repeats per metre.")]
        public Vector2 tiling = Vector2.one;
        public Vector2 offset;
        [Range(0f, 1f)] public float metallic;
        [Range(0f, 1f)] public float smoothness = 0.5f;

        public Color DefaultColor => defaultColor;
        public Texture2D Texture => texture;
        public Texture2D NormalMap => normalMap;
        public float Metallic => metallic;
        public float Smoothness => smoothness;

        /// <summary>Tiling in x and y, offset in z and w, as the shaders take it.</summary>
        public Vector4 BaseMapST => new Vector4(tiling.x, tiling.y, offset.x, offset.y);
    }
}
