/*
 * Builds a signed lateral distance field for the road network in world XZ, where positive values
 * lie inside a road and negative values outside. Build samples each drawable segment's centerline
 * through PathSpline and splits it into straight pieces, each with smoothly varying half-widths.
 * It also records square end caps at dead ends. The constructor then registers each piece in an
 * 8-unit grid of cells. Sample, Sample2, IsCapBoundary and OutwardNormal look only at the pieces
 * in the query point's cell and combine their per-piece fields, taking the largest field or the
 * smallest cap depth.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Continuous 2D field of every road's lateral extent (world XZ).</summary>
    public sealed class PathFootprint
    {
        /// <summary>
        /// Square end cap record, filled by AddCap: Nx/Nz receive the end node's XZ position, Ox/Oz
        /// the unit outward direction in XZ, BackHalf the paved half-width just behind the cap, and
        /// Type the catalog type index.
        /// </summary>
        public readonly struct EndCap
        {
            public readonly float Nx;
            public readonly float Nz;
            public readonly float Ox;
            public readonly float Oz;
            public readonly float SurfaceHalf;
            public readonly float BackHalf;
            public readonly float CurbWidth;
            public readonly float CurbHeight;
            public readonly int Type;

            public EndCap(float nx, float nz, float ox, float oz, float surfaceHalf, float backHalf,
                float curbWidth, float curbHeight, int type)
            {
                Nx = nx;
                Nz = nz;
                Ox = ox;
                Oz = oz;
                SurfaceHalf = surfaceHalf;
                BackHalf = backHalf;
                CurbWidth = curbWidth;
                CurbHeight = curbHeight;
                Type = type;
            }
        }

        public IReadOnlyList<EndCap> Caps => _caps;

        /// <summary>
        /// Grid cell edge in world units, measured from MinX/MinZ.
        /// </summary>
        const float CellSize = 8f;
        /// <summary>
        /// Extra reach beyond a piece's half-width, so points slightly outside a road still find it
        /// in their cell.
        /// </summary>
        const float QueryMargin = 2f;
        /// <summary>
        /// Returned when no piece is registered in the query cell; well below any real field value.
        /// </summary>
        const float Outside = -1e6f;
        /// <summary>
        /// Floats per piece in _segs: ax, az, bx, bz, half-width at a, half-width at b, cap flags
        /// (1 = square start, 2 = square end).
        /// </summary>
        const int Stride = 7;

        readonly float[] _segs;
        readonly int[] _types;
        /// <summary>
        /// Cell key to indices of pieces whose padded bounding box overlaps that cell; a piece may
        /// be listed in many cells.
        /// </summary>
        readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>();
        readonly List<EndCap> _caps;

        public const float CapBackset = 0.5f;

        public float MinX { get; }
        public float MinZ { get; }
        public float MaxX { get; }
        public float MaxZ { get; }
        public float MaxHalf { get; }
        public bool Empty => _segs.Length == 0;

        PathFootprint(float[] segs, int[] types, float minX, float minZ, float maxX, float maxZ, float maxHalf,
            List<EndCap> caps)
        {
            _segs = segs;
            _types = types;
            _caps = caps ?? new List<EndCap>();
            MinX = minX;
            MinZ = minZ;
            MaxX = maxX;
            MaxZ = maxZ;
            MaxHalf = maxHalf;

            // s walks _segs in steps of Stride while n counts pieces, so n matches the index into
            // _types.
            for (int s = 0, n = 0; s < segs.Length; s += Stride, n++)
            {
                // Padding uses the larger half-width plus QueryMargin, the same pad Build used for
                // the bounds, so cell indices start at 0.
                float pad = Mathf.Max(segs[s + 4], segs[s + 5]) + QueryMargin;
                float minx = Mathf.Min(segs[s], segs[s + 2]) - pad;
                float minz = Mathf.Min(segs[s + 1], segs[s + 3]) - pad;
                float maxx = Mathf.Max(segs[s], segs[s + 2]) + pad;
                float maxz = Mathf.Max(segs[s + 1], segs[s + 3]) + pad;
                int cx0 = CellX(minx), cx1 = CellX(maxx), cz0 = CellZ(minz), cz1 = CellZ(maxz);
                for (int cz = cz0; cz <= cz1; cz++)
                {
                    for (int cx = cx0; cx <= cx1; cx++)
                    {
                        long key = Key(cx, cz);
                        if (!_grid.TryGetValue(key, out var list))
                            _grid[key] = list = new List<int>();
                        list.Add(n);
                    }
                }
            }
        }

        /// <summary>
        /// Samples each segment's centerline on flat ground (null height), giving one piece per
        /// pair of neighbouring samples. It also collects caps and padded bounds. With meshOnly
        /// set, types that do not want a mesh are skipped, as are segments whose type the catalog
        /// cannot supply.
        /// </summary>
        public static PathFootprint Build(PathNetwork net, IReadOnlyList<PathSegment> segments,
            PathCatalog catalog, bool meshOnly = true)
        {
            var segs = new List<float>();
            var types = new List<int>();
            var caps = new List<EndCap>();
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            float maxHalf = 0f;
            if (segments != null)
            {
                var samples = new List<PathSpline.Sample>();
                var halfAt = new List<float>();
                foreach (var seg in segments)
                {
                    var type = catalog != null ? catalog.Get(seg.TypeIndex) : null;
                    if (type == null || (meshOnly && !type.WantsMesh)) continue;
                    float cw = PathCrossSection.CurbWidth(type);
                    float halfA = 0.5f * EffectiveWidth(seg.A, type) + cw;
                    float halfB = 0.5f * EffectiveWidth(seg.B, type) + cw;
                    // A square end applies only when the node asks for it and the network reports
                    // exactly one segment at it, i.e. a dead end.
                    bool squareA = net != null && seg.A != null && seg.A.SquareEnd && net.Degree(seg.A) == 1;
                    bool squareB = net != null && seg.B != null && seg.B.SquareEnd && net.Degree(seg.B) == 1;
                    PathSpline.Centerline(net, seg, type, null, samples);
                    int c = samples.Count;
                    if (c < 2) continue;
                    float total = samples[c - 1].Distance;
                    halfAt.Clear();
                    for (int i = 0; i < c; i++)
                    {
                        // Smoothstep over the normalized arc length: at half the length e = 0.5
                        // gives smooth = 0.5, so the half-width is midway between halfA and halfB
                        // while staying flat near both ends.
                        float e = total > 1e-4f ? samples[i].Distance / total : 0f;
                        float smooth = e * e * (3f - 2f * e);
                        float half = Mathf.Lerp(halfA, halfB, smooth);
                        halfAt.Add(half);
                        if (half > maxHalf) maxHalf = half;
                    }
                    for (int i = 0; i < c - 1; i++)
                    {
                        var p = samples[i].Position;
                        var q = samples[i + 1].Position;
                        float ha = halfAt[i], hb = halfAt[i + 1];
                        // Only the first piece can carry flag 1 and only the last can carry flag
                        // 2; a single-piece segment can carry both (value 3).
                        float flags = 0f;
                        if (squareA && i == 0) flags += 1f;
                        if (squareB && i == c - 2) flags += 2f;
                        segs.Add(p.x); segs.Add(p.z);
                        segs.Add(q.x); segs.Add(q.z);
                        segs.Add(ha); segs.Add(hb);
                        segs.Add(flags);
                        types.Add(seg.TypeIndex);
                        float pad = Mathf.Max(ha, hb) + QueryMargin;
                        minX = Mathf.Min(minX, Mathf.Min(p.x, q.x) - pad);
                        minZ = Mathf.Min(minZ, Mathf.Min(p.z, q.z) - pad);
                        maxX = Mathf.Max(maxX, Mathf.Max(p.x, q.x) + pad);
                        maxZ = Mathf.Max(maxZ, Mathf.Max(p.z, q.z) + pad);
                    }
                    if (squareA)
                        AddCap(caps, samples[0].Position, samples[0].Position - samples[1].Position, seg.A,
                            BackPavedHalf(halfA, halfB, total, cw, 0.5f), cw, type, seg.TypeIndex);
                    if (squareB)
                        AddCap(caps, samples[c - 1].Position, samples[c - 1].Position - samples[c - 2].Position, seg.B,
                            BackPavedHalf(halfA, halfB, total, cw, total - 0.5f), cw, type, seg.TypeIndex);
                }
            }
            // With no pieces the bounds stay at zero and the grid stays empty, so every query
            // returns Outside.
            if (segs.Count == 0)
                return new PathFootprint(new float[0], new int[0], 0, 0, 0, 0, 0, null);
            return new PathFootprint(segs.ToArray(), types.ToArray(), minX, minZ, maxX, maxZ, maxHalf, caps);
        }

        static void AddCap(List<EndCap> caps, Vector3 node, Vector3 outward, PathNode endNode, float backHalf,
            float cw, PathType type, int typeIndex)
        {
            var n = new Vector2(outward.x, outward.z);
            // A zero-length end direction gives no usable normal, so that cap is dropped.
            if (n.sqrMagnitude < 1e-8f) return;
            n.Normalize();
            float surfaceHalf = 0.5f * EffectiveWidth(endNode, type);
            caps.Add(new EndCap(node.x, node.z, n.x, n.y, surfaceHalf, backHalf, cw, PathCrossSection.CurbHeight(type),
                typeIndex));
        }

        /// <summary>
        /// Paved half-width (footprint minus curb) at a distance along the segment, using the same
        /// smoothstep as Build. Example: halves 3 and 5, total 10, cw 0.5, dist 0.5: e = 0.05,
        /// smooth ≈ 0.00725, half ≈ 3.0145, result ≈ 2.5145; never below 0.
        /// </summary>
        static float BackPavedHalf(float footHalfA, float footHalfB, float total, float cw, float dist)
        {
            float e = total > 1e-4f ? Mathf.Clamp01(dist / total) : 0f;
            float smooth = e * e * (3f - 2f * e);
            float half = Mathf.Lerp(footHalfA, footHalfB, smooth);
            return Mathf.Max(0f, half - cw);
        }

        /// <summary>
        /// The node's width wins when it exceeds 0.01. Zero, negative or NaN widths fall back to
        /// the type's width, or to 4 with no type.
        /// </summary>
        public static float EffectiveWidth(PathNode node, PathType type)
        {
            float w = node != null ? node.Width : 0f;
            if (!(w > 0.01f)) return type != null ? type.width : 4f;
            return w;
        }

        /// <summary>
        /// Returns the largest piece field at the point, i.e. the union of all road shapes, and the
        /// type of that piece. Only the point's cell is scanned, so far from roads the result is
        /// Outside rather than the true negative distance.
        /// </summary>
        public float Sample(float x, float z, out int typeIndex)
        {
            typeIndex = -1;
            float best = Outside;
            long key = Key(CellX(x), CellZ(z));
            if (_grid.TryGetValue(key, out var list))
            {
                for (int k = 0; k < list.Count; k++)
                {
                    int s = list[k];
                    float f = PieceField(s * Stride, x, z);
                    if (f > best)
                    {
                        best = f;
                        typeIndex = _types[s];
                    }
                }
            }
            return best;
        }

        /// <summary>Lateral signed distance plus the two largest pieces from distinct road types.</summary>
        public float Sample2(float x, float z, out int typeA, out int typeB, out float fieldB)
        {
            // typeA/best hold the strongest type, while typeB/fieldB hold the strongest piece of
            // any other type.
            typeA = -1;
            typeB = -1;
            float best = Outside;
            fieldB = Outside;
            long key = Key(CellX(x), CellZ(z));
            if (_grid.TryGetValue(key, out var list))
            {
                for (int k = 0; k < list.Count; k++)
                {
                    int s = list[k];
                    float f = PieceField(s * Stride, x, z);
                    int ty = _types[s];
                    // Trace: (type 3, f 1), (type 5, f 2), (type 3, f 1.5). Step one sets A = 3/1.
                    // Step two demotes 3 to B and sets A = 5/2. Step three finds 1.5 below 2, so
                    // it raises B to 1.5. If a piece of typeB beats best, the two types swap,
                    // keeping them distinct.
                    if (ty == typeA)
                    {
                        if (f > best) best = f;
                    }
                    else if (f > best)
                    {
                        fieldB = best;
                        typeB = typeA;
                        best = f;
                        typeA = ty;
                    }
                    else if (ty == typeB)
                    {
                        if (f > fieldB) fieldB = f;
                    }
                    else if (f > fieldB)
                    {
                        fieldB = f;
                        typeB = ty;
                    }
                }
            }
            return best;
        }

        float PieceField(int i, float x, float z)
        {
            return PieceField(i, x, z, out _);
        }

        /// <summary>
        /// Field of one piece at offset i into _segs: the interpolated half-width at the nearest
        /// point minus the distance to it, giving a capsule. capDepth reports how far inside the
        /// nearest square end the point is, or MaxValue without caps.
        /// </summary>
        float PieceField(int i, float x, float z, out float capDepth)
        {
            capDepth = float.MaxValue;
            float ax = _segs[i], az = _segs[i + 1], bx = _segs[i + 2], bz = _segs[i + 3];
            float ex = bx - ax, ez = bz - az;
            float len2 = ex * ex + ez * ez;
            // Projection parameter clamped to the piece. A degenerate piece uses t = 0, so the
            // distance is measured to its first point.
            float t = len2 > 1e-6f ? Mathf.Clamp01(((x - ax) * ex + (z - az) * ez) / len2) : 0f;
            float dx = x - (ax + ex * t), dz = z - (az + ez * t);
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            float field = Mathf.Lerp(_segs[i + 4], _segs[i + 5], t) - d;
            int flags = (int)_segs[i + 6];
            if (flags != 0 && len2 > 1e-6f)
            {
                float invLength = 1f / Mathf.Sqrt(len2);
                float ux = ex * invLength, uz = ez * invLength;
                if ((flags & 1) != 0)
                {
                    // Signed depth along the piece from its start. Capping the field at this depth
                    // gives a flat end: a point 1 unit before the start on the axis has depth -1,
                    // so field = min(half - 1, -1) = -1.
                    float depth = (x - ax) * ux + (z - az) * uz;
                    if (depth < field) field = depth;
                    if (depth < capDepth) capDepth = depth;
                }
                if ((flags & 2) != 0)
                {
                    float depth = (bx - x) * ux + (bz - z) * uz;
                    if (depth < field) field = depth;
                    if (depth < capDepth) capDepth = depth;
                }
            }
            return field;
        }

        /// <summary>True on the back portion of a paved square end cap.</summary>
        public bool IsCapBoundary(float x, float z)
        {
            // Takes the smallest cap depth over the cell's pieces. Points within CapBackset of a
            // square end, or beyond it, count as the cap's back portion.
            float depth = float.MaxValue;
            long key = Key(CellX(x), CellZ(z));
            if (_grid.TryGetValue(key, out var list))
            {
                for (int index = 0; index < list.Count; index++)
                {
                    PieceField(list[index] * Stride, x, z, out float candidate);
                    if (candidate < depth) depth = candidate;
                }
            }
            return depth < CapBackset;
        }

        /// <summary>Horizontal outward normal (negated gradient of the field), zero far from any road.</summary>
        public Vector2 OutwardNormal(float x, float z)
        {
            // Central differences with step h. If any probe lands in an empty cell, it returns
            // zero instead of a gradient mixed with Outside.
            const float h = 0.1f;
            int ignore;
            float a = Sample(x + h, z, out ignore);
            float b = Sample(x - h, z, out ignore);
            float c = Sample(x, z + h, out ignore);
            float d = Sample(x, z - h, out ignore);
            if (a < Outside * 0.1f || b < Outside * 0.1f || c < Outside * 0.1f || d < Outside * 0.1f)
                return Vector2.zero;
            // The gradient points toward increasing field, i.e. into the road, so it is negated
            // for the outward direction.
            var g = new Vector2(a - b, c - d);
            if (g.sqrMagnitude <= 1e-10f) return Vector2.zero;
            return (-g).normalized;
        }

        int CellX(float x) => Mathf.FloorToInt((x - MinX) / CellSize);
        int CellZ(float z) => Mathf.FloorToInt((z - MinZ) / CellSize);
        /// <summary>
        /// Shifts cx into the upper 32 bits and stores cz's bit pattern in the lower 32, so each
        /// (cx, cz) pair, negatives included, gives a distinct key.
        /// </summary>
        static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;
    }
}
