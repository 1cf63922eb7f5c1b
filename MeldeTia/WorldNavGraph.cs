/*
 * Holds building geometry (wall segments with doors, room polygons and stair cells) and builds a
 * BuildingNavSnapshot from it on demand. SetGeometry replaces all of it and bumps a revision
 * counter. Snapshot rebuilds only when that counter differs from the one its cached snapshot was
 * built at; otherwise it returns the same object. Build hands each wall to NavRaster.Segment with
 * a shared wall table, groups rooms above ground by level, lists levels from 0 up, and links each
 * stair's lower and upper cells both ways.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    public readonly struct NavObstacle
    {
        public readonly float Ax, Az, Bx, Bz;
        public readonly int Level;
        public readonly Vector2[] Doors;

        /// <summary>
        /// Doors may be omitted and is then null; it is passed to NavRaster.Segment unchanged.
        /// </summary>
        public NavObstacle(float ax, float az, float bx, float bz, int level, Vector2[] doors = null)
        {
            Ax = ax; Az = az; Bx = bx; Bz = bz; Level = level; Doors = doors;
        }
    }

    public readonly struct NavRoomData
    {
        public readonly Vector2[] Outer;
        public readonly Vector2[][] Holes;
        public readonly int Level;

        public NavRoomData(Vector2[] outer, Vector2[][] holes, int level)
        {
            Outer = outer; Holes = holes; Level = level;
        }
    }

    public readonly struct NavStairData
    {
        public readonly Vector3Int LowerCell;
        public NavStairData(Vector3Int lowerCell) { LowerCell = lowerCell; }
    }

    /// <summary>
    /// Graph source holding pure geometry (walls, rooms, stairs). The snapshot is
    /// rebuilt lazily only after the geometry has been replaced.
    /// </summary>
    public sealed class WorldNavGraph : INavGraph
    {
        private const int GroundLevelIndex = 0;

        /// <summary>
        /// Stairs join level y to level y + LevelSpacing, so a stair at (4, 0, 7) links to (4, 1,
        /// 7).
        /// </summary>
        private const int LevelSpacing = 1;

        private readonly int _margin;
        private int _maxLevel;
        private int _minX, _maxX, _minZ, _maxZ;
        private INavCostField _cost;

        private List<NavObstacle> _obstacles = new();
        private List<NavRoomData> _rooms = new();
        private List<NavStairData> _stairs = new();

        private int _revision;
        /// <summary>
        /// Starts at -1 against a revision of 0, so even before SetGeometry the first Snapshot
        /// builds, from empty lists and zero bounds.
        /// </summary>
        private int _builtRevision = -1;
        private BuildingNavSnapshot _snapshot;

        /// <param name="margin">Extra rasterization margin around the layout bounds, keeping
        /// paths that route slightly outside the exact wall extents walkable.</param>
        public WorldNavGraph(int margin = 2)
        {
            _margin = Mathf.Max(0, margin);
        }

        public int GroundLevel => GroundLevelIndex;
        public int MinX => _minX;
        public int MaxX => _maxX;
        public int MinZ => _minZ;
        public int MaxZ => _maxZ;

        /// <summary>
        /// Replaces the layout. The given bounds are widened by the margin.
        /// </summary>
        public void SetGeometry(
            List<NavObstacle> obstacles,
            List<NavRoomData> rooms,
            List<NavStairData> stairs,
            int maxLevel,
            float minX, float minZ, float maxX, float maxZ,
            INavCostField cost = null)
        {
            // Null lists become empty ones, and the others are stored by reference, so later edits
            // to them are picked up only at the next rebuild, which needs a new revision.
            _obstacles = obstacles ?? new List<NavObstacle>();
            _rooms = rooms ?? new List<NavRoomData>();
            _stairs = stairs ?? new List<NavStairData>();
            _cost = cost;
            _maxLevel = Mathf.Max(0, maxLevel);

            // Bounds round outward, then widen: minX 3.4 with margin 2 gives 3 - 2 = 1, and maxX
            // 10.2 gives 11 + 2 = 13.
            _minX = Mathf.FloorToInt(minX) - _margin;
            _maxX = Mathf.CeilToInt(maxX) + _margin;
            _minZ = Mathf.FloorToInt(minZ) - _margin;
            _maxZ = Mathf.CeilToInt(maxZ) + _margin;

            _revision++;
        }

        public INavSnapshot Snapshot()
        {
            if (_snapshot == null || _builtRevision != _revision)
            {
                _snapshot = Build();
                _builtRevision = _revision;
            }
            return _snapshot;
        }

        private BuildingNavSnapshot Build()
        {
            var walls = new Dictionary<Vector3Int, List<BuildingNavSnapshot.NavWall>>();
            foreach (var o in _obstacles)
                NavRaster.Segment(walls, o.Ax, o.Az, o.Bx, o.Bz, o.Level, o.Doors);

            var roomsByLevel = new Dictionary<int, List<BuildingNavSnapshot.NavRoom>>();
            foreach (var r in _rooms)
            {
                // Rooms on the ground level are dropped here, so only upper levels carry room
                // polygons.
                if (r.Level == GroundLevelIndex) continue;
                if (!roomsByLevel.TryGetValue(r.Level, out var list))
                {
                    list = new List<BuildingNavSnapshot.NavRoom>();
                    roomsByLevel[r.Level] = list;
                }
                list.Add(new BuildingNavSnapshot.NavRoom(r.Outer, r.Holes));
            }

            var levels = new HashSet<int>();
            // Levels run from 0 to _maxLevel inclusive, so a maxLevel of 2 gives {0, 1, 2}.
            for (int lvl = 0; lvl <= _maxLevel; lvl++)
                levels.Add(lvl);

            var ups = new Dictionary<Vector3Int, Vector3Int>();
            var downs = new Dictionary<Vector3Int, Vector3Int>();
            // Two stairs at the same lower cell collapse into one pair of entries.
            foreach (var s in _stairs)
            {
                var lower = s.LowerCell;
                var upper = new Vector3Int(lower.x, lower.y + LevelSpacing, lower.z);
                ups[lower] = upper;
                downs[upper] = lower;
            }

            return new BuildingNavSnapshot(
                GroundLevelIndex, LevelSpacing,
                _minX, _maxX, _minZ, _maxZ,
                levels, walls, roomsByLevel, ups, downs, _cost);
        }
    }
}
