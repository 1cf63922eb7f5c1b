using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia
{
    /// <summary>
    /// Turns the interior rooms into the floor mesh of <see cref="RoomSurfaceRenderer"/>.
    ///
    /// Every room up to the clip level gets a slab: the walkable top, the underside (the ceiling
    /// of the room below) and the edges where the slab ends in open air or at a floor hole, so
    /// the slab's thickness shows when the floors above are cut away. The ground floor's slab is
    /// the foundation instead: it reaches down to the ground the building was raised from and
    /// stands out past the walls as a plinth ledge. The renderer does not move with the
    /// foundation lift the way the roofs do, so the lift is built into the heights here, as the
    /// walls build it into theirs. Painted floor cells come last, one submesh per paint style.
    /// </summary>
    public static class RoomSurfaceMeshBuilder
    {
        /// <summary>
        /// How far either side of an edge the neighbouring area is sampled; well under the one-unit
        /// wall grid, so the sample stays in the region next to the edge.
        /// </summary>
        private const float SampleOffset = 0.01f;

        /// <summary>Painted cells sit this far above the floor top so they do not z-fight it.</summary>
        private const float PaintLift = 0.01f;

        /// <summary>
        /// Longest plinth corner, in multiples of the outset, before the mitre is squared off; the
        /// walls' and parapets' default limit.
        /// </summary>
        private const float MiterLimit = 4f;

        /// <summary>
        /// Reused by every build: the painted cells are built into a mesh of their own and copied
        /// over, and a fresh mesh per rebuild would pile up until assets are unloaded.
        /// </summary>
        private static Mesh _paintScratch;

        /// <summary>One style's share of a mesh being built; the roofs build theirs with these helpers too.</summary>
        internal class Bucket
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
        }

        /// <summary>A stretch of the foundation's outline with the slab on its left.</summary>
        private struct Ledge
        {
            public Vector2 A;
            public Vector2 B;
            public float Top;
            public float Bottom;
            public WallSurfaceStyle Style;
        }

        /// <summary>
        /// Fills <paramref name="mesh"/> with one submesh per returned style, in order: the room
        /// surfaces, then the painted cells of the <paramref name="clipY"/> floor.
        /// <paramref name="thickness"/> is not read: the caller's clipY − level × spacing is the
        /// ground level's y rather than a thickness, upper slabs take the settings' thickness, and
        /// the ground floor is the lowest room floor.
        /// </summary>
        public static List<WallSurfaceStyle> Build(
            RoomSystem rooms,
            FloorHoleSystem floorHoles,
            RoomSurfaceSettings settings,
            RoomStyleSheet styles,
            int clipY,
            int thickness,
            float foundationHeight,
            SurfacePaintSystem surfaces,
            SurfaceStyleCatalog catalog,
            Mesh mesh)
        {
            var buckets = new Dictionary<WallSurfaceStyle, Bucket>();
            var order = new List<WallSurfaceStyle>();
            float tileSize = Mathf.Max(settings.tileSize, Mathf.Epsilon);
            float outset = Mathf.Max(0f, settings.foundationOutset);
            var ledges = new List<Ledge>();

            int groundY = int.MaxValue;
            foreach (Room room in rooms.Rooms)
            {
                if (room.Loop.Count >= 3)
                {
                    groundY = Mathf.Min(groundY, room.Loop[0].Position.y);
                }
            }

            foreach (Room room in rooms.Rooms)
            {
                if (room.Loop.Count < 3 || room.Loop[0].Position.y > clipY)
                {
                    continue;
                }

                int floorY = room.Loop[0].Position.y;
                bool ground = floorY == groundY;
                float top = floorY + foundationHeight + settings.floorOffset;
                // The foundation reaches down to the ground as the wall footings do; an upper slab
                // is only as thick as the settings say.
                float bottom = ground ? floorY : top - settings.slabThickness;

                List<Vector2> outline = PolygonTriangulator.Ring(room.Loop);
                var nested = new List<List<Vector2>>();
                foreach (IReadOnlyList<WallNode> hole in room.Holes)
                {
                    nested.Add(PolygonTriangulator.Ring(hole));
                }

                List<List<Vector2>> cuts = FloorHoleRings(floorHoles, floorY);
                var holes = new List<List<Vector2>>(nested);
                holes.AddRange(cuts);
                List<List<Vector2>> pieces = PolygonTriangulator.Fill(outline, holes);

                if (settings.generateFloors)
                {
                    AddPieces(GetBucket(buckets, order, styles.ResolveFloor(room)), pieces, top, Vector3.up, tileSize);
                }

                if (!settings.generateUndersides)
                {
                    continue;
                }

                WallSurfaceStyle slabStyle = ground ? styles.ResolveFoundation(room) : styles.ResolveCeiling(room);
                Bucket slab = GetBucket(buckets, order, slabStyle);
                AddPieces(slab, pieces, bottom, Vector3.down, tileSize);

                // The slab's outer edges: loops run counter-clockwise, so the slab lies left of
                // the outer loop and right of each nested loop, which is walked backwards. A
                // stretch shows where the slab is not cut away on its side and no interior room
                // of the same floor carries on past it.
                var boundary = new List<List<Vector2>> { outline };
                foreach (List<Vector2> hole in nested)
                {
                    var reversed = new List<Vector2>(hole);
                    reversed.Reverse();
                    boundary.Add(reversed);
                }

                foreach (List<Vector2> ring in boundary)
                {
                    ForEachStretch(ring, cuts, (p, q, inward) =>
                    {
                        Vector2 inside = (p + q) * 0.5f + inward;
                        Vector2 outside = (p + q) * 0.5f - inward;
                        if (InAny(cuts, inside) || rooms.IsInsideInterior(outside.x, outside.y, floorY))
                        {
                            return;
                        }

                        if (ground && outset > 0f)
                        {
                            ledges.Add(new Ledge { A = p, B = q, Top = top, Bottom = bottom, Style = slabStyle });
                        }
                        else
                        {
                            AddSide(slab, p, q, top, bottom, tileSize);
                        }
                    });
                }

                // The rims of the floor holes, where they pass through this room's slab. A hole
                // ring walked clockwise has the slab on its left, like the outline.
                var rings = new List<List<Vector2>>(boundary);
                rings.AddRange(cuts);
                foreach (List<Vector2> cut in cuts)
                {
                    var ring = new List<Vector2>(cut);
                    if (PolygonTriangulator.SignedArea(ring) > 0f)
                    {
                        ring.Reverse();
                    }

                    ForEachStretch(ring, rings, (p, q, inward) =>
                    {
                        Vector2 onSlab = (p + q) * 0.5f + inward;
                        if (PolygonTriangulator.Contains(outline, onSlab) && !InAny(nested, onSlab) && !InAny(cuts, onSlab))
                        {
                            AddSide(slab, p, q, top, bottom, tileSize);
                        }
                    });
                }
            }

            AppendLedges(buckets, order, ledges, outset, tileSize);

            List<WallSurfaceStyle> paintStyles = new List<WallSurfaceStyle>();
            if (settings.generateFloors && surfaces != null)
            {
                if (_paintScratch == null)
                {
                    _paintScratch = new Mesh { name = "FloorPaintScratch" };
                }

                paintStyles = FloorPaintMeshBuilder.Build(surfaces, catalog, clipY, foundationHeight + PaintLift,
                    settings.floorOffset, settings.tileSize, _paintScratch);
            }

            List<WallSurfaceStyle> built = FillMesh(buckets, order, paintStyles.Count > 0 ? _paintScratch : null, mesh);
            built.AddRange(paintStyles);
            return built;
        }

        /// <summary>The outlines of the floor holes cut in one floor.</summary>
        private static List<List<Vector2>> FloorHoleRings(FloorHoleSystem floorHoles, int floorY)
        {
            var rings = new List<List<Vector2>>();
            if (floorHoles == null)
            {
                return rings;
            }

            foreach (FloorHole hole in floorHoles.Holes)
            {
                if (hole.FloorY == floorY)
                {
                    rings.Add(new List<Vector2>(hole.Outline));
                }
            }

            return rings;
        }

        private static bool InAny(List<List<Vector2>> rings, Vector2 p)
        {
            foreach (List<Vector2> ring in rings)
            {
                if (PolygonTriangulator.Contains(ring, p))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Calls <paramref name="visit"/> for every stretch of the ring's edges between the points
        /// where <paramref name="cutters"/> cross them, with the edge's left normal scaled to the
        /// sample offset, so one sample each side decides a whole stretch.
        /// </summary>
        internal static void ForEachStretch(List<Vector2> ring, List<List<Vector2>> cutters,
            System.Action<Vector2, Vector2, Vector2> visit)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                Vector2 a = ring[i];
                Vector2 b = ring[(i + 1) % ring.Count];
                if ((b - a).sqrMagnitude < 1e-8f)
                {
                    continue;
                }

                Vector2 inward = PolygonTriangulator.LeftNormal(a, b) * SampleOffset;
                List<float> splits = PolygonTriangulator.Splits(a, b, cutters);
                for (int s = 0; s + 1 < splits.Count; s++)
                {
                    visit(Vector2.LerpUnclamped(a, b, splits[s]), Vector2.LerpUnclamped(a, b, splits[s + 1]), inward);
                }
            }
        }

        /// <summary>The slab's face along p→q, facing away from the slab on its left.</summary>
        internal static void AddSide(Bucket bucket, Vector2 p, Vector2 q, float top, float bottom, float tileSize)
        {
            if (top - bottom <= 1e-4f)
            {
                return;
            }

            Vector2 normal = PolygonTriangulator.LeftNormal(p, q);
            float length = (q - p).magnitude / tileSize;
            float height = (top - bottom) / tileSize;
            AddQuad(bucket, At(p, top), At(q, top), At(q, bottom), At(p, bottom),
                new Vector2(0f, height), new Vector2(length, height), new Vector2(length, 0f), new Vector2(0f, 0f),
                new Vector3(-normal.x, 0f, -normal.y));
        }

        /// <summary>
        /// The plinth along the foundation's open outline: a ledge <paramref name="outset"/> wide
        /// at the floor top, its outer face down to the foundation's bottom and its underside.
        /// Where exactly one stretch runs on from another, across rooms too, their outer faces
        /// meet in a mitre so the plinth neither gaps nor overlaps at corners; free ends are
        /// squared off and capped.
        /// </summary>
        private static void AppendLedges(Dictionary<WallSurfaceStyle, Bucket> buckets, List<WallSurfaceStyle> order,
            List<Ledge> ledges, float outset, float tileSize)
        {
            var starts = new Dictionary<(int, int), List<int>>();
            var ends = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < ledges.Count; i++)
            {
                Index(starts, Key(ledges[i].A), i);
                Index(ends, Key(ledges[i].B), i);
            }

            foreach (Ledge ledge in ledges)
            {
                Bucket bucket = GetBucket(buckets, order, ledge.Style);
                Vector2 normal = PolygonTriangulator.LeftNormal(ledge.A, ledge.B);
                System.Func<int, Vector2> normalOf = i => PolygonTriangulator.LeftNormal(ledges[i].A, ledges[i].B);
                bool mitreA = TryMitre(ends, starts, Key(ledge.A), normalOf, MiterLimit, out Vector2 offsetA);
                bool mitreB = TryMitre(ends, starts, Key(ledge.B), normalOf, MiterLimit, out Vector2 offsetB);
                Vector2 outerA = ledge.A - (mitreA ? offsetA : normal) * outset;
                Vector2 outerB = ledge.B - (mitreB ? offsetB : normal) * outset;

                AddQuad(bucket, At(ledge.A, ledge.Top), At(ledge.B, ledge.Top), At(outerB, ledge.Top), At(outerA, ledge.Top),
                    ledge.A / tileSize, ledge.B / tileSize, outerB / tileSize, outerA / tileSize, Vector3.up);
                AddQuad(bucket, At(ledge.A, ledge.Bottom), At(ledge.B, ledge.Bottom), At(outerB, ledge.Bottom),
                    At(outerA, ledge.Bottom), ledge.A / tileSize, ledge.B / tileSize, outerB / tileSize, outerA / tileSize,
                    Vector3.down);
                AddSide(bucket, outerA, outerB, ledge.Top, ledge.Bottom, tileSize);
                if (!mitreA)
                {
                    AddSide(bucket, ledge.A, outerA, ledge.Top, ledge.Bottom, tileSize);
                }

                if (!mitreB)
                {
                    AddSide(bucket, outerB, ledge.B, ledge.Top, ledge.Bottom, tileSize);
                }
            }
        }

        /// <summary>
        /// The corner offset, per unit of outset, where one stretch ends and one begins at a point:
        /// it lies on both stretches' offset lines. False when the point is not a plain corner (a
        /// free end, or more than two stretches meeting) or the mitre would reach further than
        /// <paramref name="limit"/> outsets. <paramref name="normalOf"/> gives a stretch's left normal.
        /// </summary>
        internal static bool TryMitre<TKey>(Dictionary<TKey, List<int>> ends, Dictionary<TKey, List<int>> starts,
            TKey key, System.Func<int, Vector2> normalOf, float limit, out Vector2 offset)
        {
            offset = Vector2.zero;
            if (!ends.TryGetValue(key, out List<int> incoming) || incoming.Count != 1
                || !starts.TryGetValue(key, out List<int> outgoing) || outgoing.Count != 1)
            {
                return false;
            }

            Vector2 n1 = normalOf(incoming[0]);
            Vector2 n2 = normalOf(outgoing[0]);
            float denominator = 1f + Vector2.Dot(n1, n2);
            if (denominator < 1e-4f)
            {
                return false;
            }

            offset = (n1 + n2) / denominator;
            return offset.magnitude <= limit;
        }

        /// <summary>Only the ground floor has ledges, so a point's x and z identify it.</summary>
        private static (int, int) Key(Vector2 p)
        {
            return (Mathf.RoundToInt(p.x * 1000f), Mathf.RoundToInt(p.y * 1000f));
        }

        internal static void Index<TKey>(Dictionary<TKey, List<int>> index, TKey key, int stretch)
        {
            if (!index.TryGetValue(key, out List<int> list))
            {
                list = new List<int>();
                index.Add(key, list);
            }

            list.Add(stretch);
        }

        internal static Vector3 At(Vector2 p, float y) => new Vector3(p.x, y, p.y);

        /// <summary>
        /// Fans each convex piece at height <paramref name="y"/>, wound to face
        /// <paramref name="normal"/>, with UVs in tiles of world x and z so neighbouring rooms line up.
        /// </summary>
        internal static void AddPieces(Bucket bucket, List<List<Vector2>> pieces, float y, Vector3 normal, float tileSize)
        {
            foreach (List<Vector2> piece in pieces)
            {
                int baseVertex = bucket.Vertices.Count;
                foreach (Vector2 p in piece)
                {
                    bucket.Vertices.Add(At(p, y));
                    bucket.Normals.Add(normal);
                    bucket.Uvs.Add(p / tileSize);
                }

                // Pieces run counter-clockwise seen from above, which faces down; facing up takes
                // the other winding.
                bool up = normal.y > 0f;
                for (int i = 1; i + 1 < piece.Count; i++)
                {
                    bucket.Triangles.Add(baseVertex);
                    bucket.Triangles.Add(baseVertex + (up ? i + 1 : i));
                    bucket.Triangles.Add(baseVertex + (up ? i : i + 1));
                }
            }
        }

        /// <summary>
        /// Adds a quad (two triangles), wound to face <paramref name="desiredNormal"/> whatever the
        /// order the corners come in.
        /// </summary>
        internal static void AddQuad(Bucket bucket, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 desiredNormal)
        {
            bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), desiredNormal) < 0f;
            int baseVertex = bucket.Vertices.Count;
            bucket.Vertices.Add(a);
            bucket.Vertices.Add(flip ? d : b);
            bucket.Vertices.Add(c);
            bucket.Vertices.Add(flip ? b : d);
            bucket.Uvs.Add(ua);
            bucket.Uvs.Add(flip ? ud : ub);
            bucket.Uvs.Add(uc);
            bucket.Uvs.Add(flip ? ub : ud);
            for (int i = 0; i < 4; i++)
            {
                bucket.Normals.Add(desiredNormal);
            }

            bucket.Triangles.Add(baseVertex);
            bucket.Triangles.Add(baseVertex + 1);
            bucket.Triangles.Add(baseVertex + 2);
            bucket.Triangles.Add(baseVertex);
            bucket.Triangles.Add(baseVertex + 2);
            bucket.Triangles.Add(baseVertex + 3);
        }

        internal static Bucket GetBucket(Dictionary<WallSurfaceStyle, Bucket> buckets, List<WallSurfaceStyle> order,
            WallSurfaceStyle style)
        {
            if (!buckets.TryGetValue(style, out Bucket bucket))
            {
                bucket = new Bucket();
                buckets.Add(style, bucket);
                // The first time a style is seen fixes its submesh index.
                order.Add(style);
            }

            return bucket;
        }

        /// <summary>
        /// One submesh per style in <paramref name="order"/> that got triangles (a slab cut away
        /// whole, or a roof all covered, still asks for its buckets), then one per submesh of <paramref name="appended"/>
        /// (when given), each shifted by the vertices merged before it. Returns the styles of the
        /// bucket submeshes, in order.
        /// </summary>
        internal static List<WallSurfaceStyle> FillMesh(Dictionary<WallSurfaceStyle, Bucket> buckets,
            List<WallSurfaceStyle> order, Mesh appended, Mesh mesh)
        {
            mesh.Clear();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var styles = new List<WallSurfaceStyle>(order.Count);
            var submeshes = new List<int[]>();
            foreach (WallSurfaceStyle style in order)
            {
                Bucket bucket = buckets[style];
                if (bucket.Triangles.Count == 0)
                {
                    continue;
                }

                styles.Add(style);
                submeshes.Add(Shifted(bucket.Triangles, vertices.Count));
                vertices.AddRange(bucket.Vertices);
                normals.AddRange(bucket.Normals);
                uvs.AddRange(bucket.Uvs);
            }

            if (appended != null)
            {
                int baseVertex = vertices.Count;
                for (int i = 0; i < appended.subMeshCount; i++)
                {
                    submeshes.Add(Shifted(appended.GetTriangles(i), baseVertex));
                }

                vertices.AddRange(appended.vertices);
                normals.AddRange(appended.normals);
                uvs.AddRange(appended.uv);
            }

            // UInt32 once the vertices no longer fit 16-bit indices.
            mesh.indexFormat = vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = submeshes.Count;
            for (int i = 0; i < submeshes.Count; i++)
            {
                mesh.SetTriangles(submeshes[i], i);
            }

            mesh.RecalculateBounds();
            return styles;
        }

        private static int[] Shifted(IReadOnlyList<int> triangles, int baseVertex)
        {
            var shifted = new int[triangles.Count];
            for (int i = 0; i < shifted.Length; i++)
            {
                shifted[i] = triangles[i] + baseVertex;
            }

            return shifted;
        }
    }
}
