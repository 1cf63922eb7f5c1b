using System;
using System.Collections.Generic;
using MeldeTia.GameArea;
using MeldeTia.Terrain;
using MeldeTia.Walls;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Builds and owns the navigation graph for the world ground: builds the graph out of
    /// building outlines, room floors and stair landings, so the pathfinder can walk a
    /// character between any two buildings — or two floors of one — down the stairs.
    ///
    /// The graph is rebuilt only when a building, fence or path revision changes.
    /// </summary>
    public sealed class WorldNavigation : MonoBehaviour
    {
        private const float DoorSillMax = 0.25f;
        private const float WallTolerance = 0.5f;

        [Tooltip("Source of placed buildings. Found automatically if left empty.")]
        [SerializeField] private BuildToolController buildController;

        /// <summary>
        /// Source of the path network. Characters prefer walking on its paths. Found
        /// automatically if left empty; if there is none, all ground is equally cheap
        /// (characters cross grass freely).
        /// </summary>
        [Tooltip("Source of the path network. Characters prefer walking on its paths. " +
                 "Found automatically if left empty; if there is none, all ground is " +
                 "equally cheap (characters cross grass freely).")]
        [SerializeField] private PathToolController pathController;

        /// <summary>
        /// Cost of walking one metre across open ground relative to walking it on a path
        /// (1 = no preference). Characters take any path route up to this many times
        /// longer than the straight grass line before they'll cut across grass — so a
        /// high value means they essentially always follow paths, only crossing grass
        /// when there is no path route at all (e.g. a building with no path to its door).
        /// 8 keeps them firmly on the walkways.
        /// </summary>
        [Tooltip("Cost of walking one metre across open ground relative to walking it on " +
                 "a path (1 = no preference). Characters take any path route up to this " +
                 "many times longer than the straight grass line before they'll cut " +
                 "across grass — so a high value means they essentially always follow " +
                 "paths, only crossing grass when there is no path route at all (e.g. a " +
                 "building with no path to its door). 8 keeps them firmly on the walkways.")]
        [SerializeField] private float offPathCost = 8f;

        /// <summary>
        /// Added to every building floor's computed surface height — nudge up/down if the pawn's
        /// feet sit slightly above/below the floor slab.
        /// </summary>
        [Tooltip("Added to every building floor's computed surface height — nudge up/down " +
                 "if the pawn's feet sit slightly above/below the floor slab.")]
        [SerializeField] private float floorSurfaceOffset = 0f;

        /// <summary>
        /// Treat every PathWall in the scene as a solid fence the character routes around.
        /// </summary>
        [Tooltip("Treat every PathWall in the scene as a solid fence the character routes around.")]
        [SerializeField] private bool includeFences = true;

        /// <summary>
        /// Log a one-line summary each time the nav graph rebuilds (path/fence/building
        /// counts) so it's obvious why characters do or don't prefer paths / route around
        /// fences. Turn off once happy.
        /// </summary>
        [Tooltip("Log a one-line summary each time the nav graph rebuilds (path/fence/" +
                 "building counts) so it's obvious why characters do or don't prefer " +
                 "paths / route around fences. Turn off once happy.")]
        [SerializeField] private bool logDiagnostics = true;

        [Tooltip("Flat ground height used only when there is no terrain in the scene.")]
        [SerializeField] private float flatGroundY = 0f;

        [Tooltip("Half-extent (world units) added around the obstacles, or used about the origin, " +
                 "when there is no GameAreaSystem to bound the walkable area.")]
        [SerializeField] private float fallbackHalfExtent = 200f;

        [Tooltip("Seconds between checks for building/fence changes that trigger a graph rebuild.")]
        [SerializeField] private float rescanInterval = 0.25f;

        private WorldNavGraph _graph;
        private Pathfinder _pathfinder;

        private PathFootprint _pathField;
        private PathCostField _costField;

        private readonly List<NavObstacle> _obstacles = new List<NavObstacle>();
        private readonly List<NavRoomData> _rooms = new List<NavRoomData>();
        private readonly List<NavStairData> _stairs = new List<NavStairData>();
        private readonly List<FloorPatch> _patches = new List<FloorPatch>();
        private readonly List<WallOpening> _openingBuffer = new List<WallOpening>();
        private int _maxLevel;
        private int _fenceSegmentCount;
        private int _lastSignature;
        private bool _built;
        private float _rescanTimer;

        /// <summary>The shared pathfinder characters navigate with.</summary>
        public Pathfinder Pathfinder => _pathfinder;

        public WorldNavGraph Graph => _graph;

        private void Awake()
        {
            if (buildController == null)
            {
                buildController = FindFirstObjectByType<BuildToolController>();
            }

            if (pathController == null)
            {
                pathController = FindFirstObjectByType<PathToolController>();
            }

            _graph = new WorldNavGraph(2);
            _pathfinder = new Pathfinder(_graph);
        }

        private void Update()
        {
            _rescanTimer -= Time.deltaTime;
            if (_built && _rescanTimer > 0f)
            {
                return;
            }

            // Floored at 0.05 s so a zero or negative interval cannot make the signature scan run
            // every frame.
            _rescanTimer = Mathf.Max(0.05f, rescanInterval);
            RebuildIfDirty();
        }

        /// <summary>Rebuilds the graph if any building, fence or path revision changed.</summary>
        public void RebuildIfDirty()
        {
            // The signature hashes revisions and transforms rather than geometry, so a change that
            // bumps none of them is not picked up until something else changes.
            int signature = ComputeSignature();
            if (_built && signature == _lastSignature)
            {
                return;
            }

            // Marked built before rebuilding, so a rebuild that throws is not retried until the
            // signature changes again.
            _lastSignature = signature;
            _built = true;
            Rebuild();
        }

        /// <summary>Flat cell of a world point on a given floor.</summary>
        public Vector3Int CellOf(float x, int level, float z)
        {
            return new Vector3Int(Mathf.FloorToInt(x), level, Mathf.FloorToInt(z));
        }

        public bool LineOfSight(Vector3Int from, Vector3Int to)
        {
            return _graph != null && _graph.Snapshot().LineOfSight(from, to);
        }

        /// <summary>Clamps a world point into the walkable area (the whole GameArea).</summary>
        public Vector3 ClampToWalkArea(Vector3 world)
        {
            var area = GameAreaSystem.Active;
            if (area != null)
            {
                return area.ClampInside(world);
            }

            if (_graph == null)
            {
                return world;
            }

            // The half-unit inset keeps a clamped point inside the outermost cells rather than on
            // the border.
            return new Vector3(
                Mathf.Clamp(world.x, _graph.MinX + 0.5f, _graph.MaxX - 0.5f),
                world.y,
                Mathf.Clamp(world.z, _graph.MinZ + 0.5f, _graph.MaxZ - 0.5f));
        }

        /// <summary>
        /// World floor height for a point on a given level, or NaN where that level has no
        /// surface (an upper floor has no floor slab over an open courtyard).
        /// </summary>
        public float ResolveSurfaceY(float x, float z, int level)
        {
            for (int i = 0; i < _patches.Count; i++)
            {
                FloorPatch patch = _patches[i];
                if (patch.Level == level && InPatch(patch, x, z))
                {
                    return patch.SurfaceY;
                }
            }

            // Ground-level points outside every building fall back to the terrain height, or the
            // flat height without terrain.
            if (_graph != null && level == _graph.GroundLevel)
            {
                return TerrainController.Active != null
                    ? TerrainController.Active.SampleHeight(x, z)
                    : flatGroundY;
            }

            return float.NaN;
        }

        /// <summary>
        /// Nearest surface a ray meets on any level — a floor slab, or the ground. This is
        /// what lets a character click on an upper floor and have it climb the stairs.
        /// </summary>
        public bool TryPickSurface(Ray ray, float maxDistance, out Vector3 point, out int level)
        {
            point = default;
            level = _graph != null ? _graph.GroundLevel : 0;
            bool hit = false;
            float best = float.MaxValue;

            if (Mathf.Abs(ray.direction.y) > 1e-6f)
            {
                for (int i = 0; i < _patches.Count; i++)
                {
                    FloorPatch patch = _patches[i];
                    // Distance to the slab's horizontal plane along the ray; negative means the
                    // plane is behind the origin.
                    float distance = (patch.SurfaceY - ray.origin.y) / ray.direction.y;
                    // Skipping anything not nearer than the current best keeps only the closest
                    // slab hit.
                    if (distance < 0f || distance > maxDistance || distance >= best)
                    {
                        continue;
                    }

                    Vector3 candidate = ray.GetPoint(distance);
                    if (!InPatch(patch, candidate.x, candidate.z))
                    {
                        continue;
                    }

                    best = distance;
                    point = candidate;
                    level = patch.Level;
                    hit = true;
                }
            }

            // The ground competes with the floor patches; the nearer hit wins.
            if (TryPickTerrain(ray, maxDistance, out Vector3 groundPoint, out float groundDistance))
            {
                // On a tie the floor patch keeps the hit, since only a strictly nearer ground
                // point replaces it.
                if (groundDistance < best)
                {
                    point = groundPoint;
                    level = _graph != null ? _graph.GroundLevel : 0;
                    hit = true;
                }
            }

            return hit;
        }

        private void Rebuild()
        {
            _obstacles.Clear();
            _rooms.Clear();
            _stairs.Clear();
            _patches.Clear();
            _maxLevel = 0;
            _fenceSegmentCount = 0;

            float minX = float.MaxValue;
            float minZ = float.MaxValue;
            float maxX = float.MinValue;
            float maxZ = float.MinValue;

            void Encompass(float x, float z)
            {
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }

            if (buildController != null)
            {
                foreach (Building building in buildController.Buildings)
                {
                    GatherBuilding(building, Encompass);
                }
            }

            if (includeFences)
            {
                GatherFences(Encompass);
            }

            // Runs before SetGeometry because the cost field it produces is passed in there.
            RebuildPathField();

            // A GameAreaSystem fully replaces the bounds gathered from obstacles; those are used
            // only without one.
            var area = GameAreaSystem.Active;
            if (area != null)
            {
                minX = area.MinX;
                maxX = area.MaxX;
                minZ = area.MinZ;
                maxZ = area.MaxZ;
            }
            else if (maxX < minX)
            {
                minX = minZ = -fallbackHalfExtent;
                maxX = maxZ = fallbackHalfExtent;
            }
            else
            {
                minX -= fallbackHalfExtent;
                minZ -= fallbackHalfExtent;
                maxX += fallbackHalfExtent;
                maxZ += fallbackHalfExtent;
            }

            _graph.SetGeometry(_obstacles, _rooms, _stairs, _maxLevel, minX, minZ, maxX, maxZ, _costField);

            if (logDiagnostics)
            {
                int segments = pathController != null ? pathController.Network.Segments.Count : 0;
                Debug.Log(
                    $"[WorldNavigation] rebuilt: obstacles={_obstacles.Count} (fences={_fenceSegmentCount}, " +
                    $"includeFences={includeFences}), " +
                    $"pathController={(pathController != null ? "yes" : "MISSING")}, pathSegments={segments}, " +
                    "pathPreference=" + (_costField != null
                        ? $"ON (off-path x{Mathf.Max(1f, offPathCost):0.#})"
                        : "OFF (no path coverage)") + ", " +
                    $"bounds=({minX:0},{minZ:0})..({maxX:0},{maxZ:0})", this);
            }
        }

        private void RebuildPathField()
        {
            if (pathController == null)
            {
                _pathField = null;
                _costField = null;
                return;
            }

            PathNetwork network = pathController.Network;
            _pathField = PathFootprint.Build(network, network.Segments, pathController.Catalog, false);
            // An empty footprint yields no cost field, so an empty path network makes all ground
            // cost the same rather than making all of it off-path.
            _costField = _pathField != null && !_pathField.Empty
                ? new PathCostField(_pathField, Mathf.Max(1f, offPathCost))
                : null;
        }

        /// <summary>True when a cell centre is covered by a path's walkable strip.</summary>
        public bool OnPath(int x, int z)
        {
            return _pathField != null && _pathField.Sample(x + 0.5f, z + 0.5f, out _) > 0f;
        }

        /// <summary>
        /// True when every cell on the straight flat line from <paramref name="from"/> to
        /// <paramref name="to"/> is a path cell.
        ///
        /// Also true when there is no path network, when the two cells lie on different
        /// levels, or when the start cell is not on a path.
        /// </summary>
        public bool SameSurfaceLine(Vector3Int from, Vector3Int to)
        {
            // Any of these cases returns true, so a false result only ever means a path-to-path
            // line leaves the path.
            if (_pathField == null || from.y != to.y || !OnPath(from.x, from.z))
            {
                return true;
            }

            int steps = Mathf.Max(Mathf.Abs(to.x - from.x), Mathf.Abs(to.z - from.z));
            // At least one sample, so identical endpoints still check the cell itself.
            int samples = Mathf.Max(1, steps);
            for (int s = 0; s <= samples; s++)
            {
                float t = s / (float)samples;
                // Rounding the lerped position samples every cell the line steps through, one per
                // unit along the longer axis.
                int x = Mathf.RoundToInt(Mathf.Lerp(from.x, to.x, t));
                int z = Mathf.RoundToInt(Mathf.Lerp(from.z, to.z, t));
                if (!OnPath(x, z))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks a random building so a character can visit one. Returns the centre of one
        /// of its ground-floor regions; reachability is checked by the caller.
        /// </summary>
        public bool TryPickBuildingGoal(System.Random rng, out Vector3 point, out int level)
        {
            point = default;
            level = 0;

            if (buildController == null)
            {
                return false;
            }

            IReadOnlyList<Building> buildings = buildController.Buildings;
            if (buildings.Count == 0)
            {
                return false;
            }

            // Starting at a random index and walking on in order visits every building once, so a
            // building with no usable loop does not end the search.
            int start = rng.Next(buildings.Count);
            for (int attempt = 0; attempt < buildings.Count; attempt++)
            {
                Building building = buildings[(start + attempt) % buildings.Count];
                if (TryBuildingInterior(building, out point))
                {
                    return true;
                }
            }

            return false;
        }

        private bool TryBuildingInterior(Building b, out Vector3 point)
        {
            point = default;
            if (b == null)
            {
                return false;
            }

            foreach (List<Vector2> loop in BuildingFootprint.GroundLoopsWorld(b))
            {
                if (loop.Count < 3)
                {
                    continue;
                }

                // The vertex average of a concave or L-shaped footprint can fall outside the
                // footprint itself.
                Vector2 centre = Centroid(loop);
                float y = TerrainController.Active != null
                    ? TerrainController.Active.SampleHeight(centre.x, centre.y)
                    : flatGroundY;
                point = new Vector3(centre.x, y, centre.y);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks a random point out on the path network, for a character that's idling or
        /// killing time away from any particular goal. Targeting outdoors is what keeps
        /// the walkways populated: picking buildings alone sends everyone indoors and
        /// leaves the paths empty.
        /// </summary>
        public bool TryPickWanderPoint(System.Random rng, out Vector3 point)
        {
            point = default;

            if (pathController == null)
            {
                return false;
            }

            IReadOnlyList<PathNode> nodes = pathController.Network.Nodes;
            if (nodes.Count == 0)
            {
                return false;
            }

            // Wander points are always path nodes on the ground; y is resampled so the node's own
            // height is not used.
            Vector3 node = nodes[rng.Next(nodes.Count)].Position;
            float y = TerrainController.Active != null
                ? TerrainController.Active.SampleHeight(node.x, node.z)
                : flatGroundY;
            point = new Vector3(node.x, y, node.z);
            return true;
        }

        private static Vector2 Centroid(List<Vector2> loop)
        {
            Vector2 sum = Vector2.zero;
            for (int i = 0; i < loop.Count; i++)
            {
                sum += loop[i];
            }

            // Callers pass loops of three or more points, so the division is never by zero.
            return sum / loop.Count;
        }

        private void GatherBuilding(Building b, Action<float, float> encompass)
        {
            if (b == null)
            {
                return;
            }

            int groundY = GroundFloorY(b);
            // Spacing is floored at 1 so the level division below can never divide by zero.
            int spacing = buildController != null ? Mathf.Max(1, buildController.FloorSpacing) : 3;

            // Levels are measured from the building's own lowest wall, so a ground floor
            // raised on a foundation still reads as level 0: that's the surface a
            // character actually stands on to enter through its door.
            float foundation = buildController != null ? buildController.FoundationHeight : 0f;

            foreach (WallNodeConnection wall in b.Walls.Connections)
            {
                // Sloped connections whose ends sit at different heights belong to no single level
                // and are left out of the obstacles.
                if (wall.NodeA.Position.y != wall.NodeB.Position.y)
                {
                    continue;
                }

                // Integer division truncates toward zero; with spacing 3 and groundY 0, walls at y
                // 0..2 are level 0 and y 3..5 are level 1.
                int level = (wall.NodeA.Position.y - groundY) / spacing;
                if (level < 0)
                {
                    continue;
                }

                Vector3 a = b.LocalToWorld(wall.NodeA.Position);
                Vector3 c = b.LocalToWorld(wall.NodeB.Position);
                _obstacles.Add(new NavObstacle(a.x, a.z, c.x, c.z, level, DoorSpans(b, wall)));

                encompass(a.x, a.z);
                encompass(c.x, c.z);

                if (level > _maxLevel)
                {
                    _maxLevel = level;
                }
            }

            // Room floors: walkable on the upper floor the room sits on.
            foreach (Room room in b.Rooms.Rooms)
            {
                // The room's level comes from its first loop node only; the loop is assumed to lie
                // on one height.
                int level = (room.Loop[0].Position.y - groundY) / spacing;
                // Ground-floor rooms are skipped here because the whole ground footprint is added
                // as a level-0 patch below.
                if (level <= 0)
                {
                    continue;
                }

                Vector2[] outer = ToWorldPolygon(b, room.Loop);
                Vector2[][] holes = ToWorldHoles(b, room.Holes);
                // Example: origin y 10, groundY 0, spacing 3, level 2, foundation 0.5, offset 0
                // gives a surface at 10 + 0 + 6 + 0.5 = 16.5.
                float surface = b.Origin.y + groundY + level * spacing + foundation + floorSurfaceOffset;

                _rooms.Add(new NavRoomData(outer, holes, level));
                _patches.Add(new FloorPatch(level, surface, outer, holes));
                if (level > _maxLevel)
                {
                    _maxLevel = level;
                }
            }

            // Every maximal floor region the walls enclose — the whole footprint, not
            // just what rooms were edited over — is standable at ground level.
            foreach (List<Vector2> loop in BuildingFootprint.GroundLoopsWorld(b))
            {
                _patches.Add(new FloorPatch(
                    0,
                    b.Origin.y + groundY + foundation + floorSurfaceOffset,
                    loop.ToArray(),
                    null));
            }

            foreach (Stair stair in b.Stairs.Stairs)
            {
                // A stair below the building's lowest wall node has a negative level and is
                // dropped.
                int level = (stair.LowerCell.y - groundY) / spacing;
                if (level < 0)
                {
                    continue;
                }

                // A stair starts on its lower cell's level and leads to the level above.
                Vector3 lower = b.LocalToWorld(stair.LowerCell);
                _stairs.Add(new NavStairData(new Vector3Int(
                    Mathf.FloorToInt(lower.x),
                    level,
                    Mathf.FloorToInt(lower.z))));

                // A stair raises the top level to the one it leads to, even if no wall or room
                // exists up there yet.
                if (level + 1 > _maxLevel)
                {
                    _maxLevel = level + 1;
                }
            }
        }

        /// <summary>
        /// Ranges along a wall's own axis where a character may pass: openings whose
        /// catalog definition is walkable or, without a definition, openings whose sill
        /// is low enough to step over.
        /// </summary>
        private Vector2[] DoorSpans(Building b, WallNodeConnection wall)
        {
            // The buffer is shared and refilled per wall, so the returned spans are copied into a
            // new array rather than handing the buffer out.
            b.Openings.CollectFor(wall, WallTolerance, _openingBuffer);
            if (_openingBuffer.Count == 0)
            {
                return null;
            }

            Vector3 a = wall.NodeA.Position;
            Vector3 c = wall.NodeB.Position;
            // The axis is built from local node positions, and opening centres are projected
            // against the same local start, so spans are distances along the wall from NodeA.
            Vector2 axis = new Vector2(c.x - a.x, c.z - a.z);
            float length = axis.magnitude;
            if (length < Mathf.Epsilon)
            {
                return null;
            }

            axis /= length;
            OpeningCatalog catalog = buildController != null ? buildController.OpeningCatalog : null;
            List<Vector2> spans = null;
            foreach (WallOpening opening in _openingBuffer)
            {
                OpeningDef def = catalog != null ? catalog.Get(opening.CatalogIndex) : null;
                // A catalog definition always overrides the sill rule; only openings without one
                // fall back to the height check.
                bool walkable = def != null ? def.Walkable : opening.Sill <= DoorSillMax;
                if (!walkable)
                {
                    continue;
                }

                float center = Vector2.Dot(
                    new Vector2(opening.Center.x - a.x, opening.Center.z - a.z),
                    axis);
                (spans ??= new List<Vector2>()).Add(new Vector2(
                    center - opening.Width * 0.5f,
                    center + opening.Width * 0.5f));
            }

            // Null, not an empty array, means a wall with no passable openings.
            return spans?.ToArray();
        }

        /// <summary>Adds every PathWall in the scene as a fence obstacle (closed loops included).</summary>
        private void GatherFences(Action<float, float> encompass)
        {
            PathWall[] fences = UnityEngine.Object.FindObjectsByType<PathWall>(FindObjectsSortMode.None);
            for (int i = 0; i < fences.Length; i++)
            {
                PathWall fence = fences[i];
                if (fence == null || fence.points == null || fence.points.Count < 2)
                {
                    continue;
                }

                Transform t = fence.transform;
                int n = fence.points.Count;
                // A closed loop adds the segment from the last point back to the first; the modulo
                // wraps that final index to 0.
                int segmentCount = fence.closedLoop ? n : n - 1;

                for (int s = 0; s < segmentCount; s++)
                {
                    Vector3 wa = t.TransformPoint(fence.points[s]);
                    Vector3 wb = t.TransformPoint(fence.points[(s + 1) % n]);
                    // Fences are always placed on level 0, whatever their height.
                    _obstacles.Add(new NavObstacle(wa.x, wa.z, wb.x, wb.z, 0, null));

                    encompass(wa.x, wa.z);
                    encompass(wb.x, wb.z);
                    _fenceSegmentCount++;
                }
            }
        }

        /// <summary>
        /// Intersects a ray with the terrain: marches along the ray until it passes from
        /// above the ground to below it, then refines the crossing point by bisection.
        /// Without terrain, intersects the flat ground plane instead.
        /// </summary>
        private bool TryPickTerrain(Ray ray, float maxDistance, out Vector3 hit, out float distance)
        {
            hit = default;
            distance = 0f;

            TerrainController terrain = TerrainController.Active;
            if (terrain == null)
            {
                if (Mathf.Abs(ray.direction.y) < 1e-6f)
                {
                    return false;
                }

                float planeDistance = (flatGroundY - ray.origin.y) / ray.direction.y;
                if (planeDistance < 0f || planeDistance > maxDistance)
                {
                    return false;
                }

                hit = ray.GetPoint(planeDistance);
                distance = planeDistance;
                return true;
            }

            // A 0.5 m march can step over terrain features thinner than that; the ray then misses
            // them.
            const float step = 0.5f;
            float previous = 0f;
            // Heights are measured as ray height minus ground height, so positive means above
            // ground; a ray that starts underground never registers a downward crossing.
            float previousHeight = ray.origin.y - terrain.SampleHeight(ray.origin.x, ray.origin.z);

            for (float travelled = step; travelled <= maxDistance; travelled += step)
            {
                Vector3 point = ray.GetPoint(travelled);
                float height = point.y - terrain.SampleHeight(point.x, point.z);

                if (height <= 0f && previousHeight > 0f)
                {
                    float low = previous;
                    float high = travelled;
                    // Eight halvings shrink the 0.5 m bracket to under 2 mm.
                    for (int i = 0; i < 8; i++)
                    {
                        float mid = (low + high) * 0.5f;
                        Vector3 m = ray.GetPoint(mid);
                        if (m.y - terrain.SampleHeight(m.x, m.z) > 0f)
                        {
                            low = mid;
                        }
                        else
                        {
                            high = mid;
                        }
                    }

                    distance = (low + high) * 0.5f;
                    hit = ray.GetPoint(distance);
                    return true;
                }

                previous = travelled;
                previousHeight = height;
            }

            return false;
        }

        /// <summary>A point is in a floor patch when it lies inside its outline and outside its holes.</summary>
        private static bool InPatch(FloorPatch patch, float x, float z)
        {
            if (!PointInPolygon(patch.Outer, x, z))
            {
                return false;
            }

            if (patch.Holes != null)
            {
                for (int i = 0; i < patch.Holes.Length; i++)
                {
                    if (PointInPolygon(patch.Holes[i], x, z))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static Vector2[] ToWorldPolygon(Building b, IReadOnlyList<WallNode> loop)
        {
            Vector2[] polygon = new Vector2[loop.Count];
            for (int i = 0; i < loop.Count; i++)
            {
                Vector3 world = b.LocalToWorld(loop[i].Position);
                polygon[i] = new Vector2(world.x, world.z);
            }

            return polygon;
        }

        private static Vector2[][] ToWorldHoles(Building b, IReadOnlyList<IReadOnlyList<WallNode>> holes)
        {
            if (holes == null || holes.Count == 0)
            {
                return null;
            }

            Vector2[][] result = new Vector2[holes.Count][];
            for (int i = 0; i < holes.Count; i++)
            {
                result[i] = ToWorldPolygon(b, holes[i]);
            }

            return result;
        }

        /// <summary>Even-odd polygon containment in the XZ plane.</summary>
        private static bool PointInPolygon(Vector2[] poly, float x, float z)
        {
            bool inside = false;
            int j = poly.Length - 1;
            for (int i = 0; i < poly.Length; i++)
            {
                // A crossing is counted only when the edge straddles z, which also rules out
                // horizontal edges and their zero division.
                if ((poly[i].y > z) != (poly[j].y > z) &&
                    x < (poly[j].x - poly[i].x) * (z - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                {
                    inside = !inside;
                }

                j = i;
            }

            return inside;
        }

        private int ComputeSignature()
        {
            unchecked
            {
                // Wrapped multiply-add hash in an unchecked block; overflow is expected, and a
                // collision would skip a needed rebuild.
                int h = 17;

                if (buildController != null)
                {
                    IReadOnlyList<Building> buildings = buildController.Buildings;
                    h = h * 31 + buildings.Count;
                    foreach (Building b in buildings)
                    {
                        h = h * 31 + b.Walls.GeometryRevision;
                        h = h * 31 + b.Openings.Revision;
                        h = h * 31 + b.Rooms.Revision;
                        h = h * 31 + b.Stairs.Revision;
                        // Moving or turning a building changes its world geometry without bumping
                        // any revision, so origin and yaw are hashed too.
                        h = h * 31 + b.Origin.GetHashCode();
                        h = h * 31 + b.Yaw.GetHashCode();
                    }
                }

                if (includeFences)
                {
                    PathWall[] fences = UnityEngine.Object.FindObjectsByType<PathWall>(FindObjectsSortMode.None);
                    for (int i = 0; i < fences.Length; i++)
                    {
                        PathWall fence = fences[i];
                        if (fence == null)
                        {
                            continue;
                        }

                        h = h * 31 + fence.transform.position.GetHashCode();
                        h = h * 31 + fence.transform.rotation.GetHashCode();
                        // Only the fence point count is hashed, so dragging an existing point
                        // without moving the fence is not detected.
                        h = h * 31 + (fence.points != null ? fence.points.Count : 0);
                    }
                }

                if (pathController != null)
                {
                    h = h * 31 + pathController.Network.Revision;
                }

                return h;
            }
        }

        private static int GroundFloorY(Building b)
        {
            // A building with no wall nodes reads its ground floor as 0.
            int floor = int.MaxValue;
            foreach (WallNode node in b.Walls.Nodes)
            {
                if (node.Position.y < floor)
                {
                    floor = node.Position.y;
                }
            }

            return floor == int.MaxValue ? 0 : floor;
        }

        /// <summary>
        /// A floor region on one level, in world space, together with the height a
        /// character stands at on it.
        /// </summary>
        private readonly struct FloorPatch
        {
            public readonly int Level;
            public readonly float SurfaceY;
            public readonly Vector2[] Outer;
            public readonly Vector2[][] Holes;

            public FloorPatch(int level, float surfaceY, Vector2[] outer, Vector2[][] holes)
            {
                Level = level;
                SurfaceY = surfaceY;
                Outer = outer;
                Holes = holes;
            }
        }

        /// <summary>
        /// Bridges a path footprint field onto the graph's cost-field contract. Off-path
        /// cells cost a fixed premium rather than infinity, so a pawn with no path to its
        /// destination still reports reachable and walks there.
        /// </summary>
        private sealed class PathCostField : INavCostField
        {
            private readonly PathFootprint _footprint;
            private readonly float _offPathCost;

            public PathCostField(PathFootprint footprint, float offPathCost)
            {
                _footprint = footprint;
                _offPathCost = offPathCost;
            }

            /// <summary>
            /// Sampling at the cell centre matches OnPath, so a cell that counts as a path cell
            /// there also costs 1 here.
            /// </summary>
            public float CellWeight(int x, int z)
            {
                // A finite off-path weight keeps cells without path coverage walkable, only
                // dearer.
                return _footprint.Sample(x + 0.5f, z + 0.5f, out _) > 0f ? 1f : _offPathCost;
            }
        }
    }

    public enum CameraControlMode
    {
        Move,
        Cursor
    }

    public struct CameraInputState
    {
        public Vector2 Move;
        public Vector2 Look;
        public float ZoomDelta;
        public Vector2 PanDelta;
        public bool FastMove;
        public bool ToggleModePressed;
        public Vector2 PointerScreenPosition;
        public bool UsesVirtualCursor;
        public bool HidePointer;
    }

    public interface ICameraInputProvider
    {
        bool IsAvailable { get; }
        bool HasActivity { get; }
        CameraInputState Read();
    }

    public enum SpawnRole
    {
        Entry,
        Exit,
        Both
    }
}
