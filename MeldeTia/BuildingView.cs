using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// World transform plus the type-indexed accessor surface for ONE building. Each
    /// feature system keeps a single typed reference and reaches its containers through
    /// the matching property here, so renderers never name a concrete building class and
    /// adding a building type never changes any system code.
    /// </summary>
    public class BuildingView : MonoBehaviour, IBuildingDataSource
    {
        /// <summary>
        /// Both fields stay null until Bind; every accessor below guards against that.
        /// </summary>
        private Building _building;
        private BuildToolController _controller;

        /// <summary>The building this view renders; null until bound.</summary>
        public Building Building => _building;

        public WallRenderer WallRenderer { get; private set; }

        /// <summary>
        /// The interior occupancy grid texture bound through SetInteriorGrid. Null when nothing has bound it.
        /// </summary>
        public Texture InteriorGridTexture { get; private set; }

        /// <summary>
        /// The grid's world placement (x=originWorldX, y=originWorldZ, z=cellWorldSize, w=elevationY).
        /// Zero when nothing has bound it.
        /// </summary>
        public Vector4 InteriorGridParams { get; private set; }

        /// <summary>
        /// Binds the interior occupancy grid texture and its placement parameters.
        /// </summary>
        public void SetInteriorGrid(Texture texture, Vector4 gridParams)
        {
            // The texture and parameters are stored as given, with no null or range checks;
            // readers must cope with a null texture and zero parameters.
            InteriorGridTexture = texture;
            InteriorGridParams = gridParams;
        }

        /// <summary>
        /// Binding point called once per building when its view is created
        /// (normally through BuildingViewManager, which owns instantiation and lifetime).
        /// Stores the building and controller and resolves the wall renderer reference.
        /// Binding does not build or dirty anything.
        /// </summary>
        public void Bind(Building building, BuildToolController controller)
        {
            _building = building;
            _controller = controller;

            // Only the first Bind resolves the wall renderer; later binds keep the cached
            // reference, and inactive children are searched too so a disabled wall renderer is
            // still found.
            if (WallRenderer == null)
            {
                WallRenderer = GetComponentInChildren<WallRenderer>(true);
            }
            
        }

        // ── IBuildingDataSource typed collection accessors ────────────────────────────
        public WallSystem Walls => _building?.Walls;
        /// <summary>
        /// Each collection accessor returns null until Bind supplies a building, so renderers must
        /// null-check before use.
        /// </summary>
        public RoomSystem Rooms => _building?.Rooms;
        public OpeningSystem Openings => _building?.Openings;
        public StairSystem Stairs => _building?.Stairs;
        public PlacedObjectSystem PlacedObjects => _building?.PlacedObjects;
        public SurfacePaintSystem Surfaces => _building?.Surfaces;
        public FloorHoleSystem FloorHoles => _building?.FloorHoles;

        // ── Shared (non-per-building) tool state, read through the controller ─────────
        public float FoundationHeight => _controller != null ? _controller.FoundationHeight : 0f;
        public int CurrentFloorY => _controller != null ? _controller.CurrentFloorY : 0;
        /// <summary>Raw integer level (0,1,2,…), read from the controller.</summary>
        public int CurrentLevel => _controller != null ? _controller.CurrentLevel : 0;
        /// <summary>
        /// Without a controller these fall back to fixed defaults, e.g. spacing 3, pick distance
        /// 0.5 and selected-floor cutaway, so a view rendered before binding still gets usable
        /// numbers.
        /// </summary>
        public int FloorSpacing => _controller != null ? _controller.FloorSpacing : 3;
        public WallCutawayMode CutawayMode => _controller != null ? _controller.CutawayMode : WallCutawayMode.Low;
        public BuildTool ActiveTool => _controller != null ? _controller.ActiveTool : null;
        public SurfaceStyleCatalog SurfaceCatalog => _controller != null ? _controller.SurfaceCatalog : null;
        public OpeningCatalog OpeningCatalog => _controller != null ? _controller.OpeningCatalog : null;
        public float PickDistance => _controller != null ? _controller.PickDistance : 0.5f;

        /// <summary>
        /// Whether this building is the controller's active one. The controller stays the
        /// source of truth for the active building; this just evaluates that rule once
        /// instead of each renderer re-deriving it.
        /// </summary>
        public bool IsActive => _controller != null && _building != null && _controller.ActiveBuilding == _building;

        /// <summary>
        /// Forwards a renderer's self-registration to the shared paint dispatcher — but
        /// only while this building is the active one.
        /// </summary>
        public void RegisterPainter(ISurfacePainter painter)
        {
            // A call made while this building is inactive is dropped, not queued; a renderer that
            // registers too early must register again once its building becomes active.
            if (IsActive)
            {
                _controller.RegisterPainter(painter);
            }
        }
    }
}
