using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One kind of wall opening: its model, its default size, and whether people walk through it and
    /// daylight passes. Deformable models stretch to the opening's size through two blend shapes.
    /// </summary>
    [CreateAssetMenu(fileName = "Opening", menuName = "MeldeTia/Building/Opening")]
    public class OpeningDef : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable unique id. Saves reference this, not the catalog list position, so reordering never " +
                 "breaks references.")]
        public string id;
        public string displayName = "Opening";
        [Tooltip("Only offered in the editor's build menus, not to players.")]
        public bool editorOnly;

        [Tooltip("Doors are walked through; windows are not.")]
        public OpeningKind kind = OpeningKind.Door;
        public GameObject prefab;
        [Tooltip("Offset of the model from the opening's centre at the sill.")]
        public Vector3 pivotOffset;

        [Header("Size")]
        [Min(0.1f)] public float defaultWidth = 1f;
        [Min(0.1f)] public float defaultHeight = 2.1f;
        [Tooltip("Height of the opening's bottom above the floor.")]
        [Min(0f)] public float sill;

        [Header("Deformation")]
        [Tooltip("Stretch the model to the opening's size with the blend shapes below.")]
        public bool deformable;
        public string widthBlendShape = "Width";
        public string heightBlendShape = "Height";
        [Tooltip("Width the model has at full width blend-shape weight.")]
        public float maxWidth = 3f;
        [Tooltip("Height the model has at full height blend-shape weight.")]
        public float maxHeight = 3f;

        [Header("Light")]
        [Tooltip("Lets daylight through into the rooms behind it.")]
        public bool transmitsLight;

        /// <summary>
        /// Where the opening's top sits at its default size.
        /// </summary>
        public float DefaultHead => sill + defaultHeight;

        public bool Walkable => kind == OpeningKind.Door;

        /// <summary>
        /// Blend-shape weight, 0 at the default width and 100 at maxWidth.
        /// </summary>
        public float WidthWeight(float width) => Mathf.InverseLerp(defaultWidth, maxWidth, width) * 100f;

        /// <summary>
        /// Blend-shape weight, 0 at the default height and 100 at maxHeight.
        /// </summary>
        public float HeightWeight(float height) => Mathf.InverseLerp(defaultHeight, maxHeight, height) * 100f;
    }
}
