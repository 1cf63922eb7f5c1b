/*
 * Answers pathfinding queries over one built building: cell walkability, neighbour steps with
 * costs, a distance heuristic, world/cell conversion and same-level line of sight. A cell must lie
 * in the padded x/z box and on a known level. After that it counts as walkable if it is on the
 * ground level, is a stair end, or has its centre inside a room outline but outside that room's
 * holes. Moves and sight lines run between cell centres and are tested against the walls bucketed
 * at the cells involved. A wall blocks unless the crossing point lies inside one of its door
 * spans. NavRaster fills those buckets at build time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// An immutable navigation snapshot of a building: every level's walls bucketed by the grid cells they pass near,
    /// so neighbour and line-of-sight queries only test the walls close to the cells involved.
    /// </summary>
    public sealed class BuildingNavSnapshot : INavSnapshot
    {
        /// <summary>
        /// Cost of a diagonal step on the unit grid, also used by the octile part of Heuristic.
        /// </summary>
        private const float Sqrt2 = 1.4142135f;

        private readonly int _groundLevel;
        private readonly int _floorSpacing;
        private readonly int _minX, _maxX, _minZ, _maxZ;
        private readonly HashSet<int> _levels;
        private readonly Dictionary<Vector3Int, List<NavWall>> _buckets;
        private readonly Dictionary<int, List<NavRoom>> _roomsByLevel;
        private readonly Dictionary<Vector3Int, Vector3Int> _stairUp;
        private readonly Dictionary<Vector3Int, Vector3Int> _stairDown;

        /// <summary>Path weight per ground-level cell (1 = normal floor, higher = avoid).
        /// Null means every cell weighs 1.</summary>
        private readonly INavCostField _cost;

        /// <summary>
        /// The first four offsets are orthogonal and the last four diagonal; each vector's y
        /// component is the z offset.
        /// </summary>
        private static readonly Vector2Int[] Steps =
        {
            new Vector2Int(1, 0), new Vector2Int(-1, 0), new Vector2Int(0, 1), new Vector2Int(0, -1),
            new Vector2Int(1, 1), new Vector2Int(1, -1), new Vector2Int(-1, 1), new Vector2Int(-1, -1)
        };

        /// <summary>
        /// Keeps references to the given collections rather than copying them. BuildingNavGraph
        /// passes no cost field, so its snapshots weigh every cell 1.
        /// </summary>
        internal BuildingNavSnapshot(
            int groundLevel, int floorSpacing,
            int minX, int maxX, int minZ, int maxZ,
            HashSet<int> levels,
            Dictionary<Vector3Int, List<NavWall>> buckets,
            Dictionary<int, List<NavRoom>> roomsByLevel,
            Dictionary<Vector3Int, Vector3Int> stairUp,
            Dictionary<Vector3Int, Vector3Int> stairDown,
            INavCostField cost = null)
        {
            _groundLevel = groundLevel;
            _floorSpacing = Mathf.Max(1, floorSpacing);
            (_minX, _maxX, _minZ, _maxZ) = (minX, maxX, minZ, maxZ);
            _levels = levels;
            _buckets = buckets;
            _roomsByLevel = roomsByLevel;
            _stairUp = stairUp;
            _stairDown = stairDown;
            _cost = cost;
        }

        public bool IsWalkable(Vector3Int cell)
        {
            // The cheap box check runs first, so cells outside the padded footprint never reach
            // the dictionary or polygon tests.
            if (cell.x < _minX || cell.x > _maxX || cell.z < _minZ || cell.z > _maxZ) return false;
            if (!_levels.Contains(cell.y)) return false;
            // Every ground cell in the box is walkable, including cells inside buildings; only
            // walls then restrict movement there.
            if (cell.y == _groundLevel) return true;
            // Stair ends are walkable even when they sit in a room hole, which is how a staircase
            // void becomes reachable.
            if (_stairUp.ContainsKey(cell) || _stairDown.ContainsKey(cell)) return true;
            return CellInRoom(cell);
        }

        public void GetNeighbours(Vector3Int cell, List<NavStep> result)
        {
            // Clears the caller's list so one list can be reused across expansions.
            result.Clear();

            foreach (var s in Steps)
            {
                var next = new Vector3Int(cell.x + s.x, cell.y, cell.z + s.y);
                if (!IsWalkable(next)) continue;
                if (!MoveClear(cell, next)) continue;
                // For example, a diagonal step into a ground cell of weight 2 costs 1.414 × 2 ≈
                // 2.83.
                float cost = (s.x != 0 && s.y != 0 ? Sqrt2 : 1f) * Weight(next);
                result.Add(new NavStep(next, cost));
            }

            // A stair step costs the floor spacing and is offered only when the far end is
            // walkable. It is not tested against walls.
            if (_stairUp.TryGetValue(cell, out var up) && IsWalkable(up)) result.Add(new NavStep(up, _floorSpacing));
            if (_stairDown.TryGetValue(cell, out var down) && IsWalkable(down)) result.Add(new NavStep(down, _floorSpacing));
        }

        public float Heuristic(Vector3Int from, Vector3Int to)
        {
            int dx = Mathf.Abs(from.x - to.x), dz = Mathf.Abs(from.z - to.z);
            // Octile distance: for dx = 5 and dz = 2 it gives 1.414 × 2 + 3 ≈ 5.83.
            float diagonal = Sqrt2 * Mathf.Min(dx, dz) + Mathf.Abs(dx - dz);
            // Integer division counts whole floors; a height gap of 3 with spacing 3 adds one
            // floor, costing 3.
            int levels = Mathf.Abs(from.y - to.y) / _floorSpacing;
            return diagonal + levels * _floorSpacing;
        }

        public Vector3Int WorldToCell(Vector3 world)
        {
            // For example, with levels {0, 3}, the point (2.7, 2.6, -0.2) maps to cell (2, 3, -1).
            return new Vector3Int(Mathf.FloorToInt(world.x), SnapLevel(world.y), Mathf.FloorToInt(world.z));
        }

        public Vector3 CellToWorld(Vector3Int cell)
        {
            return new Vector3(cell.x + 0.5f, cell.y, cell.z + 0.5f);
        }

        public bool LineOfSight(Vector3Int from, Vector3Int to)
        {
            // Sight never crosses levels, even along a stair.
            if (from.y != to.y) return false;
            float ax = from.x + 0.5f, az = from.z + 0.5f;
            float bx = to.x + 0.5f, bz = to.z + 0.5f;
            int level = from.y;

            // One sample per cell along the longer axis. For example, (0,0) to (4,1) takes 4 steps
            // and tests 5 sampled cells.
            int samples = Mathf.Max(
                Mathf.Abs(to.x - from.x),
                Mathf.Abs(to.z - from.z));
            samples = Mathf.Max(1, samples);

            for (int i = 0; i <= samples; i++)
            {
                float t = (float)i / samples;
                var cell = new Vector3Int(
                    Mathf.FloorToInt(Mathf.Lerp(ax, bx, t)), level,
                    Mathf.FloorToInt(Mathf.Lerp(az, bz, t)));

                // Sight over a cell nobody can stand on (a stair void, the gap between rooms) is blocked.
                if (!IsWalkable(cell)) return false;
                // Each sampled cell's bucket is tested against the whole centre-to-centre line, so
                // a wall near any sampled cell is considered.
                if (!_buckets.TryGetValue(cell, out var list)) continue;
                foreach (var wall in list)
                {
                    if (!SegmentsCross(ax, az, bx, bz, wall.Ax, wall.Az, wall.Bx, wall.Bz, out float hitX, out float hitZ)) continue;
                    if (!DoorAllows(wall, hitX, hitZ)) return false;
                }
            }
            return true;
        }

        private float Weight(Vector3Int cell)
        {
            // Cost weights apply only on the ground level; values below 1 are raised to 1.
            if (_cost == null || cell.y != _groundLevel) return 1f;
            return Mathf.Max(1f, _cost.CellWeight(cell.x, cell.z));
        }

        private bool MoveClear(Vector3Int from, Vector3Int to)
        {
            if (from.x != to.x && from.z != to.z)
            {
                // Diagonal: both orthogonal legs must be clear so agents cannot cut a corner through a blocker.
                var sideA = new Vector3Int(to.x, from.y, from.z);
                var sideB = new Vector3Int(from.x, from.y, to.z);
                if (!IsWalkable(sideA) || !IsWalkable(sideB)) return false;
                // Both orthogonal legs must also be free of walls, not just walkable.
                if (!SegmentClear(from, sideA) || !SegmentClear(from, sideB)) return false;
            }
            return SegmentClear(from, to);
        }

        private bool SegmentClear(Vector3Int from, Vector3Int to)
        {
            float ax = from.x + 0.5f, az = from.z + 0.5f;
            float bx = to.x + 0.5f, bz = to.z + 0.5f;

            // Only the two end cells' buckets are checked. NavRaster records each wall in the
            // cells around its samples, and that is what lets these buckets catch walls crossing a
            // one-cell move.
            foreach (var wall in WallsNear(from, to))
            {
                if (!SegmentsCross(ax, az, bx, bz, wall.Ax, wall.Az, wall.Bx, wall.Bz, out float hitX, out float hitZ)) continue;
                if (!DoorAllows(wall, hitX, hitZ)) return false;
            }
            return true;
        }

        private IEnumerable<NavWall> WallsNear(Vector3Int from, Vector3Int to)
        {
            if (_buckets.TryGetValue(from, out var a)) foreach (var w in a) yield return w;
            // Skips the second lookup when both cells are the same, so no wall is yielded twice
            // from one bucket.
            if (from != to && _buckets.TryGetValue(to, out var c)) foreach (var w in c) yield return w;
        }

        private static bool DoorAllows(NavWall wall, float hx, float hz)
        {
            if (wall.Doors == null || wall.Doors.Length == 0) return false;    // solid wall
            float abx = wall.Bx - wall.Ax, abz = wall.Bz - wall.Az;
            float len = Mathf.Sqrt(abx * abx + abz * abz);
            if (len < Mathf.Epsilon) return false;
            abx /= len; abz /= len;
            // Distance of the hit point from A along the wall axis, the same measure DoorSpans
            // used. For example, a hit at x = 2.4 on the wall (0,0)–(4,0) falls inside the span
            // (2, 3) and passes.
            float s = (hx - wall.Ax) * abx + (hz - wall.Az) * abz;
            foreach (var door in wall.Doors)
            {
                // Both span ends are inclusive.
                if (s >= door.x && s <= door.y) return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a cell's centre sits over a room's floor: inside the room loop and outside every hole (a staircase void -
        /// walkable only via the stair link).
        /// </summary>
        private bool CellInRoom(Vector3Int cell)
        {
            if (!_roomsByLevel.TryGetValue(cell.y, out var rooms)) return false;
            // Only the cell's centre is tested, so a cell whose centre falls outside the room
            // counts as off the floor.
            float x = cell.x + 0.5f, z = cell.z + 0.5f;
            foreach (var room in rooms)
            {
                if (!PointInPolygon(room.Outer, x, z)) continue;
                bool inHole = false;
                if (room.Holes != null)
                    foreach (var hole in room.Holes)
                        if (PointInPolygon(hole, x, z)) { inHole = true; break; }
                // The first room that contains the centre outside its own holes decides, so a hole
                // in one room can still be floor in an overlapping room.
                if (!inHole) return true;
            }
            return false;
        }

        private int SnapLevel(float y)
        {
            int nearest = _groundLevel;
            float best = float.MaxValue;
            foreach (int l in _levels)
            {
                float d = Mathf.Abs(y - l);
                // Only a strictly smaller distance replaces the current pick, so on an exact tie
                // the level enumerated first wins. With no levels the result is the ground level.
                if (d < best) { best = d; nearest = l; }
            }
            return nearest;
        }

        private static bool PointInPolygon(Vector2[] poly, float x, float z)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // Even-odd ray cast along +x: each edge straddling z that lies right of the point
                // flips the result. The straddle test guarantees the two edge ends differ in z, so
                // the division is never by zero.
                if ((poly[i].y > z) != (poly[j].y > z) &&
                    x < (poly[j].x - poly[i].x) * (z - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// 2D segment intersection (parametric). Returns true when the two segments actually cross; out params give the
        /// intersection point. Parallel/collinear segments do not count as a block - grazing a wall is never blocking.
        /// </summary>
        private static bool SegmentsCross(
            float ax, float az, float bx, float bz,
            float cx, float cz, float dx, float dz,
            out float hx, out float hz)
        {
            hx = 0f;
            hz = 0f;

            float rx = bx - ax, rz = bz - az;
            float sx = dx - cx, sz = dz - cz;
            // The 2D cross product of the two directions; near zero means the segments are
            // parallel.
            float denom = rx * sz - rz * sx;

            // Parallel / collinear - treat as not crossing. Grazing a wall line is not a block.
            if (Mathf.Abs(denom) < 1e-07f) return false;

            float t = ((cx - ax) * sz - (cz - az) * sx) / denom;
            float u = ((cx - ax) * rz - (cz - az) * rx) / denom;
            // t measures along A–B and u along C–D, with inclusive bounds so touching an endpoint
            // counts. For example, A(0,0)–B(2,0) and C(1,-1)–D(1,1) give t = u = 0.5 and a hit at
            // (1,0).
            if (t < 0 || t > 1 || u < 0 || u > 1) return false;

            hx = ax + t * rx;
            hz = az + t * rz;
            return true;
        }

        internal readonly struct NavWall
        {
            // World-plane (x, z) endpoints. Doors are walkable spans expressed as positions along the wall's own axis
            // from endpoint A.
            public readonly float Ax, Az, Bx, Bz;
            /// <summary>
            /// Null or empty means the wall is solid along its whole length.
            /// </summary>
            public readonly Vector2[] Doors;

            public NavWall(float ax, float az, float bx, float bz, Vector2[] doors)
            {
                Ax = ax; Az = az; Bx = bx; Bz = bz; Doors = doors;
            }
        }

        internal readonly struct NavRoom
        {
            public readonly Vector2[] Outer;
            /// <summary>
            /// Null when the room has no holes.
            /// </summary>
            public readonly Vector2[][] Holes;

            public NavRoom(Vector2[] outer, Vector2[][] holes)
            {
                Outer = outer;
                Holes = holes;
            }
        }
    }

    /// <summary>Rasterization of wall segments onto a snapshot's per-cell wall buckets.</summary>
    internal static class NavRaster
    {
        /// <summary>Records the wall, door spans included, against every cell within one cell of points sampled
        /// along the segment.</summary>
        public static void Segment(
            Dictionary<Vector3Int, List<BuildingNavSnapshot.NavWall>> buckets,
            float ax, float az, float bx, float bz, int level, Vector2[] doors)
        {
            // Each bucket gets a copy of this struct, and all copies share one Doors array.
            var wall = new BuildingNavSnapshot.NavWall(ax, az, bx, bz, doors);
            float length = Vector2.Distance(new Vector2(ax, az), new Vector2(bx, bz));
            // Sampling at twice the length keeps samples at most half a unit apart. For example, a
            // wall of length 3 gets 6 intervals, so 7 points spaced 0.5 apart.
            int samples = Mathf.Max(1, Mathf.CeilToInt(length * 2));
            for (int s = 0; s <= samples; s++)
            {
                float t = (float)s / samples;
                int cx = Mathf.FloorToInt(Mathf.Lerp(ax, bx, t));
                int cz = Mathf.FloorToInt(Mathf.Lerp(az, bz, t));
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        // The 3×3 block around every sample is recorded. A cell near several
                        // samples receives the wall once per sample, so bucket lists can hold
                        // repeats.
                        var cell = new Vector3Int(cx + dx, level, cz + dz);
                        if (!buckets.TryGetValue(cell, out var list))
                        {
                            list = new List<BuildingNavSnapshot.NavWall>();
                            buckets[cell] = list;
                        }
                        list.Add(wall);
                    }
                }
            }
        }
    }
}
