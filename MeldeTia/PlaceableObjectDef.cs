/*
 * Describes one kind of placeable item as an editor-created asset: its identity and model, where
 * it may be placed, the cells and floors it takes, the size of a wall mount, the offset of its
 * model and the light it gives. The catalog can find a definition by its id, while a placed item
 * keeps only the catalog position and is looked up through the catalog again when it is shown.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One kind of item the player can place in a building: where it may go, the cells it takes, and
    /// the light it gives. PlacedObjectSystem reads these when it checks, prunes and lights items.
    /// </summary>
    [CreateAssetMenu(fileName = "PlaceableObject", menuName = "MeldeTia/Building/Placeable Object")]
    public class PlaceableObjectDef : ScriptableObject
    {
        /// <summary>
        /// Catalog lookup by id returns -1 for a null or empty id, so a definition without an id
        /// can only be reached by its list position.
        /// </summary>
        [Header("Identity")]
        [Tooltip("Stable unique id. Saves reference this, not the catalog list position, so reordering never " +
                 "breaks references.")]
        public string id;
        public string displayName = "Object";
        [Tooltip("Only offered in the editor's build menus, not to players.")]
        public bool editorOnly;

        [Tooltip("The model the building shows for each placed item.")]
        public GameObject prefab;

        [Header("Placement")]
        [Tooltip("Floor items stand on the grid, wall items hang on a wall, ceiling items hang under the slab above.")]
        public PlacementSurface surface = PlacementSurface.Floor;
        [Tooltip("Whether it may go inside rooms, outside them, or both.")]
        public PlacementRegion placementRegion = PlacementRegion.Both;
        [Tooltip("Shares cells with other items instead of reserving them (rugs, small decor).")]
        public bool canOverlap;

        [Header("Footprint")]
        [Tooltip("Cells along x at rotation 0.")]
        [Min(1)] public int footprintWidth = 1;
        [Tooltip("Cells along z at rotation 0.")]
        [Min(1)] public int footprintDepth = 1;
        [Tooltip("Floors it reserves, counted upward.")]
        [Min(1)] public int footprintHeight = 1;

        [Header("Wall items")]
        [Tooltip("Height of a wall item above its floor.")]
        public float wallMountHeight = 1.5f;
        [Tooltip("Width a wall item takes along its wall.")]
        public float wallWidth = 1f;

        [Tooltip("Offset of the model from the footprint's centre (or from the wall point for wall items).")]
        public Vector3 pivotOffset;

        [Header("Light")]
        public bool isLight;
        public Color lightColor = new Color(1f, 0.9f, 0.75f);
        /// <summary>
        /// The minimum of 0 allows a light with no reach.
        /// </summary>
        [Tooltip("Reach of the light in metres.")]
        [Min(0f)] public float lightRadius = 4f;
    }
}
