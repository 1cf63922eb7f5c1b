using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One kind of tree, bush or rock the foliage tool places: its model (a type without one is drawn as
    /// a placeholder rock in its colour), how instances are sized, turned and spaced.
    /// </summary>
    [CreateAssetMenu(fileName = "Foliage", menuName = "MeldeTia/Foliage/Foliage Type")]
    public class FoliageDef : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable unique id. Saves reference this, not the catalog list position, so reordering never " +
                 "breaks references.")]
        public string id;
        public string displayName = "Foliage";
        [Tooltip("Only offered in the editor's build menus, not to players.")]
        public bool editorOnly;

        [Header("Model")]
        [Tooltip("Left empty, instances are drawn as a placeholder rock.")]
        public GameObject prefab;
        [Tooltip("Offset of the model from the ground point, scaled with the instance.")]
        public Vector3 pivotOffset;
        [Tooltip("Colour of the placeholder rock.")]
        public Color placeholderColor = new Color(0.5f, 0.48f, 0.45f);

        [Header("Placement")]
        [Tooltip("Lean with the ground instead of standing upright.")]
        public bool alignToNormal;
        [Tooltip("Give every instance a random turn.")]
        public bool randomYaw = true;
        [Min(0.01f)] public float scaleMin = 0.8f;
        [Min(0.01f)] public float scaleMax = 1.2f;
        [Tooltip("No scattered instance lands closer than this to another, in metres. 0 lets them stack.")]
        [Min(0f)] public float scatterSpacing = 3f;

        /// <summary>
        /// A size between scaleMin and scaleMax, uniformly.
        /// </summary>
        public float RandomScale() => Random.Range(scaleMin, scaleMax);
    }
}
