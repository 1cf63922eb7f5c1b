using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Where a building stands on the ground, in world x/z: the placement checks and everything that
    /// needs the ground outline (the navigation floor, the foundation paint). The ground floor is the
    /// building's lowest wall level.
    /// </summary>
    public static class BuildingFootprint
    {
        /// <summary>True when every wall node, on any floor, lies within the box.</summary>
        public static bool InsideBounds(Building building, float minX, float minZ, float maxX, float maxZ)
        {
            foreach (WallNode node in building.Walls.Nodes)
            {
                Vector3 p = building.LocalToWorld(node.Position);
                if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ) return false;
            }

            return true;
        }

        /// <summary>True when the test holds at every ground-floor node's world x and z.</summary>
        public static bool AllGroundNodesSatisfy(Building building, Func<float, float, bool> test)
        {
            int ground = GroundY(building);
            foreach (WallNode node in building.Walls.Nodes)
            {
                if (node.Position.y != ground) continue;
                Vector3 p = building.LocalToWorld(node.Position);
                if (!test(p.x, p.z)) return false;
            }

            return true;
        }

        /// <summary>
        /// True when the ground outlines of the two buildings share area; outlines that only touch
        /// along an edge or at a corner do not.
        /// </summary>
        public static bool Overlaps(Building a, Building b)
        {
            foreach (List<Vector2> la in GroundLoopsWorld(a))
            {
                List<List<Vector2>> pieces = PolygonTriangulator.Triangulate(la);
                float area = Area(pieces);
                foreach (List<Vector2> lb in GroundLoopsWorld(b))
                {
                    if (area - Area(PolygonTriangulator.Subtract(pieces, PolygonTriangulator.Triangulate(lb))) > 1e-3f) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The outer loops of the ground floor's enclosed regions, rooms and courtyards alike: a region
        /// nested inside another is part of it and is not listed.
        /// </summary>
        public static IEnumerable<List<Vector2>> GroundLoopsWorld(Building building)
        {
            int ground = GroundY(building);
            var regions = new List<Room>(building.Rooms.Rooms);
            regions.AddRange(building.Rooms.Courtyards);
            var nested = new HashSet<IReadOnlyList<WallNode>>();
            foreach (Room room in regions)
                foreach (IReadOnlyList<WallNode> hole in room.Holes)
                    nested.Add(hole);

            foreach (Room room in regions)
            {
                if (room.Loop.Count < 3 || room.Loop[0].Position.y != ground || nested.Contains(room.Loop)) continue;
                var loop = new List<Vector2>(room.Loop.Count);
                foreach (WallNode node in room.Loop)
                {
                    Vector3 p = building.LocalToWorld(node.Position);
                    loop.Add(new Vector2(p.x, p.z));
                }

                yield return loop;
            }
        }

        private static int GroundY(Building building)
        {
            int ground = int.MaxValue;
            foreach (WallNode node in building.Walls.Nodes)
                ground = Mathf.Min(ground, node.Position.y);
            return ground;
        }

        private static float Area(List<List<Vector2>> pieces)
        {
            float area = 0f;
            foreach (List<Vector2> piece in pieces)
                area += Mathf.Abs(PolygonTriangulator.SignedArea(piece));
            return area;
        }
    }
}
