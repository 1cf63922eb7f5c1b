using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace MeldeTia
{
	/// <summary>
	/// Coordinates the axonometric build tools: owns the wall/room systems and the tool set, maps the
	/// cursor (through the camera onto the current floor's plane) to the current floor's 3D cell, and
	/// routes pointer input to the active tool. Every object lives in the active <see cref="Building"/>'s
	/// local frame — the grid, snapping, raycasts and rendering all work in that local space; only the
	/// cursor's ground plane is in world space.
	/// </summary>
	[RequireComponent(typeof(BuildToolVisualizer))]
	public class BuildToolController : MonoBehaviour, IBuildingDataSource, IPathDoorwaySource
	{
		[Header("References")]
		[SerializeField] private Camera targetCamera;

		[Header("Ground Plane")]
		[SerializeField] private float groundHeight;
		[Header("Floors")]
		[Tooltip("Vertical distance (in cells/world units) between floor levels.")]
		[SerializeField] private int floorSpacing = 3;

		[Tooltip("Height the whole building sits above ground on its foundation. Every building renderer (walls, floors, roofs, openings, objects, interior light) lifts by this, and the ground floor's slab is this thick so it reaches down to the terrain. 0 = sits flat on the ground.")]
		[SerializeField] private float foundationHeight = 0.7f;

		[Header("Tool Settings")]
		[Tooltip("Distance (in cells) within which a new node snaps onto an existing node.")]
		[SerializeField] private float nodeSnapDistance = 0.5f;

		[Tooltip("Pick radius (in cells) for selecting walls/nodes with the delete & move tools.")]
		[SerializeField] private float pickDistance = 0.5f;

		[Tooltip("Distance (in cells) within which placing a node on a wall splits it.")]
		[SerializeField] private float splitDistance = 0.5f;

		[Header("Placeable Objects")]
		[Tooltip("Catalogue of objects the Place Object tool ([) can drop into the building.")]
		[SerializeField] private PlaceableObjectCatalog placeableCatalog;

		[Tooltip("Global override: let any object be placed anywhere, ignoring footprint/wall/region/overlap checks (objects may clip through walls and each other). For free-form decorating.")]
		[SerializeField] private bool allowObjectClipping;

		[Header("Openings")]
		[Tooltip("Catalogue of door/window types the Place Opening tool (7) cycles with Tab.")]
		[SerializeField] private OpeningCatalog openingCatalog;

		[Header("Surface Painting")]
		[Tooltip("Catalogue of surface styles the Paint tool (P) cycles with Tab.")]
		[SerializeField] private SurfaceStyleCatalog surfaceCatalog;

		[Header("Cutaway")]
		[Tooltip("Shared building-view mode read by the wall and roof renderers. Cycle with C.")]
		[SerializeField] private WallCutawayMode cutawayMode;

		[Header("Gizmos")]
		[SerializeField] private float nodeRadius = 0.15f;

		[Tooltip("Width of the wall/preview overlay lines — match the wall renderer's thickness.")]
		[SerializeField] private float wallThickness = 0.2f;

		[Tooltip("Single translucent colour for build lines on floors other than the active one.")]
		[SerializeField] private Color inactiveFloorColor = new Color(1f, 1f, 1f, 0.1f);
		[SerializeField] private Color nodeColor = Color.cyan;
		[SerializeField] private Color wallColor = Color.white;
		[SerializeField] private Color previewColor = Color.yellow;
		[SerializeField] private Color highlightColor = Color.red;
		[SerializeField] private Color roomColor = Color.green;
		[SerializeField] private float roomMarkerRadius = 0.2f;

		[Header("Build Grid")]
		[Tooltip("Draw a reference grid around the cursor on the active floor. Toggle in play with G.")]
		[SerializeField] private bool showGrid = true;
		[Tooltip("Grid patch size in cells (square, follows the cursor). Keep it ≥ 2× the falloff radius.")]
		[SerializeField] private int gridExtent = 48;
		[Tooltip("Grid line colour — keep it faint so it reads as a background reference.")]
		[SerializeField] private Color gridColor = new Color(1f, 1f, 1f, 0.08f);
		[Tooltip("Distance (cells) from the cursor at which the grid is at full strength before it fades.")]
		[SerializeField] private float gridFalloffRadius = 10f;
		[Tooltip("Width (cells) of the soft fade past the falloff radius, where the grid trails off to nothing.")]
		[SerializeField] private float gridFalloffFade = 6f;
		[Tooltip("Grid line thickness in world units (lines are drawn as flat quads, so this is real width).")]
		[SerializeField] private float gridLineThickness = 0.04f;

		private readonly List<Building> _buildings = new List<Building>();
		private Building _active;
		private WallSystem _walls;
		private RoomSystem _rooms;
		private OpeningSystem _openings;
		private StairSystem _stairs;
		private PlacedObjectSystem _placedObjects;
		private SurfacePaintSystem _surfaces;
		private FloorHoleSystem _floorHoles;
		private BuildingNavGraph _navGraph;
		private Pathfinder _pathfinder;
		private BuildToolContext _context;
		private readonly List<BuildTool> _tools = new List<BuildTool>();
		private int _placeObjectTool;
		private int _deleteObjectTool;
		private int _paintWallTool;
		private int _paintFloorTool;
		private int _eraseTool;
		private int _cutHoleTool;
		private int _deleteHoleTool;
		private bool _placementValid = true;
		private readonly GizmoShapeDrawer _gizmoDrawer = new GizmoShapeDrawer();

		private BuildTool _activeTool;
		private bool _interacting;
		private Building _placingBuilding;
		private int _currentLevel;
		private Vector3Int _hoverCell;
		private bool _hasHoverCell;

		private const float RotationStepDegrees = 15f;

		public WallSystem Walls => _walls;
		public RoomSystem Rooms => _rooms;
		public OpeningSystem Openings => _openings;
		public StairSystem Stairs => _stairs;
		public PlacedObjectSystem PlacedObjects => _placedObjects;
		public SurfacePaintSystem Surfaces => _surfaces;
		public FloorHoleSystem FloorHoles => _floorHoles;
		/// <summary>The active <see cref="Building"/> (its registry); null until the first one exists.</summary>
		public Building ActiveBuilding => _active;
		public IReadOnlyList<Building> Buildings => _buildings;
		/// <summary>The build tool is always usable — it has no mode to switch on.</summary>
		public bool IsActive => true;

		/// <summary>The surface-style catalogue — the palette lists its names.</summary>
		public SurfaceStyleCatalog SurfaceCatalog => surfaceCatalog;

		/// <summary>The opening catalogue — the palette lists its door/window names.</summary>
		public OpeningCatalog OpeningCatalog => openingCatalog;

		/// <summary>The placeable-object catalogue — the palette lists its names.</summary>
		public PlaceableObjectCatalog PlaceableCatalog => placeableCatalog;

		/// <summary>The Place Object tool's selected catalogue entry (the palette's selected-object line).</summary>
		public int SelectedObjectIndex
		{
			get => _placeObjectTool >= 0 && _tools.Count > _placeObjectTool && _tools[_placeObjectTool] is PlaceObjectTool t ? t.SelectedIndex : 0;
			set { if (_placeObjectTool >= 0 && _tools.Count > _placeObjectTool && _tools[_placeObjectTool] is PlaceObjectTool t) t.SelectedIndex = value; }
		}

		/// <summary>The Place Opening tool's selected kind (UI binds this).</summary>
		public int SelectedOpeningIndex
		{
			get { foreach (var t in _tools) if (t is PlaceOpeningTool p) return p.SelectedIndex; return 0; }
			set { foreach (var t in _tools) if (t is PlaceOpeningTool p) { p.SelectedIndex = value; return; } }
		}

		/// <summary>The pick radius (cells) for selecting and deleting.</summary>
		public float PickDistance => pickDistance;

		/// <summary>The Paint tool's palette state (face / style / colour / eyedropper-armed) — one-way from UI; the tool reads it.</summary>
		public WallPaintFace PaintFace { get => _context == null ? WallPaintFace.Both : _context.PaintFace; set { if (_context != null) _context.PaintFace = value; } }
		public int PaintStyleIndex { get => _context == null ? 0 : _context.PaintStyleIndex; set { if (_context != null) _context.PaintStyleIndex = value; } }
		public Color PaintColor { get => _context == null ? Color.white : _context.PaintColor; set { if (_context != null) _context.PaintColor = value; } }
		public bool PickArmed { get => _context != null && _context.PickArmed; set { if (_context != null) _context.PickArmed = value; } }
		public void SetPickArmed(bool value) { if (_context != null) _context.PickArmed = value; }

		/// <summary>Cycles the shared building-view mode: Full → Low → Angle → Full. Wired to C.</summary>
		public void CycleCutaway()
		{
			cutawayMode = (WallCutawayMode)(((int)cutawayMode + 1) % 3);
		}

		/// <summary>Lets the painter renderer answer the eyedropper's surface raycast.</summary>
		public void RegisterPainter(ISurfacePainter painter)
		{
			if (_context != null) _context.Painter = painter;
		}

		/// <summary>The A* walk graph for the active building — the builder's test character walks it.</summary>
		public Pathfinder Pathfinder => _pathfinder;

		/// <summary>The navigation graph the pathfinder walks.</summary>
		public INavGraph NavGraph => _navGraph;

		public BuildTool ActiveTool => _activeTool;
		public IReadOnlyList<BuildTool> Tools => _tools;
		public int CurrentLevel => _currentLevel;
		public int FloorSpacing => floorSpacing;
		public float FoundationHeight => foundationHeight;
		/// <summary>World-Y of the current floor (groundHeight + level × floorSpacing) — the snapping/rendering plane.</summary>
		public int CurrentFloorY => Mathf.RoundToInt(groundHeight) + _currentLevel * floorSpacing;
		/// <summary>The shared building cutaway mode the wall/roof renderers read.</summary>
		public WallCutawayMode CutawayMode => cutawayMode;

		/// <summary>Whether the build grid is shown — the toggle AND an armed tool (disarm to see the bare terrain).</summary>
		public bool ShowGrid => showGrid && _armed;

		/// <summary>Disarm/re-arm the build mode (the palette's buildbox button) — unarmed, clicks pass through to the terrain.</summary>
		public void SetArmed(bool value)
		{
			_armed = value;
		}
		private bool _armed = true;
		public int GridExtent => gridExtent;
		public Color GridColor => gridColor;
		public float GridFalloffRadius => gridFalloffRadius;
		public float GridFalloffFade => gridFalloffFade;
		public float GridLineThickness => gridLineThickness;
		public Vector3Int HoverCell => _hoverCell;
		public bool HasHoverCell => _hasHoverCell;
		public Camera Camera => targetCamera;

		private void Reset()
		{
			targetCamera = Camera.main;
		}

		private void Awake()
		{
			if (targetCamera == null) targetCamera = Camera.main;
			if (GetComponent<BuildToolVisualizer>() == null) gameObject.AddComponent<BuildToolVisualizer>();

			_tools.Add(new BuildWallTool());
			_tools.Add(new BuildRoomTool());
			_tools.Add(new DeleteWallTool());
			_tools.Add(new DeleteRoomTool());
			_tools.Add(new MoveWallTool());
			_tools.Add(new MoveNodeTool());
			_tools.Add(new PlaceOpeningTool());
			_tools.Add(new DeleteOpeningTool());
			_tools.Add(new PlaceStairTool());
			_placeObjectTool = AddTool(new PlaceObjectTool());
			_deleteObjectTool = AddTool(new DeleteObjectTool());
			_paintWallTool = AddTool(new PaintSurfaceTool(PaintTarget.Walls));
			_paintFloorTool = AddTool(new PaintSurfaceTool(PaintTarget.Floors));
			_eraseTool = AddTool(new EraseSurfaceTool());
			_cutHoleTool = AddTool(new CutFloorHoleTool());
			_deleteHoleTool = AddTool(new DeleteFloorHoleTool());

			BindActive(CreateBuilding());
			SetActiveTool(0);
			_armed = false; // start disarmed until the build mode is armed.
		}

		private void OnEnable() => PathDoorwayDirectory.Register(this);

		private void OnDisable() => PathDoorwayDirectory.Unregister(this);

		/// <summary>Emits one <see cref="PathDoorway"/> per walkable placed door/window across ALL buildings — world position plus the surface normal yawed with its building.</summary>
		public void CollectDoorways(List<PathDoorway> result)
		{
			if (openingCatalog == null) return;
			foreach (var building in _buildings)
			{
				if (building == null) continue;
				var openings = building.Openings.Openings;
				for (int i = 0; i < openings.Count; i++)
				{
					// Openings whose catalogue entry is missing or not walkable are skipped, so
					// only doors and windows a character can pass through become doorways.
					var op = openings[i];
					var def = openingCatalog.Get(op.CatalogIndex);
					if (def == null || !def.Walkable) continue;
					var point = building.LocalToWorld(op.Center);
					var outward = Vector3.zero;
					var dir = op.Direction;
					dir.y = 0f;
					// An opening with no horizontal direction keeps a zero outward normal but is
					// still emitted with its point and width.
					if (dir.sqrMagnitude >= 1e-4f)
					{
						var world = Quaternion.Euler(0f, building.Yaw, 0f) * dir.normalized;
						world.y = 0f;
						if (world.sqrMagnitude >= 1e-6f)
						{
							world.Normalize();
							// A perpendicular of the horizontal direction, yawed into world space;
							// its sign is fixed just below, so the side it starts on does not
							// matter.
							outward = new Vector3(-world.z, 0f, world.x);
							// point the normal away from the building's origin.
							var fromOrigin = point - building.Origin;
							fromOrigin.y = 0f;
							if (Vector3.Dot(outward, fromOrigin) < 0f) outward = -outward;
						}
					}
					result.Add(new PathDoorway { Point = point, Outward = outward, Width = op.Width });
				}
			}
		}

		/// <summary>Creates a fresh <see cref="Building"/> and registers it in <see cref="Buildings"/> (its systems carry the scene's catalog refs and floor spacing).</summary>
		private Building CreateBuilding()
		{
			var building = new Building(placeableCatalog, floorSpacing);
			_buildings.Add(building);
			return building;
		}

		/// <summary>Points the tool set at a different building's systems — fresh nav graph, pathfinder, and tool context, and every tool re-binds. Does NOT touch the tools' transient editing state; callers cancel/deactivate first. Nav consumers re-read <see cref="Pathfinder"/> / <see cref="NavGraph"/> on building switch / load.</summary>
		private void BindActive(Building building)
		{
			_active = building;
			_walls = building.Walls;
			_rooms = building.Rooms;
			_openings = building.Openings;
			_stairs = building.Stairs;
			_placedObjects = building.PlacedObjects;
			_surfaces = building.Surfaces;
			_floorHoles = building.FloorHoles;
			_navGraph = new BuildingNavGraph(_walls, _openings, openingCatalog, _rooms, _stairs,
				Mathf.RoundToInt(groundHeight), floorSpacing);
			_pathfinder = new Pathfinder(_navGraph);
			// The painter is read from the old context before it is replaced; without this the
			// eyedropper's surface raycast would be lost on every building switch or load.
			var painter = _context?.Painter; // keep the paint radar bound across building switches
			_context = new BuildToolContext(_walls, _rooms, _openings, _stairs, placeableCatalog, openingCatalog, _placedObjects, _surfaces, surfaceCatalog, _floorHoles,
				nodeSnapDistance, pickDistance, splitDistance, floorSpacing);
			_context.Painter = painter;
			foreach (var tool in _tools) tool.Initialize(_context);
			// Resetting both cached revisions forces the next RefreshRooms to rebuild rooms and
			// prune placements against the newly bound wall system.
			_lastWallVersion = -1;
			_lastWallGeometry = -1;
		}

		/// <summary>Creates a new building and switches the editor to it (key N).</summary>
		public Building NewBuilding()
		{
			var building = CreateBuilding();
			_activeTool?.OnCancel();
			_interacting = false;
			BindActive(building);
			return building;
		}

		/// <summary>Rotates the ACTIVE building about its node centroid by moving its origin and yaw; frame, renderers, raycasts and the cursor projection follow automatically.</summary>
		public void RotateActive(float deltaDegrees)
		{
			if (_active == null || Mathf.Approximately(deltaDegrees, 0f)) return;
			Vector3 pivot = ActiveCentroidWorld();
			var rotation = Quaternion.Euler(0f, deltaDegrees, 0f);
			// Rotating the origin about the pivot and adding the same yaw turns the building in
			// place; a 90° turn with the pivot 2 cells east of the origin moves the origin around
			// that pivot instead of spinning the building about its origin.
			_active.Origin = pivot + rotation * (_active.Origin - pivot);
			_active.Yaw += deltaDegrees;
		}

		/// <summary>World position of the ACTIVE building's node centroid at local height zero (building origin as fallback for an empty one).</summary>
		private Vector3 ActiveCentroidWorld()
		{
			var nodes = _active.Walls.Nodes;
			// An empty building has no nodes to average, so its origin is the pivot and dividing
			// by a zero count is avoided.
			if (nodes.Count == 0) return _active.LocalToWorld(Vector3.zero);
			Vector3 sum = Vector3.zero;
			for (int i = 0; i < nodes.Count; i++) sum += nodes[i].Position;
			var centroid = sum / nodes.Count;
			centroid.y = 0f;
			return _active.LocalToWorld(centroid);
		}

		/// <summary>Begin click-to-place for a building: it's bound as active and follows the cursor until clicked/cancelled.</summary>
		public void BeginPlacingBuilding(Building building)
		{
			if (building == null || !_buildings.Contains(building)) return;
			_activeTool?.OnCancel();
			_interacting = false;
			BindActive(building);
			_placingBuilding = building;
		}

		/// <summary>Removes a building from the model — drops it from the registry and rebinds to another if it was active.</summary>
		public void RemoveBuilding(Building building)
		{
			if (building == null) return;
			_buildings.Remove(building);
			if (_placingBuilding == building) _placingBuilding = null;
			// The list must never be empty: BindActive below and PrepareForLoad/FinishLoad index
			// element 0.
			if (_buildings.Count == 0) CreateBuilding(); // the last building is never deleted
			// Rebinding also covers an active building that is no longer listed, so the tools
			// never keep pointing at systems of a removed building.
			if (_active == building || !_buildings.Contains(_active)) BindActive(_buildings[0]);
		}

		private void HandlePlacement()
		{
			var keyboard = Keyboard.current;
			if (keyboard != null)
			{
				if (keyboard.rKey.wasPressedThisFrame)
					_placingBuilding.Yaw += (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) ? -RotationStepDegrees : RotationStepDegrees;
				if (keyboard.escapeKey.wasPressedThisFrame)
				{
					// Escape removes the building outright, which also clears _placingBuilding, so
					// the method must stop before touching it again.
					RemoveBuilding(_placingBuilding); // cancel placement entirely
					return;
				}
			}
			// Slide the building so its centroid rides the ground point under the cursor (world positions, so fractional).
			if (TryGetGroundWorldPoint(out Vector3 point))
			{
				var centroid = LocalCentroid(_placingBuilding);
				var yaw = Quaternion.Euler(0f, _placingBuilding.Yaw, 0f);
				// The yawed local centroid is subtracted so the centroid, not the origin, lands on
				// the cursor; with a centroid of (4, 0, 2) and no yaw, a cursor at (10, 0, 10)
				// gives an origin of (6, 0, 8).
				_placingBuilding.Origin = new Vector3(point.x, 0f, point.z) - (yaw * new Vector3(centroid.x, 0f, centroid.z));
			}
			// Validity follows the building every frame (moves and rotations); a click on an invalid spot does nothing.
			_placementValid = IsPlacementValid(_placingBuilding);
			ReadPrimaryAction(out bool pressed, out _, out _);
			// Clearing _placingBuilding ends placement; the building keeps the origin and yaw it
			// had on the click.
			if (pressed && !IsPointerOverUI() && _placementValid) _placingBuilding = null;
		}

		/// <summary>Placement validity: footprint clear of every other building, and — inside a GameArea — fully within its bounds on buildable ground.</summary>
		private bool IsPlacementValid(Building building)
		{
			if (building == null) return false;
			var area = MeldeTia.GameArea.GameAreaSystem.Active;
			if (area != null)
			{
				// Bounds and buildable-ground checks apply only when a GameArea is active; without
				// one, only the overlap test with other buildings limits placement.
				if (!BuildingFootprint.InsideBounds(building, area.MinX, area.MinZ, area.MaxX, area.MaxZ)) return false;
				if (!BuildingFootprint.AllGroundNodesSatisfy(building, area.IsBuildablePoint)) return false;
			}
			foreach (var other in _buildings)
			{
				if (other != building && BuildingFootprint.Overlaps(building, other)) return false;
			}
			return true;
		}

		private static Vector3 LocalCentroid(Building building)
		{
			var nodes = building.Walls.Nodes;
			if (nodes.Count == 0) return Vector3.zero;
			Vector3 sum = Vector3.zero;
			for (int i = 0; i < nodes.Count; i++) sum += nodes[i].Position;
			var centroid = sum / nodes.Count;
			centroid.y = 0f;
			return centroid;
		}

		public bool IsPlacingBuilding => _placingBuilding != null;

		/// <summary>Creates and registers a new building without switching the editor to it (the palette's Buildings list).</summary>
		public Building AddBuilding() => CreateBuilding();

		/// <summary>Switches the editor's active building — rebinds the tool systems and re-initializes every tool against the new context (palette Buildings list / cell-click selection).</summary>
		public void SetActiveBuilding(Building building)
		{
			if (building == null || building == _active || !_buildings.Contains(building)) return;
			_activeTool?.OnCancel();
			_interacting = false;
			BindActive(building);
		}

		/// <summary>Resets to N empty <see cref="Buildings"/> before a project load (reuses the existing instances, grows/trims the list to
		/// <paramref name="count"/>, clears each one's systems) and keeps or picks the first as the active building. Returns the buildings in
		/// order. The caller fills the systems, then calls <see cref="FinishLoad"/> (which rebinds the tool systems).</summary>
		public IReadOnlyList<Building> PrepareForLoad(int count)
		{
			// At least one building is always kept, matching the rule that the registry is never
			// empty.
			count = Mathf.Max(1, count);
			while (_buildings.Count < count) CreateBuilding();
			while (_buildings.Count > count) _buildings.RemoveAt(_buildings.Count - 1);
			foreach (var b in _buildings) b.Clear();
			// Only the field is set here, not the systems; the tool systems still point at the old
			// instances until FinishLoad rebinds them.
			if (_active == null || !_buildings.Contains(_active)) _active = _buildings[0];
			return _buildings;
		}

		/// <summary>Rebinds the tool systems to <see cref="Buildings"/>[0] and re-resolves the current tool (call after filling a prepared-for-load set).</summary>
		public void FinishLoad()
		{
			// FinishLoad always binds element 0, regardless of which building PrepareForLoad kept
			// as active.
			BindActive(_buildings[0]);
			// BindActive reset the cached revisions to -1, so without this sync the next Update
			// would rebuild rooms over the loaded ones and prune placements.
			SyncRoomsVersion(); // a fresh load's rooms are already current — don't let the next Update rebuild over them
		}

		/// <summary>Cell-click selection (Alt+click). Cells resolve to their room (floor + 2D loop containment); empty cells fall back
		/// to the nearest wall segment on the current floor. Ends at <see cref="SetActiveBuilding"/>.</summary>
		private void TrySelectBuildingAt(Vector3 worldPoint)
		{
			int floorY = CurrentFloorY;
			Building hit = null;
			float hitScore = float.PositiveInfinity;
			foreach (var building in _buildings)
			{
				// Each building is tested in its own local frame, because rooms and walls are
				// stored in local coordinates.
				var local = building.WorldToLocal(worldPoint);
				// A room hit scores 0 and so beats any wall distance; otherwise the nearest wall
				// segment on this floor decides, and a building with no walls there scores
				// infinity.
				float score = PointInBuildingRoom(building, local, floorY) ? 0f : NearestWallDistance(building, local, floorY);
				if (score < hitScore)
				{
					hitScore = score;
					hit = building;
				}
			}
			// A 3-cell reject radius: clicking far empty ground must not switch.
			if (hit != null && hitScore <= 3f) SetActiveBuilding(hit);
		}

		private static bool PointInBuildingRoom(Building building, Vector3 localPoint, int floorY)
		{
			foreach (var room in building.Rooms.Rooms)
			{
				if (room.Loop.Count == 0) continue;
				// Rooms are matched to a floor by their first loop node's height.
				if (room.Loop[0].Position.y != floorY) continue;
				if (RoomGeometry.ContainsPoint(room.Loop, localPoint.x, localPoint.z)) return true;
			}
			return false;
		}

		private static float NearestWallDistance(Building building, Vector3 localPoint, int floorY)
		{
			float best = float.PositiveInfinity;
			var p = new Vector2(localPoint.x, localPoint.z);
			foreach (var connection in building.Walls.Connections)
			{
				if (connection.NodeA.Position.y != floorY) continue;
				var a = new Vector2(connection.NodeA.Position.x, connection.NodeA.Position.z);
				var b = new Vector2(connection.NodeB.Position.x, connection.NodeB.Position.z);
				best = Mathf.Min(best, DistancePointToSegment(p, a, b));
			}
			return best;
		}

		private static float DistancePointToSegment(Vector2 p, Vector2 a, Vector2 b)
		{
			var ab = b - a;
			float lenSq = ab.sqrMagnitude;
			// A zero-length segment falls back to its first endpoint, avoiding a division by zero.
			float t = lenSq > Mathf.Epsilon ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq) : 0f;
			return Vector2.Distance(p, a + t * ab);
		}

		private void Update()
		{
			// The clipping flag is pushed each frame so changes made in the inspector take effect
			// while playing.
			if (_placedObjects != null) _placedObjects.AllowClipping = allowObjectClipping;
			// The foliage tool owns the cursor/keys while it's active.
			if (FoliageToolController.Active) return;
			// The path editor is its own mode: it owns the cursor, and planks/props must not sit on the road it's editing.
			if (PathToolController.Active)
			{
				_hasHoverCell = false;
				return;
			}
			// While land unlocking is active, the cursor/keys belong to it.
			if (MeldeTia.GameArea.LandUnlockTool.Active) return;
			if (_placingBuilding != null)
			{
				HandlePlacement();
				// Rooms are still refreshed while placing, so the building's rooms stay current
				// even though tools do not run.
				RefreshRooms();
				return;
			}

			HandleToolSwitching();

			if (_armed && _activeTool != null)
			{
				// A pointer over UI skips tool input unless a drag is in progress, so a drag that
				// crosses the palette still receives its release.
				if (IsPointerOverUI() && !_interacting)
				{
					_hasHoverCell = false;
					_activeTool.OnHover(_hoverCell, false);
					RefreshRooms();
					return;
				}

				bool onTerrain = TryGetGroundCell(out Vector3Int cell);
				_hoverCell = cell;
				_hasHoverCell = onTerrain;
				// Build anywhere; only a GameArea's unbuildable cell blocks it.
				var hoverWorld = _active != null ? _active.LocalToWorld(cell) : cell;
				var area = MeldeTia.GameArea.GameAreaSystem.Active;
				// Build validity uses the snapped cell carried back to world space, so the
				// GameArea is queried at the position the building will actually occupy.
				bool buildable = onTerrain && (area == null || area.IsBuildablePoint(hoverWorld.x, hoverWorld.z));

				// The build ray, in the active building's local frame (walls/openings/placements/rooms raycast against local positions).
				if (targetCamera != null)
				{
					var worldRay = targetCamera.ScreenPointToRay(ReadPointerScreenPosition());
					// Tools raycast walls and objects in local positions, so the screen ray is
					// moved into the active building's frame.
					_context.PointerRay = _active != null ? _active.WorldRayToLocal(worldRay) : worldRay;
				}

				ReadPrimaryAction(out bool pressed, out bool held, out bool released);
				// Alt+click selects a building and never reaches the tool, so selection cannot
				// also start a wall or placement.
				if (pressed && IsSelectModifierHeld() && !IsPointerOverUI()
					&& TryGetGroundWorldPoint(out Vector3 selectPoint))
				{
					TrySelectBuildingAt(selectPoint);
				}
				else if (pressed && buildable && !IsPointerOverUI())
				{
					_interacting = true;
					_activeTool.OnPointerDown(cell);
				}
				else if (held && _interacting && buildable)
				{
					_activeTool.OnPointerDrag(cell);
				}

				// Release is checked separately from press/drag so a click pressed and released in
				// one frame still ends the interaction; releasing over unbuildable ground cancels
				// instead of committing.
				if (released && _interacting)
				{
					_interacting = false;
					if (buildable) _activeTool.OnPointerUp(cell);
					else _activeTool.OnCancel();
				}

				_activeTool.OnHover(cell, buildable);
			}
			else
			{
				_hasHoverCell = false;
			}

			RefreshRooms();
		}

		private void RefreshRooms()
		{
			// Rooms rebuild only when the wall version changes, avoiding a full rebuild every
			// frame.
			if (_walls.Version != _lastWallVersion)
			{
				_rooms.Rebuild(_walls);
				_lastWallVersion = _walls.Version;
			}
			// Wall/opening GEOMETRY changes move/create floor ends (undo of a room delete, endpoint drags) —
			// prune placements against the CURRENT rooms (the version check runs first). Mid-drag is skipped.
			if (!_interacting && _walls.GeometryRevision != _lastWallGeometry)
			{
				_placedObjects.PruneOutsideRooms(_rooms, _walls);
				_lastWallGeometry = _walls.GeometryRevision;
			}
		}

		/// <summary>
		/// -1 never matches a real revision, so the first frame always rebuilds and prunes.
		/// </summary>
		private int _lastWallVersion = -1;
		private int _lastWallGeometry = -1;

		/// <summary>Rebuilds the room system against the CURRENT walls NOW (no version gate) — for use right after loading wall/opening
		/// data, so the restored rooms carry the right floorY/areas/kinds/perimeter openings without waiting for the next Update.</summary>
		public void RebuildRoomsNow()
		{
			_rooms.Rebuild(_walls);
			_lastWallVersion = _walls.Version;
			_lastWallGeometry = _walls.GeometryRevision;
		}

		/// <summary>After loading a saved wall set into <see cref="Walls"/> (which bumps its Version),
		/// syncs the room system's wall version so the next Update doesn't rebuild over the just-loaded rooms.</summary>
		public void SyncRoomsVersion()
		{
			_lastWallVersion = _walls.Version;
			_lastWallGeometry = _walls.GeometryRevision;
		}

		private int AddTool(BuildTool tool)
		{
			_tools.Add(tool);
			return _tools.Count - 1;
		}

		public void SetActiveTool(int index)
		{
			if (index < 0 || index >= _tools.Count) return;
			_activeTool?.OnDeactivated();
			_interacting = false;
			_activeTool = _tools[index];
			_activeTool.OnActivated();
			// Choosing a tool also arms the build mode, so key or palette selection re-enables
			// clicks on the terrain.
			_armed = true;
		}

		private void HandleToolSwitching()
		{
			var keyboard = Keyboard.current;
			if (keyboard == null) return;

			if (keyboard.digit1Key.wasPressedThisFrame) SetActiveTool(0); // walls
			else if (keyboard.digit2Key.wasPressedThisFrame) SetActiveTool(1); // rooms
			else if (keyboard.digit3Key.wasPressedThisFrame) SetActiveTool(2); // delete wall
			else if (keyboard.digit4Key.wasPressedThisFrame) SetActiveTool(3); // delete room
			else if (keyboard.digit5Key.wasPressedThisFrame) SetActiveTool(4); // move wall
			else if (keyboard.digit6Key.wasPressedThisFrame) SetActiveTool(5); // move node
			else if (keyboard.digit7Key.wasPressedThisFrame) SetActiveTool(6); // place opening (door/window)
			else if (keyboard.digit8Key.wasPressedThisFrame) SetActiveTool(7); // delete opening
			else if (keyboard.digit9Key.wasPressedThisFrame) SetActiveTool(8); // place stair (drag-orient floor hole)
			else if (keyboard.digit0Key.wasPressedThisFrame) SetActiveTool(_placeObjectTool); // place object
			else if (keyboard.leftBracketKey.wasPressedThisFrame) SetActiveTool(_placeObjectTool); // place object
			else if (keyboard.rightBracketKey.wasPressedThisFrame) SetActiveTool(_deleteObjectTool); // delete object
			else if (keyboard.pKey.wasPressedThisFrame) SetActiveTool((keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) ? _paintFloorTool : _paintWallTool); // paint a surface — Shift = floor tile
			else if (keyboard.oKey.wasPressedThisFrame) SetActiveTool(_eraseTool); // erase a surface/paint
			else if (keyboard.hKey.wasPressedThisFrame) SetActiveTool(_cutHoleTool); // cut a floor hole (atrium)
			else if (keyboard.jKey.wasPressedThisFrame) SetActiveTool(_deleteHoleTool); // patch a floor hole

			// Levels are clamped to 0 or above in SetLevel; there is no upper limit.
			if (keyboard.pageUpKey.wasPressedThisFrame) SetLevel(_currentLevel + 1);
			else if (keyboard.pageDownKey.wasPressedThisFrame) SetLevel(_currentLevel - 1);

			if (keyboard.cKey.wasPressedThisFrame) CycleCutaway();
			if (keyboard.gKey.wasPressedThisFrame) showGrid = !showGrid;
			if (keyboard.nKey.wasPressedThisFrame) NewBuilding();
			if (keyboard.escapeKey.wasPressedThisFrame)
			{
				_interacting = false;
				_activeTool?.OnCancel();
			}

			// Resolving an interior region's prompt: I = Interior, E = Courtyard.
			if (_rooms.PendingClassification != null)
			{
				if (keyboard.iKey.wasPressedThisFrame) _rooms.ResolvePending(RoomKind.Interior);
				else if (keyboard.eKey.wasPressedThisFrame) _rooms.ResolvePending(RoomKind.Courtyard);
			}
		}

		public void SetLevel(int level)
		{
			// A level change cancels the active tool, because a half-drawn wall would otherwise
			// continue on the wrong floor.
			level = Mathf.Max(0, level);
			if (level == _currentLevel) return;
			_activeTool?.OnCancel();
			_interacting = false;
			_currentLevel = level;
		}

		/// <summary>Casts the mouse ray (see <see cref="ReadPointerScreenPosition"/>) onto the current floor (the plane
		/// at its world Y) and snaps to the grid. Works even when the floor isn't visible or is occluded (unlike surface raycasting).</summary>
		private bool TryGetGroundCell(out Vector3Int cell)
		{
			cell = Vector3Int.zero;
			if (targetCamera == null) return false;

			int floorY = CurrentFloorY;
			var ray = targetCamera.ScreenPointToRay(ReadPointerScreenPosition());
			var plane = new Plane(Vector3.up, new Vector3(0f, floorY, 0f));
			// A ray parallel to or pointing away from the plane misses, leaving cell at zero and
			// reporting no hover cell.
			if (!plane.Raycast(ray, out float distance)) return false;

			// Snap to the ACTIVE building's grid; the stored cell is local, with the floor's Y.
			cell = _active != null ? _active.SnapWorldToCell(ray.GetPoint(distance), floorY) : Vector3Int.RoundToInt(ray.GetPoint(distance));
			cell.y = floorY;
			return true;
		}

		/// <summary>The cursor's point on the current floor's plane as a raw world position (continuous — objects are placed here, not snapped to whole cells).</summary>
		private bool TryGetGroundWorldPoint(out Vector3 point)
		{
			point = default;
			if (targetCamera == null) return false;
			var ray = targetCamera.ScreenPointToRay(ReadPointerScreenPosition());
			var plane = new Plane(Vector3.up, new Vector3(0f, CurrentFloorY, 0f));
			if (!plane.Raycast(ray, out float distance)) return false;
			point = ray.GetPoint(distance);
			return true;
		}

		private static bool IsPointerOverUI()
		{
			return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
		}

		private static bool IsSelectModifierHeld()
		{
			var keyboard = Keyboard.current;
			return keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);
		}

		private Vector2 ReadPointerScreenPosition()
		{
			var mouse = Mouse.current;
			return mouse == null ? Vector2.zero : mouse.position.ReadValue();
		}

		/// <summary>
		/// Primary-action edges, read from the left mouse button.
		/// </summary>
		private void ReadPrimaryAction(out bool pressed, out bool held, out bool released)
		{
			var mouse = Mouse.current;
			pressed = mouse != null && mouse.leftButton.wasPressedThisFrame;
			held = mouse != null && mouse.leftButton.isPressed;
			released = mouse != null && mouse.leftButton.wasReleasedThisFrame;
		}

		private void OnDrawGizmos()
		{
			DrawScene(_gizmoDrawer);
		}

		/// <summary>
		/// The scene content, drawn through an abstract <see cref="IShapeDrawer"/> — the seam between editor
		/// gizmos and the overlay renderer. The active building is edited and drawn entirely in its
		/// LOCAL frame (the frame matrix carries it to world).
		/// </summary>
		public void DrawScene(IShapeDrawer draw)
		{
			// Local-frame content under the active building's transform; world-space content after it.
			draw.Matrix = _active != null ? _active.Frame : Matrix4x4.identity;
			_walls?.Draw(draw, nodeColor, wallColor, nodeRadius, wallThickness, CurrentFloorY, inactiveFloorColor);
			_rooms?.Draw(draw, roomColor, roomMarkerRadius, CurrentFloorY);
			DrawStairs(draw);
			DrawHoverCell(draw);
			_activeTool?.Draw(draw, new GizmoStyle(nodeRadius, wallThickness, previewColor, highlightColor));
			draw.Matrix = Matrix4x4.identity;
			DrawBlockedPlacement(draw);
		}

		private void DrawBlockedPlacement(IShapeDrawer draw)
		{
			if (_placingBuilding == null || _placementValid) return;
			draw.Color = highlightColor;
			// The outline sits slightly above ground height so it is not hidden in the terrain
			// surface.
			float y = groundHeight + 0.05f;
			foreach (var loop in BuildingFootprint.GroundLoopsWorld(_placingBuilding))
			{
				for (int i = 0; i < loop.Count; i++)
				{
					var a = loop[i];
					// The modulo closes each loop by joining the last point back to the first.
					var b = loop[(i + 1) % loop.Count];
					draw.ThickLine(new Vector3(a.x, y, a.y), new Vector3(b.x, y, b.y), wallThickness);
				}
			}
		}

		/// <summary>Editor markers for the stairs — the lower cell and the column up to the next floor.</summary>
		private void DrawStairs(IShapeDrawer draw)
		{
			if (_stairs == null) return;
			draw.Color = Color.magenta;
			foreach (var stair in _stairs.Stairs)
			{
				// Markers stay on the build-grid plane (the real model goes to cell.y + foundation lift).
				var pos = new Vector3(stair.LowerCell.x + 0.5f, stair.LowerCell.y, stair.LowerCell.z + 0.5f);
				draw.WireCube(pos + Vector3.up * 0.1f, new Vector3(0.9f, 0.2f, 0.9f));
				draw.Line(pos, pos + Vector3.up * floorSpacing);
			}
		}

		/// <summary>
		/// Reference grid on the active floor (local space): a square patch following the cursor cell, each
		/// line's opacity eased down from full strength at <see cref="gridFalloffRadius"/> to zero
		/// <see cref="gridFalloffFade"/> cells further out. Lines go through the overlay (flat quads), so
		/// <see cref="gridLineThickness"/> is their world-unit width.
		/// </summary>
		public void DrawBuildGrid(IShapeDrawer draw)
		{
			// The grid is not drawn on the ground floor, only on upper levels with a hover cell.
			if (_currentLevel == 0 || !showGrid || !_hasHoverCell) return;

			draw.Matrix = _active != null ? _active.Frame : Matrix4x4.identity;
			int cx = _hoverCell.x, cz = _hoverCell.z;
			// The grid is lifted by the foundation plus a small margin so it draws just above the
			// floor slab instead of through it.
			float y = CurrentFloorY + foundationHeight + 0.02f;
			float inner = Mathf.Max(0f, gridFalloffRadius);
			// The fade width has a small minimum so the outer radius stays above the inner one for
			// InverseLerp.
			float outer = inner + Mathf.Max(0.01f, gridFalloffFade);
			// Looping to the rounded-up outer radius covers every segment that can still have any
			// opacity.
			int reach = Mathf.CeilToInt(outer);
			float baseAlpha = gridColor.a;

			for (int dx = -reach; dx <= reach; dx++)
				for (int dz = -reach; dz <= reach; dz++)
				{
					int ax = cx + dx, az = cz + dz;
					DrawGridSegment(draw, ax, az, ax + 1, az, cx, cz, inner, outer, baseAlpha, y);
					DrawGridSegment(draw, ax, az, ax, az + 1, cx, cz, inner, outer, baseAlpha, y);
				}
			draw.Matrix = Matrix4x4.identity;
		}

		private void DrawGridSegment(IShapeDrawer draw, int x0, int z0, int x1, int z1,
			int cx, int cz, float inner, float outer, float baseAlpha, float y)
		{
			// Fade is measured from each segment's midpoint; with a radius of 10 and fade of 6, a
			// segment 13 cells away sits halfway through the ease and gets half of the base alpha.
			float mx = (x0 + x1) * 0.5f - cx, mz = (z0 + z1) * 0.5f - cz;
			float dist = Mathf.Sqrt(mx * mx + mz * mz);
			float alpha = baseAlpha * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(inner, outer, dist)));
			// Nearly invisible segments are skipped to save draw calls.
			if (alpha <= 0.003f) return;
			var color = gridColor;
			color.a = alpha;
			draw.Color = color;
			draw.ThickLine(new Vector3(x0, y, z0), new Vector3(x1, y, z1), gridLineThickness);
		}

		private void DrawHoverCell(IShapeDrawer draw)
		{
			if (!_hasHoverCell || (_activeTool != null && !_activeTool.ShowHoverMarker)) return;
			draw.Color = previewColor;
			// In the active building's local frame, lifted by the foundation.
			Vector3 center = _hoverCell + Vector3.up * foundationHeight;
			draw.Sphere(center, nodeRadius * 0.75f);
		}
	}
}
