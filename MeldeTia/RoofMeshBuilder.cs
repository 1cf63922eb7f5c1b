using System.Collections.Generic;
using UnityEngine;
using static MeldeTia.RoomSurfaceMeshBuilder;

namespace MeldeTia
{
    /// <summary>
    /// Turns the rooms open to the sky into the roof mesh of <see cref="RoofRenderer"/>.
    ///
    /// The open part of a room is its floor outline less the interior rooms of the next floor
    /// standing on it, so a roof covers only what nothing covers, even where an upper storey
    /// takes up part of the room below. That part gets a ceiling at the wall top, seen from
    /// inside, and, when roofs are drawn, a slab on the walls with a parapet along the edges
    /// where the roof meets open air. Heights are in the building's local frame: the renderer's
    /// transform carries the foundation lift.
    /// </summary>
    public static class RoofMeshBuilder
    {
        /// <summary>A stretch of roof edge with the roof on its left, at one floor.</summary>
        private struct Edge
        {
            public Vector2 A;
            public Vector2 B;
            public int FloorY;
            public float WallTop;
        }

        /// <summary>
        /// Fills <paramref name="mesh"/> with one submesh per returned style, in order. Rooms whose
        /// floor lies above <paramref name="clipY"/> get nothing. <paramref name="walls"/> is not read:
        /// parapets follow the room outlines, which run along the walls' centre lines.
        /// </summary>
        public static List<WallSurfaceStyle> Build(
            WallSystem walls,
            RoomSystem rooms,
            RoofSettings settings,
            WallSurfaceStyle roofStyle,
            WallSurfaceStyle ceilingStyle,
            WallSurfaceStyle parapetStyle,
            int clipY,
            int floorSpacing,
            bool renderRoofs,
            Mesh mesh)
        {
            var buckets = new Dictionary<WallSurfaceStyle, Bucket>();
            var order = new List<WallSurfaceStyle>();
            bool roofs = renderRoofs && settings.generateRoofs;
            float tileSize = Mathf.Max(settings.tileSize, Mathf.Epsilon);
            var edges = new List<Edge>();

            if (roofs || settings.generateCeilings)
            {
                foreach (Room room in rooms.Rooms)
                {
                    if (room.Loop.Count < 3 || room.Loop[0].Position.y > clipY)
                    {
                        continue;
                    }

                    int floorY = room.Loop[0].Position.y;
                    int aboveY = floorY + floorSpacing;
                    List<List<Vector2>> open = OpenPieces(room, rooms, aboveY);
                    float wallTop = floorY + settings.wallHeight;

                    if (settings.generateCeilings)
                    {
                        AddPieces(GetBucket(buckets, order, ceilingStyle), open, wallTop, Vector3.down, tileSize);
                    }

                    if (roofs)
                    {
                        AddPieces(GetBucket(buckets, order, roofStyle), open, wallTop + settings.slabThickness,
                            Vector3.up, tileSize);
                        CollectExposedEdges(room, rooms, UpperRings(rooms, aboveY), floorY, aboveY, wallTop, edges);
                    }
                }
            }

            if (roofs && settings.generateParapets)
            {
                AppendParapets(GetBucket(buckets, order, parapetStyle), edges, settings, tileSize);
            }
            else if (roofs)
            {
                // Without a parapet to hide it, the slab's own thickness shows along the open edges.
                foreach (Edge edge in edges)
                {
                    AddSide(GetBucket(buckets, order, roofStyle), edge.A, edge.B, edge.WallTop + settings.slabThickness, edge.WallTop, tileSize);
                }
            }

            return FillMesh(buckets, order, null, mesh);
        }

