/*
 * Holds floor holes, each an outline on an integer floor level, and answers spatial queries about
 * them. Add, Remove and Clear bump Revision only when the list changes, so comparing against a
 * stored Revision detects edits. Point tests use an even-odd crossing rule against hole outlines,
 * while room and nearest queries work from each hole's centroid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    public class FloorHoleSystem
    {
        readonly List<FloorHole> _holes = new List<FloorHole>();

        public IReadOnlyList<FloorHole> Holes => _holes;

        public int Revision { get; private set; }

        public void Add(FloorHole hole)
        {
            // Null holes and outlines with fewer than three points cannot enclose an area, so they
            // are dropped silently and Revision is unchanged.
            if (hole == null || hole.Outline == null || hole.Outline.Count < 3)
            {
                return;
            }

            _holes.Add(hole);
            Revision++;
        }

        public void Remove(FloorHole hole)
        {
            if (hole != null && _holes.Remove(hole))
            {
                Revision++;
            }
        }

        public void Clear()
        {
            if (_holes.Count == 0)
            {
                return;
            }

            _holes.Clear();
            Revision++;
        }

        public void CollectForRoom(Room room, List<FloorHole> result)
        {
            // The result is emptied first, so either early return leaves it empty.
            result.Clear();
            if (room.Loop.Count < 3 || _holes.Count == 0)
            {
                return;
            }

            // The room's floor level comes from its first loop point, and holes on any other level
            // are skipped.
            var floor = room.Loop[0].Position.y;
            foreach (var hole in _holes)
            {
                if (hole.FloorY != floor || !RoomGeometry.ContainsPoint(room.Loop, hole.Centroid.x, hole.Centroid.y))
                {
                    continue;
                }

                // A centroid inside one of the room's inner loops belongs to a nested region
                // rather than this room, so that hole is excluded.
                var inNestedRegion = false;
                foreach (var inner in room.Holes)
                {
                    if (RoomGeometry.ContainsPoint(inner, hole.Centroid.x, hole.Centroid.y))
                    {
                        inNestedRegion = true;
                        break;
                    }
                }

                if (!inNestedRegion)
                {
                    result.Add(hole);
                }
            }
        }

        public bool ContainsAt(int floorY, float x, float z)
        {
            foreach (var hole in _holes)
            {
                if (hole.FloorY != floorY)
                {
                    continue;
                }

                if (OutlineContains(hole.Outline, x, z))
                {
                    return true;
                }
            }

            return false;
        }

        public FloorHole FindNearest(Vector3 point, float maxDistance)
        {
            FloorHole best = null;
            var bestDistance = maxDistance;
            foreach (var hole in _holes)
            {
                // The query height is rounded to the nearest floor, e.g. y = 2.6 matches holes on
                // floor 3.
                if (hole.FloorY != Mathf.RoundToInt(point.y))
                {
                    continue;
                }

                var d = Vector2.Distance(hole.Centroid, new Vector2(point.x, point.z));
                // The bound is inclusive and shrinks to each match, so a later hole wins an exact
                // tie.
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = hole;
                }
            }

            return best;
        }

        static bool OutlineContains(IReadOnlyList<Vector2> outline, float x, float z)
        {
            var inside = false;
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                float xi = outline[i].x;
                float zi = outline[i].y;
                float xj = outline[j].x;
                float zj = outline[j].y;
                // Counts the edges that cross the horizontal line at z with their crossing to the
                // right of x, and an odd count means inside. For the square (0,0)-(2,2) and the
                // point (1,1), only the edges at x=2 and x=0 cross, and only x=2 is to the right,
                // so the point is inside. The first test ensures zj != zi before the division.
                if ((zi > z) != (zj > z) && x < (xj - xi) * (z - zi) / (zj - zi) + xi)
                {
                    inside = !inside;
                }
            }

            return inside;
        }
    }
}
