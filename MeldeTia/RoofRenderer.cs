/*
 * Keeps a roof mesh in step with the building data: each frame it follows the data source's
 * foundation height, and it rebuilds only when the wall geometry revision, room revision, clip
 * floor or cutaway mode has changed since the last build. A rebuild hands the settings and the
 * three styles to RoofMeshBuilder. It then fits one material slot and one per-slot colour to each
 * style it gets back. RoofSettings holds the serialized dimensions and toggles for that build.
 * RoomStyleSheet resolves a style for each surface type and room, using a per-room override if one
 * is set and the surface's default if not.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Stage of the building visual pipeline, parallel to WallRenderer.
    /// Owns roofs (caps for rooms with no room above) and parapets (rims around exposed roof edges).
    ///
    /// At runtime this GameObject is parented under the cut-away <see cref="BuildingView"/>, so
    /// <see cref="IBuildingDataSource.FoundationHeight"/> offsets the whole thing up out of the raised
    /// wall structure. The offset is transform-based, so the meshes themselves stay in world space.
    /// RoofRenderer follows the view's current raised/lowered height.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class RoofRenderer : MonoBehaviour
    {
        /// <summary>
        /// Passed unchanged to RoofMeshBuilder.Build on every rebuild; editing it in the inspector
        /// during play mode goes through OnValidate, which forces the next Update to rebuild.
        /// </summary>
        [Header("Dimensions")]
        [SerializeField] private RoofSettings settings = new RoofSettings();

        [Header("References")]
        [SerializeField] private BuildToolController buildController;

        /// <summary>
        /// Used by Rebuild for any material slot whose returned style has a null material.
        /// </summary>
        [Tooltip("Used for a surface whose style has no material assigned.")]
        [SerializeField] private Material fallbackMaterial;

        /// <summary>
        /// Found in Awake; while it is null, Source falls back to buildController.
        /// </summary>
        private BuildingView _view;

        /// <summary>
        /// Reset gives the roof and ceiling white and the parapet light grey, all with no material,
        /// so those slots render with fallbackMaterial.
        /// </summary>
        [Header("Styles")]
        [SerializeField] private WallSurfaceStyle roofStyle;
        [SerializeField] private WallSurfaceStyle ceilingStyle;
        [SerializeField] private WallSurfaceStyle parapetStyle;

        private MeshFilter _filter;
        private MeshRenderer _renderer;
        /// <summary>
        /// Created once in Awake and reused; each rebuild writes into this same instance rather
        /// than making a new mesh.
        /// </summary>
        private Mesh _mesh;
        private MaterialPropertyBlock _propertyBlock;

        /// <summary>
        /// These start as sentinels so the first Update is expected to rebuild. MarkDirty resets
        /// only the wall revision, which forces a rebuild as long as GeometryRevision is not -1.
        /// </summary>
        private int _lastRevision = -1;
        private int _lastRoomsRevision = -1;
        private int _lastClipY = int.MinValue;
        private WallCutawayMode _lastMode = (WallCutawayMode)(-1);

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// The cast gives both branches of the conditional the interface type, so a view found in
        /// the parent chain wins over the serialized controller.
        /// </summary>
        private IBuildingDataSource Source => _view != null ? (IBuildingDataSource)_view : buildController;

        private void Reset()
        {
            roofStyle = new WallSurfaceStyle(null, Color.white);
            ceilingStyle = new WallSurfaceStyle(null, Color.white);
            parapetStyle = new WallSurfaceStyle(null, new Color(0.7f, 0.7f, 0.7f));
        }

        private void Awake()
        {
            // GetComponentInParent also checks this GameObject itself before walking up the
            // hierarchy.
            _view = GetComponentInParent<BuildingView>();

            _filter = GetComponent<MeshFilter>();
            _renderer = GetComponent<MeshRenderer>();

            _propertyBlock = new MaterialPropertyBlock();

            _mesh = new Mesh
            {
                name = "Roofs",
            };
            // Hints to Unity that the mesh is rewritten often, which suits rebuilding on every
            // data change.
            _mesh.MarkDynamic();
            _filter.sharedMesh = _mesh;
        }

        public void MarkDirty() => _lastRevision = -1;

        /// <summary>
        /// Invalidating only during play mode leaves the revision cache alone while editing outside
        /// play.
        /// </summary>
        private void OnValidate()
        {
            if (Application.isPlaying) MarkDirty();
        }

        private void Update()
        {
            // Null when no BuildingView is above this object and buildController is unassigned;
            // nothing is moved or built then.
            if (Source == null) return;

            // Follow the foundation height (transform-based).
            Vector3 pos = transform.localPosition;
            // This runs before the revision check, so the height tracks a raised or lowered view
            // even on frames with no rebuild. Approximately skips rewriting the transform over
            // tiny float differences.
            if (!Mathf.Approximately(pos.y, Source.FoundationHeight))
            {
                transform.localPosition = new Vector3(pos.x, Source.FoundationHeight, pos.z);
            }

            WallSystem walls = Source.Walls;
            RoomSystem rooms = Source.Rooms;
            if (walls == null || rooms == null) return;

            int clipY = Source.CurrentFloorY;
            WallCutawayMode mode = Source.CutawayMode;
            // Roofs only when no cutaway is active.
            bool renderRoofs = mode == WallCutawayMode.Full;
            // All four keys must match to skip the rebuild. For example, switching from Full to
            // another cutaway mode changes mode, so the mesh is rebuilt with renderRoofs false.
            if (walls.GeometryRevision == _lastRevision
                && rooms.Revision == _lastRoomsRevision
                && clipY == _lastClipY
                && mode == _lastMode)
            {
                return;
            }

            // The cache is updated only after Rebuild returns, so if Rebuild throws, the keys stay
            // stale and the next frame tries again.
            Rebuild(walls, rooms, clipY, renderRoofs);
            _lastRevision = walls.GeometryRevision;
            _lastRoomsRevision = rooms.Revision;
            _lastClipY = clipY;
            _lastMode = mode;
        }

        private void Rebuild(WallSystem walls, RoomSystem rooms, int clipY, bool renderRoofs)
        {
            // The returned list is treated below as indexed by material slot: entry i supplies
            // slot i's material and colour.
            List<WallSurfaceStyle> styles = RoofMeshBuilder.Build(
                walls, rooms, settings,
                roofStyle, ceilingStyle, parapetStyle, clipY,
                Source.FloorSpacing,
                renderRoofs,
                _mesh
            );

            var materials = new Material[styles.Count];
            for (int i = 0; i < styles.Count; i++)
            {
                materials[i] = styles[i].material != null ? styles[i].material : fallbackMaterial;
            }
            // Replacing the whole array keeps the slot count equal to styles.Count, even when the
            // builder returns fewer or more styles than last time.
            _renderer.sharedMaterials = materials;

            for (int i = 0; i < styles.Count; i++)
            {
                // The block is shared across slots, so clearing it stops values set for the
                // previous slot from leaking into this one.
                _propertyBlock.Clear();
                _propertyBlock.SetColor(BaseColorId, styles[i].color);
                InteriorGridBinding.Bind(_propertyBlock, _view);
                // Giving each slot its own block lets slots share one material but differ in
                // colour, without making material instances.
                _renderer.SetPropertyBlock(_propertyBlock, i);
            }
        }
    }

    /// <summary>
    /// Serializable so Unity stores it inline on the RoofRenderer and shows it in the inspector.
    /// </summary>
    [System.Serializable]
    public class RoofSettings
    {
        [Tooltip("Cap rooms open to the sky with a flat roof on top of their walls.")]
        public bool generateRoofs = true;
        [Tooltip("Close the top of rooms open to the sky with a ceiling underside (seen from inside), even when the roof top surface is off. The interior ceiling, like a floor's underside.")]
        public bool generateCeilings = true;
        [Tooltip("Add a parapet rim around exposed roof edges.")]
        public bool generateParapets = true;

        [Tooltip("Thickness of the roof slab.")]
        public float slabThickness = 0.3f;
        [Tooltip("Height the parapet rises above the wall top. Must exceed the slab thickness to clear the roof.")]
        public float parapetHeight = 0.6f;
        [Tooltip("World units covered by one texture tile.")]
        public float tileSize = 1f;
        [Tooltip("World length of one parapet cell (texture tiling along the rim).")]
        public float cellLength = 1f;
        [Tooltip("Max corner extension (multiple of thickness) before a sharp parapet miter is dropped.")]
        public float miterLimit = 4f;

        [Tooltip("Wall height the roof sits on — set to match your wall height.")]
        public float wallHeight = 3f;
        [Tooltip("Wall thickness for the parapet width — set to match your wall thickness.")]
        public float wallThickness = 0.2f;
    }

    /// <summary>
    /// Per-surface styles, one per surface type, each with an optional per-room
    /// override that takes precedence over the default.
    /// </summary>
    public class RoomStyleSheet
    {
        /// <summary>
        /// Defaults are read at resolve time, so changing one with a Set*Default method affects
        /// every room that has no override.
        /// </summary>
        private WallSurfaceStyle _floorDefault;
        private WallSurfaceStyle _ceilingDefault;
        private WallSurfaceStyle _roofDefault;
        private WallSurfaceStyle _foundationDefault;

        private readonly Dictionary<Room, WallSurfaceStyle> _floorOverrides = new Dictionary<Room, WallSurfaceStyle>();
        private readonly Dictionary<Room, WallSurfaceStyle> _ceilingOverrides = new Dictionary<Room, WallSurfaceStyle>();
        private readonly Dictionary<Room, WallSurfaceStyle> _roofOverrides = new Dictionary<Room, WallSurfaceStyle>();
        private readonly Dictionary<Room, WallSurfaceStyle> _foundationOverrides = new Dictionary<Room, WallSurfaceStyle>();

        public RoomStyleSheet(WallSurfaceStyle floorDefault, WallSurfaceStyle ceilingDefault,
            WallSurfaceStyle roofDefault, WallSurfaceStyle foundationDefault)
        {
            _floorDefault = floorDefault;
            _ceilingDefault = ceilingDefault;
            _roofDefault = roofDefault;
            _foundationDefault = foundationDefault;
        }

        public void SetFloorDefault(WallSurfaceStyle style) => _floorDefault = style;
        public void SetCeilingDefault(WallSurfaceStyle style) => _ceilingDefault = style;
        public void SetRoofDefault(WallSurfaceStyle style) => _roofDefault = style;
        public void SetFoundationDefault(WallSurfaceStyle style) => _foundationDefault = style;

        /// <summary>
        /// The indexer replaces an existing override for the same room, and each Clear method does
        /// nothing if the room has none. A null room throws, because Dictionary rejects null keys.
        /// </summary>
        public void SetFloor(Room room, WallSurfaceStyle style) => _floorOverrides[room] = style;
        public void ClearFloor(Room room) => _floorOverrides.Remove(room);
        public void SetCeiling(Room room, WallSurfaceStyle style) => _ceilingOverrides[room] = style;
        public void ClearCeiling(Room room) => _ceilingOverrides.Remove(room);
        public void SetRoof(Room room, WallSurfaceStyle style) => _roofOverrides[room] = style;
        public void ClearRoof(Room room) => _roofOverrides.Remove(room);
        public void SetFoundation(Room room, WallSurfaceStyle style) => _foundationOverrides[room] = style;
        public void ClearFoundation(Room room) => _foundationOverrides.Remove(room);

        /// <summary>
        /// For example, after SetRoof(a, s), ResolveRoof(a) returns s while ResolveRoof(b) returns
        /// the roof default. After ClearRoof(a), room a gets the default again.
        /// </summary>
        public WallSurfaceStyle ResolveFloor(Room room) => _floorOverrides.TryGetValue(room, out var s) ? s : _floorDefault;
        public WallSurfaceStyle ResolveCeiling(Room room) => _ceilingOverrides.TryGetValue(room, out var s) ? s : _ceilingDefault;
        public WallSurfaceStyle ResolveRoof(Room room) => _roofOverrides.TryGetValue(room, out var s) ? s : _roofDefault;
        public WallSurfaceStyle ResolveFoundation(Room room) => _foundationOverrides.TryGetValue(room, out var s) ? s : _foundationDefault;
    }
}