        /// <summary>The loops of the interior rooms on one floor, with their nested loops.</summary>
        private static List<List<Vector2>> UpperRings(RoomSystem rooms, int floorY)
        {
            var rings = new List<List<Vector2>>();
            foreach (Room room in rooms.Rooms)
            {
                if (room.Loop.Count >= 3 && room.Loop[0].Position.y == floorY)
                {
                    rings.Add(PolygonTriangulator.Ring(room.Loop));
                    foreach (IReadOnlyList<WallNode> hole in room.Holes)
                    {
                        rings.Add(PolygonTriangulator.Ring(hole));
                    }
                }
            }

            return rings;
        }

        /// <summary>
        /// The room's floor area less its nested loops and less every interior room of the floor
        /// above, whether or not that floor is shown: a storey hidden by the clip still stands
        /// on this room, so the room is not open to the sky there.
        /// </summary>
        private static List<List<Vector2>> OpenPieces(Room room, RoomSystem rooms, int aboveY)
        {
            List<List<Vector2>> pieces = PolygonTriangulator.Fill(PolygonTriangulator.Ring(room.Loop), HoleRings(room));
            foreach (Room upper in rooms.Rooms)
            {
                if (pieces.Count == 0)
                {
                    break;
                }

                if (upper.Loop.Count >= 3 && upper.Loop[0].Position.y == aboveY)
                {
                    pieces = PolygonTriangulator.Subtract(pieces,
                        PolygonTriangulator.Fill(PolygonTriangulator.Ring(upper.Loop), HoleRings(upper)));
                }
            }

            return pieces;
        }

        private static IEnumerable<List<Vector2>> HoleRings(Room room)
        {
            foreach (IReadOnlyList<WallNode> hole in room.Holes)
            {
                yield return PolygonTriangulator.Ring(hole);
            }
        }

        /// <summary>
        /// The stretches of the room's outline where its roof meets open air: the roof side is not
        /// covered from above, and the other side is neither an interior room of the same floor
        /// (its own roof or storey carries on there) nor covered by the floor above (that storey's
        /// wall stands there). Each outline edge is cut where an upper room's outline crosses it,
        /// so one sample each side decides a whole stretch. Loops run counter-clockwise, so the
        /// room lies left of its outer loop and right of each nested loop, which is walked
        /// backwards.
        /// </summary>
        private static void CollectExposedEdges(Room room, RoomSystem rooms, List<List<Vector2>> upperRings,
            int floorY, int aboveY, float wallTop, List<Edge> edges)
        {
            var boundary = new List<List<Vector2>> { PolygonTriangulator.Ring(room.Loop) };
            foreach (List<Vector2> hole in HoleRings(room))
            {
                hole.Reverse();
                boundary.Add(hole);
            }

            foreach (List<Vector2> ring in boundary)
            {
                ForEachStretch(ring, upperRings, (p, q, inward) =>
                {
                    Vector2 inside = (p + q) * 0.5f + inward;
                    Vector2 outside = (p + q) * 0.5f - inward;
                    bool exposed = !rooms.IsInsideInterior(inside.x, inside.y, aboveY)
                        && !rooms.IsInsideInterior(outside.x, outside.y, floorY)
                        && !rooms.IsInsideInterior(outside.x, outside.y, aboveY);
                    if (exposed)
                    {
                        edges.Add(new Edge { A = p, B = q, FloorY = floorY, WallTop = wallTop });
                    }
                });
            }
        }

