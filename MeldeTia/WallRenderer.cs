/*
 * Keeps a building's wall meshes in step with its data and handles ray hits against them. Each
 * frame Update follows the wall set it is bound to, registers a surface painter when the source
 * becomes active, and compares stored revision, floor, mode and camera values with the current
 * ones. On any change, Rebuild works out per-wall room facing and outward normals, then lets
 * WallMeshBuilder fill two meshes: one on this object and one on a child whose renderer casts no
 * shadows. It then assigns per-submesh materials and property blocks, and caches both meshes'
 * vertex and triangle arrays for RaycastFace. Awake must run before Update, because it creates the
 * meshes, child renderer and style sheet.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Order 100 makes Unity run this Update after components with a lower order, such as the
    /// default 0. Revisions those scripts bump earlier in a frame are therefore seen in that same
    /// frame's check.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class WallRenderer : MonoBehaviour
    {
        /// <summary>
        /// Property IDs are resolved once for the type and reused by every ApplyMaterials call, so
        /// no string lookup happens per submesh.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BumpMapId = Shader.PropertyToID("_BumpMap");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");

        /// <summary>
        /// Compared with the squared length of the change between two unit horizontal forwards.
        /// 0.0001 equals a change of length 0.01, which is about 0.57 degrees of yaw, so smaller
        /// turns do not rebuild the mesh.
        /// </summary>
        private const float CameraTurnEpsilon = 0.0001f;

        [Header("Dimensions")]
        [SerializeField] private WallRenderSettings settings = new WallRenderSettings();

        [Header("References")]
        [SerializeField] private BuildToolController buildController;
        [Tooltip("Used for a surface whose style has no material assigned.")]
        [SerializeField] private Material fallbackMaterial;
        [Tooltip("Source of the foundation material for footings under free-standing walls (so they match the room foundation slab). Auto-found if left empty.")]
        [SerializeField] private RoomSurfaceRenderer roomSurfaces;

        [Header("Cutaway")]
        [Tooltip("Camera used by Angle cutaway mode. Defaults to Camera.main. (Mode is on BuildToolController.)")]
        [SerializeField] private Camera cutawayCamera;
        [Tooltip("How strongly a wall must face the camera before it is cut (0..1).")]
        [Range(0f, 1f)]
        [SerializeField] private float cutawayThreshold = 0.25f;

        [Header("Sides")]
        [Tooltip("Texture the side facing a room as Inner and the side facing outside as Outer. When off, Inner/Outer are fixed geometric sides.")]
        [SerializeField] private bool roomAwareSides = true;

        [Header("Default Styles")]
        [SerializeField] private WallSurfaceStyle outerStyle;
        /// <summary>
        /// Together with outerStyle, these seed the per-side defaults of the style sheet in
        /// BuildStyleSheet.
        /// </summary>
        [SerializeField] private WallSurfaceStyle innerStyle;
        [SerializeField] private WallSurfaceStyle topStyle;
        [SerializeField] private WallSurfaceStyle capStyle;

        private MeshFilter _filter;
        private MeshRenderer _renderer;
        private Mesh _mesh;
        /// <summary>
        /// Renderer on the child object made in CreateNoShadowRenderer; it draws the mesh family
        /// that WallMeshBuilder puts into _noShadowMesh.
        /// </summary>
        private MeshRenderer _noShadowRenderer;
        private Mesh _noShadowMesh;
        private MaterialPropertyBlock _propertyBlock;
        private WallStyleSheet _styles;
        private BuildingView _view;
        /// <summary>
        /// Wall set whose ConnectionsReplaced event this component is subscribed to; it is compared
        /// by reference to detect a building switch.
        /// </summary>
        private WallSystem _boundWalls;
        /// <summary>
        /// Wall set the last registered painter was built for, so a new painter is registered only
        /// when the set changes or the source turns active again.
        /// </summary>
        private WallSystem _painterWalls;
        private bool _wasActive;
        /// <summary>
        /// Copies of the mesh arrays taken after each rebuild; they stay null until the first
        /// rebuild, so RaycastFace reports no hit before then.
        /// </summary>
        private Vector3[] _shadowVerts, _noShadowVerts;
        private int[] _shadowTris, _noShadowTris;

        // The view's own building when this renderer sits under a view, else the live build controller.
        private IBuildingDataSource Source => _view != null ? _view : (IBuildingDataSource)buildController;

        /// <summary>Live appearance data — components read this to (re)paint walls as they build.</summary>
        public WallStyleSheet Styles => _styles;

        /// <summary>World length of one cell, for the painter's footprint math.</summary>
        public float CellLength => settings.cellLength;
        public float Thickness => settings.thickness;
        public float Height => settings.height;

        private void Reset()
        {
            // Each default style starts with no material and white colour, so ApplyMaterials uses
            // fallbackMaterial for it until one is assigned.
            outerStyle = new WallSurfaceStyle(null, Color.white);
            innerStyle = new WallSurfaceStyle(null, Color.white);
            topStyle = new WallSurfaceStyle(null, Color.white);
            capStyle = new WallSurfaceStyle(null, Color.white);
        }

        /// <summary>
        /// -1 acts as a "never built" marker, so the first Update sees a geometry change and
        /// rebuilds; MarkDirty sets it back to -1.
        /// </summary>
        private int _lastRevision = -1;
        private int _lastOpeningsRevision = -1;
        private int _lastRoomsRevision = -1;
        /// <summary>
        /// int.MinValue marker so the first floor value read counts as a level change.
        /// </summary>
        private int _lastClipY = int.MinValue;
        private WallCutawayMode _lastMode = (WallCutawayMode)(-1);
        private Vector3 _lastCameraForward;

        private void Awake()
        {
            // A BuildingView above this object makes it the data source; without one, Source falls
            // back to buildController.
            _view = GetComponentInParent<BuildingView>();
            _filter = GetComponent<MeshFilter>();
            _renderer = GetComponent<MeshRenderer>();
            _propertyBlock = new MaterialPropertyBlock();
            if (roomSurfaces == null)
            {
                // Under a view, the search stays inside that view's children (inactive ones
                // included), so each building takes its own foundation material; otherwise the
                // first one in the scene is used.
                roomSurfaces = _view != null ? _view.GetComponentInChildren<RoomSurfaceRenderer>(true)
                    : Object.FindFirstObjectByType<RoomSurfaceRenderer>();
            }

            _mesh = new Mesh { name = "Walls" };
            // Marked dynamic because Rebuild rewrites this mesh whenever walls, openings, rooms,
            // floor or camera change.
            _mesh.MarkDynamic();
            _filter.sharedMesh = _mesh;
            CreateNoShadowRenderer();
            if (cutawayCamera == null)
            {
                cutawayCamera = Camera.main;
            }

            // Built last, after the style fields are deserialized; Update and
            // OnConnectionsReplaced read _styles.
            BuildStyleSheet();
        }

        private void OnDestroy()
        {
            // Detaches from the wall set's event so a destroyed renderer is not called back; then
            // frees both meshes created in Awake.
            if (_boundWalls != null)
            {
                _boundWalls.ConnectionsReplaced -= OnConnectionsReplaced;
            }
            if (_mesh != null) Destroy(_mesh);
            if (_noShadowMesh != null) Destroy(_noShadowMesh);
        }

        /// <summary>Subscribes to whichever wall set is live — rebinds when a building switch swaps it.</summary>
        private void EnsureSubscribedToWalls()
        {
            // Update has already returned when Source is null, so walls here is null only when the
            // source has no wall set. In that case the old subscription is dropped and nothing is
            // marked dirty.
            var walls = Source?.Walls;
            if (walls == _boundWalls)
            {
                return;
            }

            if (_boundWalls != null)
            {
                _boundWalls.ConnectionsReplaced -= OnConnectionsReplaced;
            }

            _boundWalls = walls;
            if (_boundWalls != null)
            {
                _boundWalls.ConnectionsReplaced += OnConnectionsReplaced;
                // A newly bound wall set may differ from what was last drawn, so a rebuild is
                // forced even if its revision matches the stored one.
                MarkDirty();
            }
        }

        private void EnsureActivePainter()
        {
            // Example: a source that turns inactive and then active again with the same walls
            // registers a fresh painter, because _wasActive was false. A wall-set swap while
            // active also registers one, because _painterWalls differs.
            var active = Source != null && Source.IsActive;
            if (active && Source.Walls != null && (!_wasActive || Source.Walls != _painterWalls))
            {
                Source.RegisterPainter(new SurfacePainter(
                    Source.Walls, Source.Surfaces, Source.SurfaceCatalog, this, Source.PickDistance));
                _painterWalls = Source.Walls;
            }
            _wasActive = active;
        }

        private void OnConnectionsReplaced(WallNodeConnection old, IReadOnlyList<WallNodeConnection> replacements)
        {
            // Paint is moved onto the replacement connections before the rebuild is requested, so
            // the next mesh already shows it on the new pieces. Cell length lets the sheet map
            // paint by cell position.
            _styles?.MigratePaint(old, replacements, settings.cellLength);
            MarkDirty();
        }

        private void CreateNoShadowRenderer()
        {
            var go = new GameObject("WallsNoShadow");
            go.transform.SetParent(transform, false);
            // The child shares the parent's layer, so layer-based camera culling treats both wall
            // meshes alike.
            go.layer = gameObject.layer;
            var filter = go.AddComponent<MeshFilter>();
            _noShadowRenderer = go.AddComponent<MeshRenderer>();
            _noShadowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _noShadowMesh = new Mesh { name = "WallsInterior" };
            _noShadowMesh.MarkDynamic();
            filter.sharedMesh = _noShadowMesh;
        }

        private void BuildStyleSheet()
        {
            // outerStyle also serves as the sheet's base default, and then each of the four sides
            // gets its own. A new sheet replaces the previous one, together with whatever it held.
            _styles = new WallStyleSheet(outerStyle);
            _styles.SetSideDefault(WallSide.Outer, outerStyle);
            _styles.SetSideDefault(WallSide.Inner, innerStyle);
            _styles.SetSideDefault(WallSide.Top, topStyle);
            _styles.SetSideDefault(WallSide.Cap, capStyle);
        }

        /// <summary>Forces the wall mesh to be regenerated on the next update.</summary>
        public void MarkDirty() => _lastRevision = -1;

        private void OnValidate()
        {
            // Only acts in play mode after Awake has built a sheet, so inspector edits to the
            // default styles show up at once; in edit mode nothing happens.
            if (Application.isPlaying && _styles != null)
            {
                BuildStyleSheet();
                MarkDirty();
            }
        }

        private void Update()
        {
            if (Source == null)
            {
                return;
            }

            EnsureSubscribedToWalls();
            EnsureActivePainter();
            var walls = Source.Walls;
            if (walls == null)
            {
                return;
            }

            var openings = Source.Openings;
            // A missing openings or rooms set counts as revision 0. A set that appears or
            // disappears therefore triggers a rebuild only when its revision differs from the
            // stored one.
            var openingsRevision = openings != null ? openings.Revision : 0;
            var rooms = Source.Rooms;
            var roomsRevision = rooms != null ? rooms.Revision : 0;
            var cameraForward = ReadCameraForward();
            var clipY = Source.CurrentFloorY;
            var cutawayMode = Source.CutawayMode;

            var geometryChanged = walls.GeometryRevision != _lastRevision;
            var openingsChanged = openingsRevision != _lastOpeningsRevision;
            var roomsChanged = roomsRevision != _lastRoomsRevision;
            var levelChanged = clipY != _lastClipY;
            var modeChanged = cutawayMode != _lastMode;
            // Angle mode recuts as the camera orbits.
            var cameraTurned = cutawayMode == WallCutawayMode.Angle &&
                               (cameraForward - _lastCameraForward).sqrMagnitude > CameraTurnEpsilon;

            // With nothing changed, the previous meshes, materials and cached arrays stay as they
            // are.
            if (!geometryChanged && !openingsChanged && !roomsChanged && !cameraTurned && !levelChanged && !modeChanged)
            {
                return;
            }

            Rebuild(walls, cameraForward, clipY);
            // The stored values are updated only after Rebuild returns; if it throws, they stay
            // stale and the next frame tries again.
            _lastRevision = walls.GeometryRevision;
            _lastOpeningsRevision = openingsRevision;
            _lastRoomsRevision = roomsRevision;
            _lastClipY = clipY;
            _lastCameraForward = cameraForward;
            _lastMode = cutawayMode;
        }

        /// <summary>Horizontal camera forward in the building's local frame, or (0,0,1) if undefined.</summary>
        private Vector3 ReadCameraForward()
        {
            // Without a camera, every wall is cut as if viewed along local +Z.
            if (cutawayCamera == null)
            {
                return Vector3.forward;
            }

            var forward = cutawayCamera.transform.forward;
            var building = ResolveBuilding();
            if (building != null)
            {
                // Undoes the building's yaw. Example: yaw 90 and a world camera forward of (1,0,0)
                // rotate by -90 degrees about Y to (0,0,1), the building's local forward.
                forward = Quaternion.Euler(0f, -building.Yaw, 0f) * forward;
            }
            forward.y = 0f;
            // A camera looking straight down has no horizontal part left, so (0,0,1) is returned
            // instead of normalizing a zero vector.
            return forward.sqrMagnitude > Mathf.Epsilon ? forward.normalized : Vector3.forward;
        }

        /// <summary>
        /// The Building this renderer's walls belong to: the BuildingView's own Building
        /// when present, else buildController.ActiveBuilding (for renderers without a view).
        /// </summary>
        private Building ResolveBuilding()
        {
            // The view's own building takes precedence, so a renderer under a view never follows
            // the controller's active building.
            if (_view != null)
            {
                return _view.Building;
            }

            return buildController != null ? buildController.ActiveBuilding : null;
        }

        private void Rebuild(WallSystem walls, Vector3 cameraForward, int clipY)
        {
            // The cutaway mode is read from the source again here rather than passed in, but it
            // comes from the same frame's state that Update compared.
            var cutaway = new WallCutaway(Source.CutawayMode, settings.height, settings.lowHeight, cameraForward,
                cutawayThreshold, clipY, BuildOutwardNormals(walls));
            var facing = BuildFacing(walls);
            // Style and outset of the footings under free-standing walls, taken from the room surfaces.
            var footingStyle = roomSurfaces != null ? roomSurfaces.FoundationStyle : new WallSurfaceStyle(null, Color.white);
            var footingOutset = roomSurfaces != null ? roomSurfaces.FoundationOutset : 0f;
            var result = WallMeshBuilder.Build(walls, settings, _styles, facing, cutaway, Source.Openings, clipY,
                Source.FoundationHeight, footingStyle, footingOutset, _mesh, _noShadowMesh);
            // Each result list holds one style per submesh of its mesh, in order, matching the
            // material slots ApplyMaterials assigns.
            ApplyMaterials(_renderer, result.ShadowStyles);
            ApplyMaterials(_noShadowRenderer, result.NoShadowStyles);
            // Unity's mesh vertices and triangles properties return copies, so they are read once
            // per rebuild instead of on every raycast.
            _shadowVerts = _mesh.vertices;
            _shadowTris = _mesh.triangles;
            _noShadowVerts = _noShadowMesh.vertices;
            _noShadowTris = _noShadowMesh.triangles;
        }

        /// <summary>Nearest visible wall-face triangle hit by <paramref name="ray"/> (interior family
        /// included), with its world intersection point and face normal.</summary>
        public bool RaycastFace(Ray ray, out Vector3 point, out Vector3 normal)
        {
            // best starts at infinity and shrinks through both arrays, so the hit kept is the
            // nearest across both mesh families; false means neither mesh was hit.
            point = default;
            normal = default;
            var best = float.PositiveInfinity;
            NearestTriangle(ray, _shadowVerts, _shadowTris, ref best, ref point, ref normal);
            NearestTriangle(ray, _noShadowVerts, _noShadowTris, ref best, ref point, ref normal);
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// Walks triangles in threes; a partial trailing group is ignored by the t + 2 bound.
        /// </summary>
        private static void NearestTriangle(Ray ray, Vector3[] verts, int[] tris, ref float best,
            ref Vector3 point, ref Vector3 normal)
        {
            if (verts == null || tris == null)
            {
                return;
            }

            for (var t = 0; t + 2 < tris.Length; t += 3)
            {
                var v0 = verts[tris[t]];
                var v1 = verts[tris[t + 1]];
                var v2 = verts[tris[t + 2]];
                if (RayTriangle(ray, v0, v1, v2, out var d) && d < best)
                {
                    best = d;
                    point = ray.origin + ray.direction * d;
                    // The normal follows the triangle's winding and is not flipped toward the ray,
                    // so it can point away from the caller.
                    normal = Vector3.Cross(v1 - v0, v2 - v0).normalized;
                }
            }
        }

        /// <summary>
        /// Möller–Trumbore intersection with no back-face culling, since the absolute determinant
        /// is tested. Example: a ray from (0,0,-1) along (0,0,1) against (0,0,0),(1,0,0),(0,1,0)
        /// gives det -1, u 0, v 0 and t 1, a hit at v0.
        /// </summary>
        private static bool RayTriangle(Ray ray, Vector3 v0, Vector3 v1, Vector3 v2, out float t)
        {
            t = 0f;
            var e1 = v1 - v0;
            var e2 = v2 - v0;
            var p = Vector3.Cross(ray.direction, e2);
            var det = Vector3.Dot(e1, p);
            // A near-zero determinant means the ray runs parallel to the triangle's plane.
            if (Mathf.Abs(det) < 1e-7f)
            {
                return false;
            }

            var invDet = 1f / det;
            var s = ray.origin - v0;
            var u = Vector3.Dot(s, p) * invDet;
            if (u < 0f || u > 1f)
            {
                return false;
            }

            var q = Vector3.Cross(s, e1);
            var v = Vector3.Dot(ray.direction, q) * invDet;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }

            t = Vector3.Dot(e2, q) * invDet;
            // Hits at or behind the ray origin are rejected.
            return t > 1e-7f;
        }

        private void ApplyMaterials(MeshRenderer renderer, List<WallSurfaceStyle> styles)
        {
            // One material per style, in submesh order; a style without a material takes
            // fallbackMaterial, which may itself be empty.
            var materials = new Material[styles.Count];
            for (var i = 0; i < styles.Count; i++)
            {
                materials[i] = styles[i].material != null ? styles[i].material : fallbackMaterial;
            }
            renderer.sharedMaterials = materials;

            for (var i = 0; i < styles.Count; i++)
            {
                var style = styles[i];
                // The block is cleared for every submesh so textures and values from the previous
                // style do not carry over to the next slot.
                _propertyBlock.Clear();
                _propertyBlock.SetColor(BaseColorId, style.color);
                // Texture, metallic, smoothness and tiling overrides are set only for styles with
                // a base map; other styles keep the material's own values and only get a colour.
                if (style.baseMap != null)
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
                // The grid binding is added last to every submesh's block, whether or not the
                // style is textured.
                InteriorGridBinding.Bind(_propertyBlock, _view);
                renderer.SetPropertyBlock(_propertyBlock, i);
            }
        }

        private WallFacing BuildFacing(WallSystem walls)
        {
            // With room-aware sides off, or no rooms, the map stays empty and the false flag marks
            // the facing as purely geometric.
            var map = new Dictionary<WallNodeConnection, WallFacing.Facing>();
            var rooms = Source.Rooms;
            if (!roomAwareSides || rooms == null)
            {
                return new WallFacing(map, false);
            }

            foreach (var connection in walls.Connections)
            {
                // Positions are integer-based, which is why the y value can be compared directly
                // with a room's level.
                var a = (Vector3)connection.NodeA.Position;
                var b = (Vector3)connection.NodeB.Position;
                var dir = b - a;
                dir.y = 0f;
                if (dir.sqrMagnitude < Mathf.Epsilon)
                {
                    continue;
                }

                var midpoint = (a + b) * 0.5f;
                // Samples 0.5 world units either side of the midpoint. Example: A(0,0,0) to
                // B(4,0,0) gives a perpendicular of (0,0,0.5) and samples (2,0.5) and (2,-0.5) in
                // XZ.
                var perp = new Vector3(-dir.z, 0f, dir.x).normalized * 0.5f;
                map[connection] = new WallFacing.Facing
                {
                    PlusFacesRoom = PointInAnyRoom(rooms.Rooms, midpoint.x + perp.x, midpoint.z + perp.z, connection.NodeA.Position.y),
                    MinusFacesRoom = PointInAnyRoom(rooms.Rooms, midpoint.x - perp.x, midpoint.z - perp.z, connection.NodeA.Position.y),
                };
            }

            return new WallFacing(map, true);
        }

        private static bool PointInAnyRoom(IReadOnlyList<Room> rooms, float x, float z, int level)
        {
            foreach (var room in rooms)
            {
                // A room's level is taken from the height of its first loop node, so only rooms on
                // the wall's own level count.
                if (room.Loop[0].Position.y == level && InRoom(room, x, z))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns, for each wall that bounds exactly one room outline, a horizontal unit vector
        /// pointing away from that room.
        /// </summary>
        private Dictionary<WallNodeConnection, Vector3> BuildOutwardNormals(WallSystem walls)
        {
            var map = new Dictionary<WallNodeConnection, Vector3>();
            var rooms = Source.Rooms;
            // Outward normals are read only by the Low and Angle cutaways, so Full skips the room
            // walk and passes an empty map.
            if (rooms == null || Source.CutawayMode == WallCutawayMode.Full)
            {
                return map;
            }

            // Count how many room outlines and holes reference each edge; only an edge referenced
            // exactly once gets an outward normal, oriented by its room's winding.
            var edgeReferences = new Dictionary<WallNodeConnection, int>();
            var perpendicular = new Dictionary<WallNodeConnection, Vector3>();
            // Example: a wall shared by two rooms is counted twice and gets no normal. A wall on
            // one room's outline only is counted once and keeps its normal.
            foreach (var room in rooms.Rooms)
            {
                var loop = room.Loop;
                // The sign of the loop's signed area gives its winding, which decides which
                // perpendicular faces into the room.
                var positiveWinding = RoomGeometry.SignedArea(loop) > 0f;
                for (var i = 0; i < loop.Count; i++)
                {
                    var edgeStart = loop[i];
                    // The loop may run against a connection's own A-to-B order; PlusPerpFacesRoom
                    // compares edgeStart with NodeA to account for that.
                    var connection = walls.GetConnection(edgeStart, loop[(i + 1) % loop.Count]);
                    if (connection == null)
                    {
                        continue;
                    }

                    edgeReferences.TryGetValue(connection, out var count);
                    edgeReferences[connection] = count + 1;
                    var edgeDir = (Vector3)(connection.NodeB.Position - connection.NodeA.Position);
                    if (edgeDir.sqrMagnitude < Mathf.Epsilon)
                    {
                        // A zero-length edge still counts as a reference but stores no
                        // perpendicular, so it never receives a normal.
                        continue;
                    }

                    var dirN = edgeDir.normalized;
                    var perp = new Vector3(-dirN.z, 0f, dirN.x);
                    // The perpendicular facing the room is negated, so the stored vector points
                    // out of it.
                    perpendicular[connection] = PlusPerpFacesRoom(connection, edgeStart, positiveWinding) ? -perp : perp;
                }

                foreach (var hole in room.Holes)
                {
                    for (var i = 0; i < hole.Count; i++)
                    {
                        // Hole edges only raise the count. An edge seen once, only as a hole edge,
                        // fails the perpendicular lookup and gets no normal.
                        var connection = walls.GetConnection(hole[i], hole[(i + 1) % hole.Count]);
                        if (connection != null)
                        {
                            edgeReferences.TryGetValue(connection, out var count);
                            edgeReferences[connection] = count + 1;
                        }
                    }
                }
            }

            foreach (var kvp in edgeReferences)
            {
                if (kvp.Value == 1 && perpendicular.TryGetValue(kvp.Key, out var normal))
                {
                    map[kvp.Key] = normal;
                }
            }

            return map;
        }

        /// <summary>
        /// A point counts as in the room when it lies inside the outline and outside every hole.
        /// </summary>
        private static bool InRoom(Room room, float x, float z)
        {
            if (!RoomGeometry.ContainsPoint(room.Loop, x, z))
            {
                return false;
            }

            foreach (var hole in room.Holes)
            {
                if (RoomGeometry.ContainsPoint(hole, x, z))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool PlusPerpFacesRoom(WallNodeConnection connection, WallNode edgeStart, bool positiveWinding)
        {
            // +perp faces the room when the winding is positive and the loop runs A -> B,
            // or when it is negative and the loop runs B -> A.
            var aFirst = connection.NodeA == edgeStart;
            return positiveWinding == aFirst;
        }
    }

    /// <summary>
    /// Dimension and tiling values passed to WallMeshBuilder and exposed through the renderer's
    /// CellLength, Thickness and Height.
    /// </summary>
    [System.Serializable]
    public class WallRenderSettings
    {
        [Tooltip("Wall height in world units.")]
        public float height = 3f;
        [Tooltip("Reduced wall height used by the Low / Angle cutaway modes.")]
        public float lowHeight = 0.6f;
        [Tooltip("Wall thickness in world units.")]
        public float thickness = 0.2f;
        [Tooltip("World length of one wall cell — the segment is subdivided into cells of this length.")]
        public float cellLength = 1f;
        [Tooltip("How many texture tiles span one cell (and one cell of height).")]
        public float tilesPerCell = 1f;
        [Tooltip("Max corner extension (as a multiple of thickness) before a sharp miter is dropped.")]
        public float miterLimit = 4f;

        /// <summary>
        /// World length of one texture tile. Example: cellLength 1 and tilesPerCell 2 give 0.5. A
        /// zero or negative tilesPerCell is clamped to Epsilon instead of dividing by zero.
        /// </summary>
        public float TileSize => cellLength / Mathf.Max(tilesPerCell, Mathf.Epsilon);
    }
}
