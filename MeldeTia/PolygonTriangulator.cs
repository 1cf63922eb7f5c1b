using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Plane geometry shared by <see cref="RoofMeshBuilder"/> and <see cref="RoomSurfaceMeshBuilder"/>,
    /// on x and z (z held in Vector2.y, as <see cref="FloorHole"/> stores it).
    ///
    /// A surface is kept as a list of convex pieces, each counter-clockwise seen from above. An
    /// outline is ear-clipped into triangles, and everything cut out of it (a room's nested
    /// loops, floor holes, the rooms standing on top of a roof) is taken away one convex piece
    /// at a time by half-plane clipping. That stays exact where a cut shares edges with the
    /// outline or crosses it, which is the usual case here: a courtyard against a wall, a
    /// stairwell in a corner, an upper storey standing on the walls below.
    /// </summary>
    internal static class PolygonTriangulator
    {
        /// <summary>Distances below this count as zero, far below the one-unit wall grid.</summary>
        private const float Tolerance = 1e-4f;

        /// <summary>Pieces with less area than this are slivers left by clipping and are dropped.</summary>
        private const float AreaTolerance = 1e-6f;

        /// <summary>The x and z of a wall-node loop, in loop order.</summary>
        public static List<Vector2> Ring(IReadOnlyList<WallNode> loop)
        {
            var ring = new List<Vector2>(loop.Count);
            foreach (WallNode node in loop)
            {
                ring.Add(new Vector2(node.Position.x, node.Position.z));
            }

            return ring;
        }

        /// <summary>The outline with the holes taken out, as convex pieces.</summary>
        public static List<List<Vector2>> Fill(IReadOnlyList<Vector2> outline, IEnumerable<List<Vector2>> holes)
        {
            List<List<Vector2>> pieces = Triangulate(outline);
            foreach (List<Vector2> hole in holes)
            {
                pieces = Subtract(pieces, Triangulate(hole));
            }

            return pieces;
        }

        /// <summary>
        /// Ear clipping of one ring of either winding. A face walk passes twice along a wall that
        /// dangles into a room, so straight runs and zero-width spikes are dropped as they come up
        /// rather than clipped into triangles without area.
        /// </summary>
        public static List<List<Vector2>> Triangulate(IReadOnlyList<Vector2> ring)
        {
            var points = new List<Vector2>(ring);
            if (SignedArea(points) < 0f)
            {
                points.Reverse();
            }

            var triangles = new List<List<Vector2>>();
            while (points.Count > 3)
            {
                int ear = FindEar(points, out bool degenerate);
                if (ear < 0)
                {
                    // Only a self-crossing ring gets here; what is left of it stays unfilled.
                    break;
                }

                int n = points.Count;
                if (!degenerate)
                {
                    triangles.Add(new List<Vector2> { points[(ear + n - 1) % n], points[ear], points[(ear + 1) % n] });
                }

                points.RemoveAt(ear);
            }

            if (points.Count == 3 && SignedArea(points) > AreaTolerance)
            {
                triangles.Add(points);
            }

            return triangles;
        }

        /// <summary>
        /// The first vertex that adds no area (a repeat, a straight run, a spike), else the first
        /// convex vertex whose triangle holds no other vertex of the ring, else -1. Vertices lying
        /// on the triangle's edges block it too, so a ring that touches itself never gets a
        /// triangle across the touching point.
        /// </summary>
        private static int FindEar(List<Vector2> points, out bool degenerate)
        {
            int n = points.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 ab = points[i] - points[(i + n - 1) % n];
                Vector2 bc = points[(i + 1) % n] - points[i];
                if (ab.sqrMagnitude < Tolerance * Tolerance || bc.sqrMagnitude < Tolerance * Tolerance
                    || Mathf.Abs(Cross(ab, bc)) <= 1e-6f * ab.magnitude * bc.magnitude)
                {
                    degenerate = true;
                    return i;
                }
            }

            degenerate = false;
            for (int i = 0; i < n; i++)
            {
                Vector2 a = points[(i + n - 1) % n];
                Vector2 b = points[i];
                Vector2 c = points[(i + 1) % n];
                if (Cross(b - a, c - b) <= 0f)
                {
                    continue;
                }

                bool blocked = false;
                for (int j = 0; j < n && !blocked; j++)
                {
                    Vector2 p = points[j];
                    // A vertex repeated where the ring touches itself sits on a corner and does
                    // not block.
                    if (Near(p, a) || Near(p, b) || Near(p, c))
                    {
                        continue;
                    }

                    blocked = Side(a, b, p) >= -Tolerance && Side(b, c, p) >= -Tolerance && Side(c, a, p) >= -Tolerance;
                }

                if (!blocked)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>The pieces with every cut piece taken away; both lists hold convex pieces.</summary>
        public static List<List<Vector2>> Subtract(List<List<Vector2>> pieces, List<List<Vector2>> cuts)
        {
            foreach (List<Vector2> cut in cuts)
            {
                var next = new List<List<Vector2>>(pieces.Count);
                foreach (List<Vector2> piece in pieces)
                {
                    SubtractConvex(piece, cut, next);
                }

                pieces = next;
            }

            return pieces;
        }

        /// <summary>
        /// Adds what lies outside <paramref name="cut"/> of a convex piece to
        /// <paramref name="result"/>: the part beyond the cut's first edge, then the part beyond its
        /// second edge but inside the first, and so on. The part left at the end is inside the
        /// cut and is dropped. A piece the cut does not reach is kept whole rather than split
        /// along the cut's edges.
        /// </summary>
        private static void SubtractConvex(List<Vector2> piece, List<Vector2> cut, List<List<Vector2>> result)
        {
            if (Separated(piece, cut) || Separated(cut, piece))
            {
                result.Add(piece);
                return;
            }

            List<Vector2> rest = piece;
            for (int i = 0; i < cut.Count && rest != null; i++)
            {
                Vector2 a = cut[i];
                Vector2 b = cut[(i + 1) % cut.Count];
                List<Vector2> outside = Clip(rest, a, b, false);
                if (outside != null)
                {
                    result.Add(outside);
                }

                rest = Clip(rest, a, b, true);
            }
        }

        /// <summary>True when one edge of convex <paramref name="edges"/> has all of <paramref name="points"/> on its outer side or on it.</summary>
        private static bool Separated(List<Vector2> edges, List<Vector2> points)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                Vector2 a = edges[i];
                Vector2 b = edges[(i + 1) % edges.Count];
                bool allOutside = true;
                foreach (Vector2 p in points)
                {
                    if (Side(a, b, p) > Tolerance)
                    {
                        allOutside = false;
                        break;
                    }
                }

                if (allOutside)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The part of a convex piece left (inside) or right (outside) of the line a→b, or null
        /// when nothing with area remains. Points within <see cref="Tolerance"/> of the line count
        /// as on it, so a piece lying along the line is not cut into slivers.
        /// </summary>
        private static List<Vector2> Clip(List<Vector2> piece, Vector2 a, Vector2 b, bool keepLeft)
        {
            float sign = keepLeft ? 1f : -1f;
            var kept = new List<Vector2>(piece.Count + 2);
            for (int i = 0; i < piece.Count; i++)
            {
                Vector2 p = piece[i];
                Vector2 q = piece[(i + 1) % piece.Count];
                float dp = sign * Side(a, b, p);
                float dq = sign * Side(a, b, q);
                if (dp >= -Tolerance)
                {
                    AddDistinct(kept, p);
                }

                if ((dp > Tolerance && dq < -Tolerance) || (dp < -Tolerance && dq > Tolerance))
                {
                    AddDistinct(kept, Vector2.LerpUnclamped(p, q, dp / (dp - dq)));
                }
            }

            if (kept.Count > 1 && Near(kept[0], kept[kept.Count - 1]))
            {
                kept.RemoveAt(kept.Count - 1);
            }

            return kept.Count >= 3 && SignedArea(kept) > AreaTolerance ? kept : null;
        }

        /// <summary>
        /// Parameters along a→b, from 0 to 1 in order, where an edge of any ring crosses or meets
        /// it (both ends of an edge lying along it). Between two neighbouring parameters the
        /// segment lies wholly inside or wholly outside every ring, so one sample point decides
        /// each stretch.
        /// </summary>
        public static List<float> Splits(Vector2 a, Vector2 b, IEnumerable<List<Vector2>> rings)
        {
            var splits = new List<float> { 0f, 1f };
            Vector2 r = b - a;
            float lengthSq = r.sqrMagnitude;
            if (lengthSq < Tolerance * Tolerance)
            {
                return splits;
            }

            foreach (List<Vector2> ring in rings)
            {
                for (int i = 0; i < ring.Count; i++)
                {
                    Vector2 c = ring[i];
                    Vector2 d = ring[(i + 1) % ring.Count];
                    Vector2 s = d - c;
                    float denominator = Cross(r, s);
                    if (Mathf.Abs(denominator) > 1e-9f)
                    {
                        float t = Cross(c - a, s) / denominator;
                        float u = Cross(c - a, r) / denominator;
                        if (u >= 0f && u <= 1f)
                        {
                            AddSplit(splits, t);
                        }
                    }
                    else if (Mathf.Abs(Side(a, b, c)) < Tolerance)
                    {
                        AddSplit(splits, Vector2.Dot(c - a, r) / lengthSq);
                        AddSplit(splits, Vector2.Dot(d - a, r) / lengthSq);
                    }
                }
            }

            splits.Sort();
            return splits;
        }

        private static void AddSplit(List<float> splits, float t)
        {
            if (t <= 0f || t >= 1f)
            {
                return;
            }

            foreach (float existing in splits)
            {
                if (Mathf.Abs(existing - t) < 1e-5f)
                {
                    return;
                }
            }

            splits.Add(t);
        }

        /// <summary>Even-odd test, as <see cref="RoomGeometry.ContainsPoint"/> does for loops.</summary>
        public static bool Contains(List<Vector2> ring, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 a = ring[i];
                Vector2 b = ring[j];
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>Shoelace area, positive for a counter-clockwise ring seen from above.</summary>
        public static float SignedArea(IReadOnlyList<Vector2> ring)
        {
            float twice = 0f;
            for (int i = 0; i < ring.Count; i++)
            {
                Vector2 a = ring[i];
                Vector2 b = ring[(i + 1) % ring.Count];
                twice += a.x * b.y - b.x * a.y;
            }

            return twice * 0.5f;
        }

        /// <summary>The unit normal on the left of a→b, which is the inside of a counter-clockwise ring.</summary>
        public static Vector2 LeftNormal(Vector2 a, Vector2 b)
        {
            Vector2 d = (b - a).normalized;
            return new Vector2(-d.y, d.x);
        }

        /// <summary>Signed distance of p from the line a→b, positive on its left.</summary>
        private static float Side(Vector2 a, Vector2 b, Vector2 p)
        {
            Vector2 ab = b - a;
            float length = ab.magnitude;
            return length > 0f ? Cross(ab, p - a) / length : 0f;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        private static bool Near(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < Tolerance * Tolerance;

        private static void AddDistinct(List<Vector2> points, Vector2 p)
        {
            if (points.Count == 0 || !Near(points[points.Count - 1], p))
            {
                points.Add(p);
            }
        }
    }
}
