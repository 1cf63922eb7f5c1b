/*
 * Rebuilds one dynamic room-surface mesh whenever the building data changes, then gives each
 * submesh its material and property block. Each frame, Update reads walls, rooms, floor holes,
 * painted surfaces and the current floor height from the data source. It compares their revision
 * counters with the values stored after the last rebuild and calls Rebuild only when one differs.
 * Rebuild hands geometry to RoomSurfaceMeshBuilder, which fills the shared mesh and returns its
 * styles in submesh order. Materials and property blocks are then assigned by that same index.
 * RoomSurfaceSettings holds the slab dimensions passed to the builder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Builds the floor and ceiling of every <see cref="Room"/>, restricted to the current view level.
    /// Rebuilds whenever wall geometry, rooms, floor holes, painted surfaces or the view level change.
    ///
    /// One mesh, one submesh per surface style: floors, undersides and ceilings need different materials
    /// and several need tiling textures, which a single submesh could not give per face.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class RoomSurfaceRenderer : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private BuildToolController buildController;

        [Header("Dimensions")]
        [SerializeField] private RoomSurfaceSettings settings = new RoomSurfaceSettings();

        [Tooltip("Used for a surface whose style has no material assigned.")]
        [SerializeField] private Material fallbackMaterial;

        private BuildingView _view;

        [Header("Default Styles")]
        [SerializeField] private WallSurfaceStyle floorStyle;
        [SerializeField] private WallSurfaceStyle ceilingStyle;
        [Tooltip("Material for the ground-floor foundation slab (its sides, underside and the outset ledge) — " +
                 "so the foundation reads as distinct from the interior floor walked on inside.")]
        [SerializeField] private WallSurfaceStyle foundationStyle;

        private MeshFilter _filter;
        private MeshRenderer _renderer;
        private Mesh _mesh;
        private MaterialPropertyBlock _propertyBlock;
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapId   = Shader.PropertyToID("_BaseMap");
        private static readonly int BumpMapId   = Shader.PropertyToID("_BumpMap");
        private static readonly int MetallicId  = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessId= Shader.PropertyToID("_Smoothness");
        private static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");

        private RoomStyleSheet _styles;

        /// <summary>
        /// These hold the values Update compares against the live revisions and clip height; a
        /// mismatch on any one of them triggers a full rebuild.
        /// </summary>
        private int _lastRevision = -1;
        private int _lastRoomsRevision = -1;
        private int _lastFloorHolesRevision = -1;
        private int _lastSurfacesRevision = -1;
        private int _lastClipY = int.MinValue;

        /// <summary>
        /// Prefers the BuildingView found in the parents over the serialized controller; when
        /// neither is available, Update does nothing that frame.
        /// </summary>
        private IBuildingDataSource Source => _view != null ? (IBuildingDataSource)_view : buildController;

        /// <summary>Per-surface materials & colors — read by the interaction tools that paint surfaces.</summary>
        public RoomStyleSheet Styles => _styles;

        /// <summary>Style of the ground-floor (foundation) slab — its sides, underside and outset ledge.</summary>
        public WallSurfaceStyle FoundationStyle => foundationStyle;

        /// <summary>How far the ground-floor foundation extends outward beyond the wall outline (plinth ledge). World units.</summary>
        public float FoundationOutset => Mathf.Max(0f, settings.foundationOutset);

        /// <summary>Vertical offset of the floor's top above its room level — the height a character stands at.</summary>
        public float FloorOffset => settings.floorOffset;

        /// <summary>
        /// Each default style starts with no material and a white color, so these surfaces render
        /// with fallbackMaterial tinted white until styles are assigned.
        /// </summary>
        private void Reset()
        {
            floorStyle = new WallSurfaceStyle(null, Color.white);
            ceilingStyle = new WallSurfaceStyle(null, Color.white);
            foundationStyle = new WallSurfaceStyle(null, Color.white);
        }

        private void Awake()
        {
            _view = GetComponentInParent<BuildingView>();
            _filter = GetComponent<MeshFilter>();
            _renderer = GetComponent<MeshRenderer>();
            _propertyBlock = new MaterialPropertyBlock();

            _mesh = new Mesh { name = "RoomSurfaces" };
            // The mesh is marked dynamic because Rebuild replaces its contents each time the
            // building data changes.
            _mesh.MarkDynamic();
            _filter.sharedMesh = _mesh;

            BuildStyleSheet();
        }

        private void BuildStyleSheet()
        {
            // ceilingStyle fills both the second and third slots of the sheet, so those two
            // surfaces start out with the same look.
            _styles = new RoomStyleSheet(floorStyle, ceilingStyle, ceilingStyle, foundationStyle);
        }

        /// <summary>Force a rebuild on the next frame.</summary>
        public void MarkDirty() => _lastRevision = -1;

        private void OnValidate()
        {
            // Runs only in play mode after Awake has built a sheet; an inspector edit then
            // recreates the sheet and forces a rebuild on the next Update.
            if (Application.isPlaying && _styles != null)
            {
                BuildStyleSheet();
                MarkDirty();
            }
        }

        private void Update()
        {
            if (Source == null) return;

            WallSystem walls = Source.Walls;
            RoomSystem rooms = Source.Rooms;
            if (walls == null || rooms == null) return;

            FloorHoleSystem floorHoles = Source.FloorHoles;
            // A missing floor-hole or paint system counts as revision 0, so its absence alone
            // never triggers repeated rebuilds.
            int holesRevision = floorHoles != null ? floorHoles.Revision : 0;

            SurfacePaintSystem paint = Source.Surfaces;
            int surfacesRevision = paint != null ? paint.Revision : 0;

            int clipY = Source.CurrentFloorY;
            // All five values must match the stored ones to skip; changing the viewed level alone
            // is enough to regenerate every surface.
            if (walls.GeometryRevision == _lastRevision && rooms.Revision == _lastRoomsRevision
                && holesRevision == _lastFloorHolesRevision && surfacesRevision == _lastSurfacesRevision
                && clipY == _lastClipY)
            {
                return;
            }

            // The stored revisions are updated only after Rebuild returns, so if Rebuild throws
            // they stay stale and the next frame tries again.
            Rebuild(rooms, floorHoles, clipY);
            _lastRevision = walls.GeometryRevision;
            _lastRoomsRevision = rooms.Revision;
            _lastFloorHolesRevision = holesRevision;
            _lastSurfacesRevision = surfacesRevision;
            _lastClipY = clipY;
        }

        private void Rebuild(RoomSystem rooms, FloorHoleSystem floorHoles, int clipY)
        {
            // Integer height between the clip line and the base of the current level; for example
            // clipY 6, level 1 and spacing 3 give 6 - 3 = 3.
            int thickness = clipY - Source.CurrentLevel * Source.FloorSpacing;
            List<WallSurfaceStyle> styles = RoomSurfaceMeshBuilder.Build(rooms, floorHoles, settings, _styles,
                clipY, thickness, Source.FoundationHeight, Source.Surfaces, Source.SurfaceCatalog, _mesh);

            // The builder returns exactly one style per submesh, so index i here and in the loop
            // below refers to submesh i.
            Material[] materials = new Material[styles.Count];
            for (int i = 0; i < styles.Count; i++)
            {
                materials[i] = styles[i].material != null ? styles[i].material : fallbackMaterial;
            }
            _renderer.sharedMaterials = materials;

            for (int i = 0; i < styles.Count; i++)
            {
                WallSurfaceStyle style = styles[i];
                // The same block is reused for every submesh, so it is cleared first to keep one
                // submesh's textures from leaking into the next.
                _propertyBlock.Clear();
                _propertyBlock.SetColor(BaseColorId, style.color);
                // Texture maps, metallic, smoothness and tiling go into the block only for styles
                // without their own material; a style with a material keeps that material's maps
                // and gets only the color override.
                if (style.material == null && style.baseMap != null)
                {
                    _propertyBlock.SetTexture(BaseMapId, style.baseMap);
                    if (style.normalMap != null)
                    {
                        _propertyBlock.SetTexture(BumpMapId, style.normalMap);
                    }
                    _propertyBlock.SetFloat(MetallicId, style.metallic);
                    _propertyBlock.SetFloat(SmoothnessId, style.smoothness);
                    _propertyBlock.SetVector(BaseMapStId, style.baseMapST);
                }
                // Grid values are bound into the same block before it is applied, so every submesh
                // carries them.
                InteriorGridBinding.Bind(_propertyBlock, _view);
                _renderer.SetPropertyBlock(_propertyBlock, i);
            }
        }
    }

    /// <summary>Slab dimensions and which surfaces are generated.</summary>
    [System.Serializable]
    public class RoomSurfaceSettings
    {
        [Tooltip("Vertical offset of the floor top above the room's level (avoids z-fighting a ground plane).")]
        public float floorOffset = 0.0f;

        [Tooltip("Generate the walkable top surface of each floor slab.")]
        public bool generateFloors = true;

        [Tooltip("Generate the slab underside + edges (the thickness seen when an upper floor is cut out).")]
        public bool generateUndersides = true;

        [Tooltip("Thickness of an upper floor slab — visible at the edges when floors above are cut out. " +
                 "The ground-floor (foundation) slab instead uses BuildToolController.foundationHeight so it reaches down to the terrain.")]
        public float slabThickness = 0.3f;

        /// <summary>
        /// FoundationOutset exposes this value clamped at 0, but the settings object handed to the
        /// builder carries it unclamped.
        /// </summary>
        [Tooltip("Ground-floor (foundation) slab only: how far the slab extends outward beyond the wall outline, " +
                 "as a plinth ledge around the base. 0 = flush with the walls.")]
        public float foundationOutset = 0.25f;

        [Tooltip("World units covered by one texture tile.")]
        public float tileSize = 1f;
    }
}