        /// <summary>
        /// A rim one wall thick, centred on the roof edge, from the wall top up by the parapet
        /// height. Where exactly one edge runs on from another the two meet in a mitre, as
        /// <see cref="WallJunctions"/> joins walls, unless the mitre would reach further than the
        /// limit allows; every other end is square and capped.
        /// </summary>
        private static void AppendParapets(Bucket bucket, List<Edge> edges, RoofSettings settings, float tileSize)
        {
            var starts = new Dictionary<(int, int, int), List<int>>();
            var ends = new Dictionary<(int, int, int), List<int>>();
            for (int i = 0; i < edges.Count; i++)
            {
                Index(starts, Key(edges[i].A, edges[i].FloorY), i);
                Index(ends, Key(edges[i].B, edges[i].FloorY), i);
            }

            float half = settings.wallThickness * 0.5f;
            float cellLength = Mathf.Max(settings.cellLength, Mathf.Epsilon);
            for (int i = 0; i < edges.Count; i++)
            {
                Edge edge = edges[i];
                Vector2 normal = PolygonTriangulator.LeftNormal(edge.A, edge.B);
                // A mitre reaches |offset| half thicknesses from the point; the limit counts whole ones.
                System.Func<int, Vector2> normalOf = j => PolygonTriangulator.LeftNormal(edges[j].A, edges[j].B);
                bool mitreA = TryMitre(ends, starts, Key(edge.A, edge.FloorY), normalOf, settings.miterLimit * 2f, out Vector2 offsetA);
                bool mitreB = TryMitre(ends, starts, Key(edge.B, edge.FloorY), normalOf, settings.miterLimit * 2f, out Vector2 offsetB);
                if (!mitreA)
                {
                    offsetA = normal;
                }

                if (!mitreB)
                {
                    offsetB = normal;
                }

                float bottom = edge.WallTop;
                float top = edge.WallTop + settings.parapetHeight;
                // Left is the roof side, right the outside.
                Vector2 leftA = edge.A + offsetA * half;
                Vector2 leftB = edge.B + offsetB * half;
                Vector2 rightA = edge.A - offsetA * half;
                Vector2 rightB = edge.B - offsetB * half;

                // U runs along the rim in cells from the edge's start, V up or across in tiles.
                Vector2 direction = (edge.B - edge.A).normalized;
                float uLeftA = Vector2.Dot(leftA - edge.A, direction) / cellLength;
                float uLeftB = Vector2.Dot(leftB - edge.A, direction) / cellLength;
                float uRightA = Vector2.Dot(rightA - edge.A, direction) / cellLength;
                float uRightB = Vector2.Dot(rightB - edge.A, direction) / cellLength;
                float height = (top - bottom) / tileSize;
                float width = settings.wallThickness / tileSize;
                Vector3 inward = new Vector3(normal.x, 0f, normal.y);
                Vector3 along = new Vector3(direction.x, 0f, direction.y);

                AddQuad(bucket, At(leftA, bottom), At(leftB, bottom), At(leftB, top), At(leftA, top),
                    new Vector2(uLeftA, 0f), new Vector2(uLeftB, 0f), new Vector2(uLeftB, height), new Vector2(uLeftA, height),
                    inward);
                AddQuad(bucket, At(rightA, bottom), At(rightB, bottom), At(rightB, top), At(rightA, top),
                    new Vector2(uRightA, 0f), new Vector2(uRightB, 0f), new Vector2(uRightB, height), new Vector2(uRightA, height),
                    -inward);
                AddQuad(bucket, At(leftA, top), At(leftB, top), At(rightB, top), At(rightA, top),
                    new Vector2(uLeftA, 0f), new Vector2(uLeftB, 0f), new Vector2(uRightB, width), new Vector2(uRightA, width),
                    Vector3.up);

                if (!mitreA)
                {
                    AddQuad(bucket, At(leftA, bottom), At(rightA, bottom), At(rightA, top), At(leftA, top),
                        new Vector2(0f, 0f), new Vector2(width, 0f), new Vector2(width, height), new Vector2(0f, height),
                        -along);
                }

                if (!mitreB)
                {
                    AddQuad(bucket, At(leftB, bottom), At(rightB, bottom), At(rightB, top), At(leftB, top),
                        new Vector2(0f, 0f), new Vector2(width, 0f), new Vector2(width, height), new Vector2(0f, height),
                        along);
                }
            }
        }

        private static (int, int, int) Key(Vector2 p, int floorY)
        {
            return (Mathf.RoundToInt(p.x * 1000f), floorY, Mathf.RoundToInt(p.y * 1000f));
        }
    }
}
