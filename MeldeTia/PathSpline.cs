/*
 * Shapes a segment as a cubic Bezier in XZ and samples it into points carrying an accumulated
 * horizontal distance, which Trim and InterpAt can cut and interpolate. Handles run straight along
 * the chord unless curves are enabled and the segment is not Straight. Otherwise they follow node
 * tangents, which BakeTangent derives from neighbouring nodes and BakeAll fills in for nodes
 * lacking one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    public static class PathSpline
    {
        public struct Sample
        {
            public Vector3 Position;
            public Vector3 Forward;
            public float Distance;
        }

        public static bool CurvedPathsEnabled = false;

        /// <summary>
        /// Produces count + 1 samples at uniform Bezier t, not uniform arc length. Example: length
        /// 9, spacing 2 gives count ceil(4.5) = 5, so 6 samples at t = 0, 0.2 … 1. Heights come
        /// from the callback plus the type's lift, while Distance sums only horizontal steps.
        /// </summary>
        public static void Centerline(PathNetwork net, PathSegment seg, PathType type, System.Func<float, float, float> height, List<Sample> result)
        {
            result.Clear();
            if (seg == null || seg.A == null || seg.B == null) return;
            Bezier(net, seg, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3);
            float length = HorizontalDistance(p0, p3);
            float spacing = type != null && type.sampleSpacing > 0.1f ? type.sampleSpacing : 2f;
            int count = Mathf.Clamp(Mathf.CeilToInt(length / spacing), 2, 256);
            float lift = type != null ? type.surfaceLift : 0.06f;
            float distance = 0f;
            Vector3 prev = default;
            for (int i = 0; i <= count; i++)
            {
                float t = i / (float)count;
                Vector3 pos = Cubic(p0, p1, p2, p3, t);
                Vector3 tangent = CubicTangent(p0, p1, p2, p3, t);
                tangent.y = 0f;
                float y = (height != null ? height(pos.x, pos.z) : 0f) + lift;
                var sample = new Sample
                {
                    Position = new Vector3(pos.x, y, pos.z),
                    Forward = tangent.sqrMagnitude > 1e-8f ? tangent.normalized : Vector3.forward
                };
                if (i > 0) distance += HorizontalDistance(prev, sample.Position);
                sample.Distance = distance;
                prev = sample.Position;
                result.Add(sample);
            }
        }

        /// <summary>
        /// Keeps the span [trimStart, total - trimEnd], with interpolated samples at both ends and
        /// the original samples strictly inside. Example: total 10, trims 1 and 2 give 1..8. It
        /// returns nothing when less than 0.5 remains.
        /// </summary>
        public static void Trim(List<Sample> samples, float trimStart, float trimEnd, List<Sample> result)
        {
            result.Clear();
            if (samples.Count < 2) return;
            float total = samples[samples.Count - 1].Distance;
            float start = Mathf.Max(0f, trimStart);
            float end = total - Mathf.Max(0f, trimEnd);
            if (end - start < 0.5f) return;
            result.Add(InterpAt(samples, start));
            for (int i = 0; i < samples.Count; i++)
                if (samples[i].Distance > start + 0.001f && samples[i].Distance < end - 0.001f) result.Add(samples[i]);
            result.Add(InterpAt(samples, end));
        }

        /// <summary>
        /// Linear scan for the bracketing pair, clamping to the first or last sample outside the
        /// range. Forward is lerped and renormalized, falling back to a's forward when the blend
        /// cancels out.
        /// </summary>
        public static Sample InterpAt(List<Sample> samples, float distance)
        {
            if (samples.Count == 0) return default;
            if (distance <= samples[0].Distance) return samples[0];
            int last = samples.Count - 1;
            if (distance >= samples[last].Distance) return samples[last];
            for (int i = 0; i < last; i++)
            {
                var a = samples[i];
                var b = samples[i + 1];
                if (distance <= b.Distance)
                {
                    float range = Mathf.Max(0.0001f, b.Distance - a.Distance);
                    float u = (distance - a.Distance) / range;
                    var forward = Vector3.Lerp(a.Forward, b.Forward, u);
                    return new Sample
                    {
                        Position = Vector3.Lerp(a.Position, b.Position, u),
                        Forward = forward.sqrMagnitude > 1e-8f ? forward.normalized : a.Forward,
                        Distance = distance
                    };
                }
            }
            return samples[last];
        }

        public static void Bezier(PathNetwork net, PathSegment seg, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3)
        {
            // Straight handles sit offset along the chord from each end, at least 0.5 even for
            // very short segments.
            p0 = seg.A.Position;
            p3 = seg.B.Position;
            float length = HorizontalDistance(p0, p3);
            float offset = Mathf.Max(0.5f, length / 3f);
            if (seg.Straight || !CurvedPathsEnabled)
            {
                Vector3 dir = Flat(p3 - p0);
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                p1 = p0 + dir * offset;
                p2 = p3 - dir * offset;
                return;
            }

            Vector3 chord = Flat(p3 - p0);
            chord = chord.sqrMagnitude > 1e-6f ? chord.normalized : Vector3.forward;
            Vector3 tangentA = TangentDir(seg.A, seg.B);
            Vector3 tangentB = TangentDir(seg.B, seg.A);
            // Each handle follows its node tangent. It shrinks as the tangent turns from the
            // chord: dot 0.5 scales it by 0.25, and any dot at or below about 0.22 bottoms out at
            // 0.05.
            p1 = p0 + tangentA * (offset * HandleScale(Vector3.Dot(tangentA, chord)));
            p2 = p3 + tangentB * (offset * HandleScale(Vector3.Dot(tangentB, -chord)));
        }

        static float HandleScale(float dot)
        {
            float positive = Mathf.Max(0f, dot);
            return Mathf.Max(0.05f, positive * positive);
        }

        /// <summary>
        /// Tangents are stored without a preferred sign, so Orient flips them toward the other
        /// node. Without a usable tangent it uses the direction to that node.
        /// </summary>
        static Vector3 TangentDir(PathNode node, PathNode toward)
        {
            if (node.HasTangent && node.Tangent.sqrMagnitude > 1e-6f)
                return Orient(Flat(node.Tangent).normalized, Flat(toward.Position - node.Position));
            var fallback = Flat(toward.Position - node.Position);
            return fallback.sqrMagnitude > 1e-6f ? fallback.normalized : Vector3.forward;
        }

        /// <summary>
        /// Degree 1 gives a tangent pointing from the neighbour out through the node. Degree 2 or
        /// more uses the widest-angle neighbour pair, a to b. With no segments the tangent is
        /// cleared.
        /// </summary>
        public static void BakeTangent(PathNetwork net, PathNode node)
        {
            if (net == null || node == null) return;
            PathNode a = null;
            PathNode b = null;
            int degree = 0;
            // minDot tracks the smallest dot product. The pair of neighbours with the widest angle
            // sets the through direction across the node.
            float minDot = float.MaxValue;
            var around = new List<PathNode>();
            foreach (var seg in net.Segments)
            {
                var other = seg.Touches(node) ? seg.Other(node) : null;
                if (other == null) continue;
                around.Add(other);
                degree++;
            }
            if (degree == 0) { node.HasTangent = false; return; }
            if (degree == 1)
            {
                var direction = Flat(node.Position - around[0].Position);
                node.HasTangent = direction.sqrMagnitude > 1e-6f;
                if (node.HasTangent) node.Tangent = direction.normalized;
                return;
            }
            for (int i = 0; i < around.Count; i++)
                for (int k = i + 1; k < around.Count; k++)
                {
                    Vector3 u = Flat(around[i].Position - node.Position).normalized;
                    Vector3 v = Flat(around[k].Position - node.Position).normalized;
                    float dot = Vector3.Dot(u, v);
                    if (dot < minDot) { minDot = dot; a = around[i]; b = around[k]; }
                }
            Vector3 through = Flat(b.Position - a.Position);
            node.HasTangent = through.sqrMagnitude > 1e-6f;
            if (node.HasTangent) node.Tangent = through.normalized;
        }

        /// <summary>
        /// Only nodes without a tangent are baked, so a node must have HasTangent cleared to be
        /// recomputed.
        /// </summary>
        public static void BakeAll(PathNetwork net)
        {
            if (net == null) return;
            foreach (var n in net.Nodes)
                if (!n.HasTangent) BakeTangent(net, n);
        }

        public static Vector3 Cubic(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        public static Vector3 CubicTangent(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float u = 1f - t;
            return 3f * u * u * (p1 - p0) + 6f * u * t * (p2 - p1) + 3f * t * t * (p3 - p2);
        }

        public static Vector3 Left(Vector3 forward)
        {
            // Rotates forward by 90° in XZ: forward (0,0,1) gives (-1,0,0).
            var left = new Vector3(-forward.z, 0f, forward.x);
            return left.sqrMagnitude > 1e-8f ? left.normalized : Vector3.left;
        }

        static Vector3 Orient(Vector3 v, Vector3 toward) =>
            Vector3.Dot(v, toward) < 0f ? -v : v;

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
