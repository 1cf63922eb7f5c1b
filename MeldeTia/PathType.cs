/*
 * Holds the settings for one kind of path as an editor-created asset: identity, width and
 * centre-line sampling, curb size and look, surface colour and textures, and the terrain layer and
 * margin to paint. The two flags at the end turn the surface mode into two yes-or-no answers,
 * whether to build a mesh and whether to paint the terrain.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One kind of path or road: its width, how it shows (a meshed surface with curbs, paint on the
    /// terrain, or both) and its look. Segments store the catalogue position; saves store the id beside it.
    /// </summary>
    [CreateAssetMenu(fileName = "PathType", menuName = "MeldeTia/Paths/Path Type")]
    public class PathType : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable unique id. Saves reference this, not the catalog list position, so reordering never " +
                 "breaks references.")]
        public string id;
        public string displayName = "Path";
        [Tooltip("Only offered in the editor's build menus, not to players.")]
        public bool editorOnly;

        [Header("Shape")]
        [Tooltip("A meshed surface, paint on the terrain, or both.")]
        public PathSurfaceMode surfaceMode = PathSurfaceMode.Mesh;
        /// <summary>
        /// The inspector keeps this at 0.5 or above, and the curbs add to it on each side, so the
        /// defaults of 4 and 0.3 span 4.6 m.
        /// </summary>
        [Tooltip("Paved width in metres, curbs excluded; nodes may override it.")]
        [Min(0.5f)] public float width = 4f;
        /// <summary>
        /// The minimum of 0.1 keeps the spacing above zero, at least for values set in the
        /// inspector.
        /// </summary>
        [Tooltip("Distance between centre-line samples along a segment, in metres.")]
        [Min(0.1f)] public float sampleSpacing = 2f;
        [Tooltip("How far the surface floats above the ground, against z-fighting.")]
        public float surfaceLift = 0.06f;

        [Header("Curbs")]
        [Tooltip("Width of the raised curb on each side. 0 for no curb.")]
        [Min(0f)] public float curbWidth = 0.3f;
        [Tooltip("Height of the curb above the surface. 0 for no curb.")]
        [Min(0f)] public float curbHeight = 0.15f;
        [Tooltip("Left empty, the curb gets a plain lit material in the curb colour.")]
        public Material curbMaterial;
        public Color curbColor = new Color(0.6f, 0.6f, 0.58f);

        [Header("Surface")]
        public Color surfaceColor = new Color(0.3f, 0.3f, 0.32f);
        public Texture2D baseMap;
        public Texture2D normalMap;
        /// <summary>
        /// At the default of 2, a 10 m stretch repeats the texture five times.
        /// </summary>
        [Tooltip("World metres per texture repeat.")]
        [Min(0.01f)] public float textureScale = 2f;
        [Range(0f, 1f)] public float metallic;
        [Range(0f, 1f)] public float smoothness = 0.35f;

        [Header("Terrain paint")]
        [Tooltip("Extra paint beyond the path's edge, in metres.")]
        [Min(0f)] public float paintMargin = 0.5f;
        /// <summary>
        /// The minimum of 0 keeps the inspector from taking a negative layer index.
        /// </summary>
        [Tooltip("Terrain layer painted under the path.")]
        [Min(0)] public int paintLayerIndex;

        /// <summary>
        /// True for every mode other than Paint.
        /// </summary>
        public bool WantsMesh => surfaceMode != PathSurfaceMode.Paint;

        /// <summary>
        /// True for every mode other than Mesh, so any mode other than Mesh or Paint sets both
        /// flags.
        /// </summary>
        public bool WantsPaint => surfaceMode != PathSurfaceMode.Mesh;
    }
}
