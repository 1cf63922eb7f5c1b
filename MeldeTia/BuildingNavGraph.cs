/*
 * Turns the building's walls, openings, rooms and stairs into a BuildingNavSnapshot and hands back
 * the same snapshot while the wall-geometry, opening, stair and room revisions still match those
 * recorded at its last build. Build collects the set of levels from wall nodes, room loops and
 * stair ends. It grows an integer x/z box from wall nodes and room loops, then pads it by Margin.
 * It sorts every wall connection into per-cell buckets, carrying door spans taken from walkable
 * openings. Finally it links each stair's lower cell to the cell one floor spacing above, in both
 * directions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Builds a <see cref="BuildingNavSnapshot"/> from the building's data, caching it until geometry,
    /// openings, stairs or rooms change. Rooms are walkable per-floor; ground-level cells are always walkable.
    /// </summary>
    public class BuildingNavGraph : INavGraph
    {
        /// <summary>
        /// Sill height limit for openings the catalog cannot describe; at or below it such an
        /// opening counts as walkable.
        /// </summary>
        private const float DoorSillMax = 0.25f;

        /// <summary>
        /// Passed unchanged to OpeningSystem.CollectFor when gathering the openings that belong to
        /// one wall.
        /// </summary>
        const float WallTolerance = 0.5f;
        // Cells of padding around the building's footprint, giving solver paths around the outside.
        const int Margin = 3;

        private readonly WallSystem _walls;
        private readonly OpeningSystem _openings;
        private readonly OpeningCatalog _catalog;
        private readonly RoomSystem _rooms;
        private readonly StairSystem _stairs;
        private readonly int _groundLevel;
        private readonly int _floorSpacing;
        /// <summary>
        /// Scratch list handed to CollectFor for each wall in turn, so DoorSpans must finish
        /// reading it before the next wall is collected.
        /// </summary>
        private readonly List<WallOpening> _openingBuffer = new List<WallOpening>();

        private BuildingNavSnapshot _snapshot;
        /// <summary>
        /// Revisions captured when _snapshot was built; Snapshot rebuilds as soon as any current
        /// revision differs from its recorded value.
        /// </summary>
        private int _wallsRev = -1;
        private int _openingsRev = -1;
        private int _stairsRev = -1;
        private int _roomsRev = -1;

        public BuildingNavGraph(
            WallSystem walls, OpeningSystem openings, OpeningCatalog catalog, RoomSystem rooms,
            StairSystem stairs, int groundLevel, int floorSpacing)
        {
            _walls = walls;
            _openings = openings;
            _catalog = catalog;
            _rooms = rooms;
            _stairs = stairs;
            _groundLevel = groundLevel;
            // Clamped to at least 1 so stair links always join two distinct levels and the
            // snapshot's level arithmetic never divides by zero.
            _floorSpacing = Mathf.Max(1, floorSpacing);
        }

        public INavSnapshot Snapshot()
        {
            // A missing opening system reads as revision 0, so it never forces a rebuild, and
            // DoorSpans then leaves every wall solid.
            int openingsRev = _openings != null ? _openings.Revision : 0;
            if (_snapshot != null &&
                _walls.GeometryRevision == _wallsRev &&
                openingsRev == _openingsRev &&
                _stairs.Revision == _stairsRev &&
                _rooms.Revision == _roomsRev)
                return _snapshot;

            // The revisions are recorded only after a successful Build; if Build throws, the old
            // snapshot and revisions stay in place.
            _snapshot = Build();
            _wallsRev = _walls.GeometryRevision;
            _openingsRev = openingsRev;
            _stairsRev = _stairs.Revision;
            _roomsRev = _rooms.Revision;
            return _snapshot;
        }

        private BuildingNavSnapshot Build()
        {
            // The ground level is always present, so ground cells exist even for a building with
            // no walls or rooms.
            var levels = new HashSet<int> { _groundLevel };
            var bounds = new Bounds();
            foreach (var node in _walls.Nodes)
            {
                Grow(node.Position.x, node.Position.z, ref bounds);
                levels.Add(node.Position.y);
            }

            var roomsByLevel = new Dictionary<int, List<BuildingNavSnapshot.NavRoom>>();
            foreach (var room in _rooms.Rooms)
            {
                // A room's level is the height of its first loop node, so an empty loop would
                // throw here.
                int level = room.Loop[0].Position.y;
                levels.Add(level);
                foreach (var node in room.Loop)
                    Grow(node.Position.x, node.Position.z, ref bounds);
                if (!roomsByLevel.TryGetValue(level, out var list))
                {
                    list = new List<BuildingNavSnapshot.NavRoom>();
                    roomsByLevel[level] = list;
                }
                // Each room keeps its outline and holes as x/z polygons for CellInRoom's point
                // tests.
                list.Add(new BuildingNavSnapshot.NavRoom(ToPolygon(room.Loop), ToHoles(room.Holes)));
            }

            var buckets = new Dictionary<Vector3Int, List<BuildingNavSnapshot.NavWall>>();
            var stairUp = new Dictionary<Vector3Int, Vector3Int>();
            var stairDown = new Dictionary<Vector3Int, Vector3Int>();

            // With no wall nodes and no rooms, the box stays at zero and walls and stairs are
            // skipped. The snapshot then spans only x = 0, z = 0, so cell (0, ground, 0) is its
            // one walkable cell.
            if (bounds.hasBounds)
            {
                // For example, nodes spanning x 0..10 give a walkable x range of -3..13.
                bounds.minX -= Margin; bounds.maxX += Margin;
                bounds.minZ -= Margin; bounds.maxZ += Margin;

                foreach (var wall in _walls.Connections)
                    RasterizeWall(wall, buckets);

                foreach (var stair in _stairs.Stairs)
                {
                    var low = stair.LowerCell;
                    // For example, lower cell (4,0,7) with spacing 3 links to (4,3,7). A second
                    // stair on the same lower cell overwrites the earlier link, and both ends join
                    // the level set so IsWalkable accepts them.
                    var high = new Vector3Int(low.x, low.y + _floorSpacing, low.z);
                    stairUp[low] = high;
                    stairDown[high] = low;
                    levels.Add(low.y);
                    levels.Add(high.y);
                }
            }

            return new BuildingNavSnapshot(
                _groundLevel, _floorSpacing, bounds.minX, bounds.maxX, bounds.minZ, bounds.maxZ,
                levels, buckets, roomsByLevel, stairUp, stairDown);
        }

        /// <summary>
        /// Drops the height: each node's x and z become the polygon point's x and y.
        /// </summary>
        private static Vector2[] ToPolygon(IReadOnlyList<WallNode> loop)
        {
            var polygon = new Vector2[loop.Count];
            for (int i = 0; i < loop.Count; i++)
                polygon[i] = new Vector2(loop[i].Position.x, loop[i].Position.z);
            return polygon;
        }

        private static Vector2[][] ToHoles(IReadOnlyList<IReadOnlyList<WallNode>> holes)
        {
            // Null rather than an empty array stands for "no holes", which CellInRoom checks
            // before iterating.
            if (holes.Count == 0) return null;
            var result = new Vector2[holes.Count][];
            for (int i = 0; i < holes.Count; i++)
                result[i] = ToPolygon(holes[i]);
            return result;
        }

        private void RasterizeWall(WallNodeConnection wall, Dictionary<Vector3Int, List<BuildingNavSnapshot.NavWall>> buckets)
        {
            Vector3 a = wall.NodeA.Position, b = wall.NodeB.Position;
            // The wall's level comes from endpoint A alone; the heights of a and b are otherwise
            // ignored.
            int level = wall.NodeA.Position.y;

            NavRaster.Segment(buckets, a.x, a.z, b.x, b.z, level, DoorSpans(wall, a, b));
        }

        /// <summary>
        /// Walkable-opening spans along a wall, expressed as positions on its axis from A. Null = solid wall.
        /// Non-walkable openings (windows, vents) leave the wall solid.
        /// </summary>
        private Vector2[] DoorSpans(WallNodeConnection wall, Vector3 a, Vector3 b)
        {
            if (_openings == null) return null;

            _openings.CollectFor(wall, WallTolerance, _openingBuffer);
            if (_openingBuffer.Count == 0) return null;

            var dir = new Vector2(b.x - a.x, b.z - a.z);
            float length = dir.magnitude;
            // A zero-length wall is treated as solid, which also keeps the normalisation below
            // from dividing by zero.
            if (length < Mathf.Epsilon) return null;
            dir /= length;

            var spans = new List<Vector2>();
            foreach (var opening in _openingBuffer)
            {
                if (!IsWalkable(opening)) continue;
                // Projects the opening's centre onto the wall axis to get its distance from A. For
                // example, on a wall from (0,0) to (4,0), a centre at x = 2.5 with width 1 gives
                // the span (2, 3). Spans are not clipped to the wall's length.
                float s = Vector2.Dot(new Vector2(opening.Center.x - a.x, opening.Center.z - a.z), dir);
                spans.Add(new Vector2(s - opening.Width * 0.5f, s + opening.Width * 0.5f));
            }
            // If every opening was a window or vent, the wall stays solid, exactly as if it had no
            // openings.
            return spans.Count > 0 ? spans.ToArray() : null;
        }

        private bool IsWalkable(WallOpening opening)
        {
            var def = _catalog != null ? _catalog.Get(opening.CatalogIndex) : null;
            // For example, a sill of 0.1 counts as walkable and a sill of 0.9 does not. The same
            // rule applies when no catalog exists at all.
            if (def == null) return opening.Sill <= DoorSillMax;   // unknown opening - walkable only if flush to the floor
            return def.Walkable;
        }

        private static void Grow(int x, int z, ref Bounds bounds)
        {
            // The first point sets both corners of the box; later points only widen it.
            if (!bounds.hasBounds) { bounds.minX = bounds.maxX = x; bounds.minZ = bounds.maxZ = z; bounds.hasBounds = true; return; }
            bounds.minX = Mathf.Min(bounds.minX, x); bounds.maxX = Mathf.Max(bounds.maxX, x);
            bounds.minZ = Mathf.Min(bounds.minZ, z); bounds.maxZ = Mathf.Max(bounds.maxZ, z);
        }

        /// <summary>
        /// Integer box in cell coordinates; hasBounds stays false until Grow sees a point.
        /// </summary>
        private struct Bounds { public bool hasBounds; public int minX, maxX, minZ, maxZ; }
    }
}
