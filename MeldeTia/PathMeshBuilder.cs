/*
 * Turns path networks into terrain-draped meshes. Union-find splits a network's segments into
 * connected groups, and each group becomes a footprint whose field is sampled on a square grid,
 * two rows at a time. Each grid cell is split into two triangles: their positive part becomes
 * surface triangles, and their zero crossings are gathered as boundary edges. After a footprint's
 * rows are marched, those edges are oriented, chained and extruded into curbs, and dead-end caps
 * are added as slabs with optional perimeter curbs. BuildTileGeometry runs this over one tile
 * window on the global grid, while BuildIncremental runs it over each group's own bounds as a
 * pausable iterator; both write into a PathMeshAccumulator that later fills a Mesh.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Builds path surface, curb and end-cap geometry from connected path networks, either for
    /// one terrain tile at a time or incrementally for whole networks. Each connected component
    /// is resolved into a single <see cref="PathFootprint"/> whose zero contour is marched on a
    /// regular grid and draped over the terrain height.
    /// </summary>
    public static class PathMeshBuilder
    {
        /// <summary>Starting cell edge; each network grows it until under the vertex budget.</summary>
        public const float CellSize = 0.25f;

        /// <summary>Upper bound on grid vertices per network in the incremental build.</summary>
        private const long MaxGridVerts = 600_000;
        /// <summary>
        /// Lift used when no catalog type wants a mesh or there is no snapshot; see
        /// RepresentativeLift.
        /// </summary>
        private const float DefaultLift = 0.06f;
        /// <summary>
        /// Passed as the feather distance to LayerAt, where it sets how far past the type edge the
        /// secondary-type blend fades to zero.
        /// </summary>
        private const float BlendFeather = 1f;

        /// <summary>
        /// Number of cells along one tile edge, rounded to the nearest whole cell and never less
        /// than one.
        /// </summary>
        public static int CellsPerTile(float tileWorldSize, float cellSize)
        {
            // Cell size is floored at 0.02 so a zero or tiny size cannot divide to infinity; e.g.
            // a 64-unit tile with 0.25 cells gives 256.
            return Mathf.Max(1, Mathf.RoundToInt(tileWorldSize / Mathf.Max(0.02f, cellSize)));
        }

        #region Whole-network

        /// <summary>Every connected component with its footprint resolved once.</summary>
        public static List<PathFootprint> BuildFootprints(PathNetwork net, PathCatalog catalog)
        {
            List<PathFootprint> list = new List<PathFootprint>();
            if (net == null)
            {
                return list;
            }
            // Segments with a null A node are not placed in any component, so they contribute
            // nothing.
            List<List<PathSegment>> components = ConnectedComponents(net);
            for (int c = 0; c < components.Count; c++)
            {
                PathFootprint fp = PathFootprint.Build(net, components[c], catalog, true);
                // Empty footprints are dropped here, so the tile builder never has to resolve them
                // again.
                if (!fp.Empty)
                {
                    list.Add(fp);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds the mesh of the part of the footprints that falls inside one terrain tile and
        /// fills it into the given mesh and submesh descriptors.
        /// </summary>
        public static void BuildTile(IReadOnlyList<PathFootprint> footprints, PathCatalogSnapshot snap,
            System.Func<float, float, float> height, int cx0, int cz0, int cellsPerTile, float cellSize,
            Mesh mesh, List<PathSubmesh> descs)
        {
            // The accumulator is built fresh for each call, so the mesh holds only this tile's
            // geometry.
            BuildTileGeometry(footprints, snap, height, cx0, cz0, cellsPerTile, cellSize).FillMesh(mesh, descs);
        }

        /// <summary>
        /// Per-tile build: each footprint overlapping the tile is sampled row by row, keeping only
        /// two rows of samples, and its surface, curbs and end caps are added to the accumulator.
        /// </summary>
        public static PathMeshAccumulator BuildTileGeometry(IReadOnlyList<PathFootprint> footprints, PathCatalogSnapshot snap,
            System.Func<float, float, float> height, int cx0, int cz0, int cellsPerTile, float cellSize)
        {
            PathMeshAccumulator acc = new PathMeshAccumulator();
            if (footprints == null || footprints.Count == 0)
            {
                return acc;
            }
            // One lift for every type: the highest SurfaceLift among types that want a mesh, so
            // all surfaces in the tile sit at the same height offset.
            float lift = RepresentativeLift(snap);
            // Tile window in world units from the global cell index, e.g. cx0 = 512 and cellSize
            // 0.25 give tMinX 128, and 256 cells give tMaxX 192.
            float tMinX = cx0 * cellSize, tMinZ = cz0 * cellSize;
            float tMaxX = (cx0 + cellsPerTile) * cellSize, tMaxZ = (cz0 + cellsPerTile) * cellSize;
            // One more sample than cells per row, because neighbouring cells share their corner
            // samples.
            int nx = cellsPerTile + 1;
            // Only two rolling rows are kept (the bottom and top of the current cell row), so
            // memory grows with tile width, not area.
            float[] fldA = new float[nx], fldB = new float[nx];
            int[] typA = new int[nx], typB = new int[nx];
            List<BoundaryEdge> edges = new List<BoundaryEdge>();
            for (int f = 0; f < footprints.Count; f++)
            {
                PathFootprint fp = footprints[f];
                // Footprints whose bounds miss the tile window are skipped before any sampling.
                if (fp.Empty || fp.MaxX < tMinX || fp.MinX > tMaxX || fp.MaxZ < tMinZ || fp.MinZ > tMaxZ)
                {
                    continue;
                }
                // Edges are gathered per footprint, so curbs only chain contour pieces of this
                // footprint that fall in this tile.
                edges.Clear();
                // Row 0 seeds the bottom row; each loop pass then samples only the new top row.
                SampleTileRow(fp, cx0, cz0, nx, 0, cellSize, fldA, typA);
                for (int r = 0; r < cellsPerTile; r++)
                {
                    SampleTileRow(fp, cx0, cz0, nx, r + 1, cellSize, fldB, typB);
                    // Positions come from the global integer row times cellSize rather than from
                    // running sums, so a corner shared by two tiles gets exactly the same
                    // coordinates in both.
                    int gr = cz0 + r;
                    float z0 = gr * cellSize, z1 = (gr + 1) * cellSize;
                    for (int i = 0; i < cellsPerTile; i++)
                    {
                        // Corners a, b, c, d are bottom-left, bottom-right, top-right and top-left
                        // in x/z.
                        float a = fldA[i], b = fldA[i + 1], c = fldB[i + 1], d = fldB[i];
                        // A cell is skipped only when all four corners are at or below zero; zero
                        // counts as outside, matching the strict > 0 test in Walk.
                        if (a <= 0f && b <= 0f && c <= 0f && d <= 0f)
                        {
                            continue;
                        }
                        int gi = cx0 + i;
                        float x0 = gi * cellSize, x1 = (gi + 1) * cellSize;
                        Vector2 pA = new Vector2(x0, z0), pB = new Vector2(x1, z0);
                        Vector2 pC = new Vector2(x1, z1), pD = new Vector2(x0, z1);
                        // The cell is split along its A–C diagonal into the triangles A-B-C and
                        // A-C-D.
                        MarchTriangle(acc, fp, BlendFeather, height, lift, pA, a, pB, b, pC, c, edges);
                        MarchTriangle(acc, fp, BlendFeather, height, lift, pA, a, pC, c, pD, d, edges);
                    }
                    // The top row becomes the next cell row's bottom row by swapping arrays
                    // instead of resampling or reallocating.
                    float[] ts = fldA; fldA = fldB; fldB = ts;
                    int[] tt = typA; typA = typB; typB = tt;
                }
                // Curbs are built only after all rows, since edges from every row of this
                // footprint must be present before they can be chained.
                BuildCurbs(acc, edges, fp, snap, height, lift);
                // A cap is built only by the tile that contains its node, so caps on a seam are
                // emitted exactly once.
                BuildEndCaps(acc, fp, height, lift, tMinX, tMinZ, tMaxX, tMaxZ);
            }
            return acc;
        }

        /// <summary>
        /// Samples one tile row of the footprint field and its owning type into the given arrays.
        /// </summary>
        private static void SampleTileRow(PathFootprint fp, int cx0, int cz0, int nx, int localRow,
            float cellSize, float[] outF, int[] outT)
        {
            // Same coordinate formula as the cell loop in BuildTileGeometry, so sample points land
            // exactly on cell corners.
            float pz = (cz0 + localRow) * cellSize;
            for (int i = 0; i < nx; i++)
            {
                // The footprint's type at the sample point is written through the out argument
                // into the parallel type array.
                outF[i] = fp.Sample((cx0 + i) * cellSize, pz, out outT[i]);
            }
        }

        /// <summary>Builds the whole network at once into the given mesh and submesh descriptors.</summary>
        public static void Build(PathNetwork net, PathCatalog catalog, System.Func<float, float, float> height,
            Mesh mesh, List<PathSubmesh> descs)
        {
            PathMeshAccumulator acc = new PathMeshAccumulator();
            // With rowsPerYield at int.MaxValue, the iterator pauses after each component; the
            // empty loop drains it so the whole network is built in one call.
            IEnumerator it = BuildIncremental(net, catalog, height, acc, int.MaxValue);
            while (it.MoveNext()) { }
            acc.FillMesh(mesh, descs);
        }

        /// <summary>
        /// Connected components of the network, found by union-find over the segments' end nodes.
        /// </summary>
        private static List<List<PathSegment>> ConnectedComponents(PathNetwork net)
        {
            // Union-find parent map keyed by node; a node that is its own parent is a root.
            Dictionary<PathNode, PathNode> parent = new Dictionary<PathNode, PathNode>();
            // Find with path halving: each step points a node at its grandparent, which shortens
            // later lookups.
            PathNode Find(PathNode o) { while (parent[o] != o) { parent[o] = parent[parent[o]]; o = parent[o]; } return o; }
            // Nodes are added lazily as their own root the first time they are seen.
            void Ensure(PathNode p) { if (!parent.ContainsKey(p)) { parent[p] = p; } }
            for (int i = 0; i < net.Segments.Count; i++)
            {
                PathSegment s = net.Segments[i];
                // A segment missing either end cannot join two nodes, so it is left out of the
                // union step.
                if (s.A == null || s.B == null) { continue; }
                Ensure(s.A); Ensure(s.B);
                PathNode ra = Find(s.A), rb = Find(s.B);
                // Union links one root under the other without rank; correctness only needs both
                // ends to share a root.
                if (ra != rb) { parent[ra] = rb; }
            }
            Dictionary<PathNode, List<PathSegment>> buckets = new Dictionary<PathNode, List<PathSegment>>();
            for (int i = 0; i < net.Segments.Count; i++)
            {
                PathSegment s = net.Segments[i];
                // Segments are bucketed by the root of their A node; Ensure gives a segment whose
                // B is null a bucket of its own.
                if (s.A == null) { continue; }
                Ensure(s.A);
                PathNode r = Find(s.A);
                if (!buckets.TryGetValue(r, out var lst)) { buckets[r] = lst = new List<PathSegment>(); }
                lst.Add(s);
            }
            return new List<List<PathSegment>>(buckets.Values);
        }

        /// <summary>
        /// Incremental per-network mesh build: the same geometry as the tile path but driven by an
        /// <see cref="IEnumerator"/> that yields every <paramref name="rowsPerYield"/> grid rows and
        /// after each network, filling the caller's accumulator.
        /// </summary>
        public static IEnumerator BuildIncremental(PathNetwork net, PathCatalog catalog,
            System.Func<float, float, float> height, PathMeshAccumulator acc, int rowsPerYield)
        {
            if (net == null)
            {
                yield break;
            }
            // Snapshot taken once and used for the lift and for curb widths and heights;
            // footprints are still built from the live catalog.
            PathCatalogSnapshot snap = PathCatalogSnapshot.From(catalog);
            float lift = RepresentativeLift(snap);
            List<List<PathSegment>> components = ConnectedComponents(net);
            for (int c = 0; c < components.Count; c++)
            {
                PathFootprint fp = PathFootprint.Build(net, components[c], catalog, true);
                if (fp.Empty) { continue; }
                float minX = fp.MinX, minZ = fp.MinZ, maxX = fp.MaxX, maxZ = fp.MaxZ;
                // Each component starts at CellSize and coarsens by 1.5x until (cols+1)*(rows+1)
                // is at most MaxGridVerts; the long cast keeps the product from overflowing int.
                float cell = CellSize;
                int cols = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / cell));
                int rows = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / cell));
                // Example: a 300×300 footprint gives 1200 cols at 0.25 (1,442,401 vertices), then
                // 800 at 0.375 (641,601), then 534 at 0.5625 (286,225), which fits.
                while ((long)(cols + 1) * (rows + 1) > MaxGridVerts)
                {
                    cell *= 1.5f;
                    cols = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / cell));
                    rows = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / cell));
                }
                int nx = cols + 1;
                float[] fldA = new float[nx], fldB = new float[nx];
                int[] typA = new int[nx], typB = new int[nx];
                // This grid is anchored at the footprint's minimum corner, so its cells do not
                // line up with the tile grid used by BuildTileGeometry.
                SampleRow(fp, minX, minZ, cell, nx, 0, fldA, typA);
                List<BoundaryEdge> edges = new List<BoundaryEdge>();
                for (int r = 0; r < rows; r++)
                {
                    SampleRow(fp, minX, minZ, cell, nx, r + 1, fldB, typB);
                    float z0 = minZ + r * cell, z1 = minZ + (r + 1) * cell;
                    for (int i = 0; i < cols; i++)
                    {
                        float a = fldA[i], b = fldA[i + 1], cc = fldB[i + 1], d = fldB[i];
                        if (a <= 0f && b <= 0f && cc <= 0f && d <= 0f) { continue; }
                        float x0 = minX + i * cell, x1 = minX + (i + 1) * cell;
                        Vector2 pA = new Vector2(x0, z0), pB = new Vector2(x1, z0);
                        Vector2 pC = new Vector2(x1, z1), pD = new Vector2(x0, z1);
                        MarchTriangle(acc, fp, BlendFeather, height, lift, pA, a, pB, b, pC, cc, edges);
                        MarchTriangle(acc, fp, BlendFeather, height, lift, pA, a, pC, cc, pD, d, edges);
                    }
                    float[] ts = fldA; fldA = fldB; fldB = ts;
                    int[] tt = typA; typA = typB; typB = tt;
                    // Pauses after every rowsPerYield rows; zero or negative turns row pauses off,
                    // leaving only the pause after each component.
                    if (rowsPerYield > 0 && (r + 1) % rowsPerYield == 0)
                    {
                        yield return null;
                    }
                }
                BuildCurbs(acc, edges, fp, snap, height, lift);
                // Infinite bounds make every cap of the footprint pass the ownership test in
                // BuildEndCaps.
                BuildEndCaps(acc, fp, height, lift, float.NegativeInfinity, float.NegativeInfinity,
                    float.PositiveInfinity, float.PositiveInfinity);
                yield return null;
            }
        }

        /// <summary>
        /// Samples one row of a component-local grid anchored at (minX, minZ), the counterpart of
        /// SampleTileRow.
        /// </summary>
        private static void SampleRow(PathFootprint fp, float minX, float minZ, float cell, int nx, int gridRow,
            float[] outF, int[] outT)
        {
            float pz = minZ + gridRow * cell;
            for (int i = 0; i < nx; i++)
            {
                outF[i] = fp.Sample(minX + i * cell, pz, out outT[i]);
            }
        }

        /// <summary>
        /// Returns (primary layer, secondary type, blend weight, 0). A negative primary type is
        /// clamped to layer 0, and with no secondary type the weight is 0.
        /// </summary>
        private static Vector4 LayerAt(PathFootprint fp, float feather, float x, float z)
        {
            float f = fp.Sample2(x, z, out int t0, out int t1, out float et);
            int layer0 = Mathf.Max(0, t0);
            if (t1 < 0)
            {
                return new Vector4(layer0, layer0, 0f, 0f);
            }
            // Blend is 0.5 where f equals et and falls linearly to 0 at one feather beyond it;
            // e.g. feather 1 and f − et = 0.4 give 0.5 × 0.6 = 0.3.
            float b = 0.5f * Mathf.Clamp01(1f - (f - et) / Mathf.Max(0.01f, feather));
            return new Vector4(layer0, t1, b, 0f);
        }

        /// <summary>
        /// Marches the zero contour through one cell triangle: the inside part becomes surface
        /// triangles and a contour crossing becomes a boundary edge for the curbs.
        /// </summary>
        private static void MarchTriangle(PathMeshAccumulator acc, PathFootprint fp, float feather,
            System.Func<float, float, float> height, float lift,
            Vector2 a, float fa, Vector2 b, float fb, Vector2 c, float fc, List<BoundaryEdge> edges)
        {
            // Clipping a triangle by one line leaves at most four vertices, so the five slots of
            // Span3 are enough.
            Span3 poly = default;
            int polyCount = 0;
            CrossPair cross = default;
            int crossCount = 0;
            Vector2 outsideSum = Vector2.zero;
            int outsideCount = 0;
            // Edges are walked in triangle order, so the clipped polygon's vertices come out in
            // perimeter order.
            Walk(a, fa, b, fb, height, lift, ref poly, ref polyCount, ref cross, ref crossCount, ref outsideSum, ref outsideCount);
            Walk(b, fb, c, fc, height, lift, ref poly, ref polyCount, ref cross, ref crossCount, ref outsideSum, ref outsideCount);
            Walk(c, fc, a, fa, height, lift, ref poly, ref polyCount, ref cross, ref crossCount, ref outsideSum, ref outsideCount);
            // Fan triangulation from vertex 0; this works because a triangle clipped by a straight
            // crossing stays convex.
            for (int i = 1; i + 1 < polyCount; i++)
            {
                Vector3 p0 = poly.Get(0), p1 = poly.Get(i), p2 = poly.Get(i + 1);
                Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
                // Only the normal is forced upward; the vertex order passed on is left as the clip
                // produced it.
                if (n.y < 0f) { n = -n; }
                // Surface triangles all go to submesh 0, with world-x/z UVs and a per-vertex layer
                // blend.
                acc.AddTriangle(0, PathBucket.Surface, p0, p1, p2, n, Uv(p0), Uv(p1), Uv(p2),
                    LayerAt(fp, feather, p0.x, p0.z), LayerAt(fp, feather, p1.x, p1.z),
                    LayerAt(fp, feather, p2.x, p2.z));
            }
            // Exactly two crossings means the contour passes through this triangle; with none the
            // triangle is fully inside or fully outside.
            if (crossCount == 2)
            {
                Vector2 mid = (cross.X0 + cross.X1) * 0.5f;
                // Outward direction points from the crossing midpoint toward the average of the
                // outside corners, i.e. away from the path.
                Vector2 outN = outsideCount > 0 ? (outsideSum / outsideCount - mid) : Vector2.zero;
                // Degenerate directions and crossings that the footprint reports as cap boundaries
                // do not become curb edges.
                if (outN.sqrMagnitude > 1e-8f && !fp.IsCapBoundary(mid.x, mid.y))
                {
                    edges.Add(new BoundaryEdge { P0 = cross.X0, P1 = cross.X1, OutN = outN.normalized });
                }
            }
        }

        private static void Walk(Vector2 p, float fp, Vector2 q, float fq,
            System.Func<float, float, float> height, float lift,
            ref Span3 poly, ref int polyCount, ref CrossPair cross, ref int crossCount, ref Vector2 outsideSum, ref int outsideCount)
        {
            // Inside means strictly positive, so a corner exactly at zero is treated as outside.
            bool pIn = fp > 0f;
            // Outside corners are summed so MarchTriangle can aim each boundary edge's outward
            // normal at them.
            if (!pIn) { outsideSum += p; outsideCount++; }
            if (pIn && polyCount < 5)
            {
                poly.Set(polyCount++, Drape(p, height, lift));
            }
            if (pIn != (fq > 0f))
            {
                // Linear root on the edge. Since one value is > 0 and the other ≤ 0, the
                // denominator is never zero and t stays in [0,1]; e.g. fp 0.3 and fq −0.1 give t =
                // 0.75.
                float t = fp / (fp - fq);
                Vector2 x = Vector2.LerpUnclamped(p, q, t);
                if (polyCount < 5)
                {
                    poly.Set(polyCount++, Drape(x, height, lift));
                }
                // Only the first two crossings are stored, but the count keeps rising, so more
                // than two is seen as not a single clean crossing.
                if (crossCount == 0) { cross.X0 = x; } else if (crossCount == 1) { cross.X1 = x; }
                crossCount++;
            }
        }

        /// <summary>
        /// Raised boundary along the footprint's zero contour: the boundary edges are oriented
        /// outward, chained into open or closed loops and extruded.
        /// </summary>
        private static void BuildCurbs(PathMeshAccumulator acc, List<BoundaryEdge> edges, PathFootprint fp,
            PathCatalogSnapshot snap, System.Func<float, float, float> height, float lift)
        {
            // Empty edge lists leave nothing to chain.
            if (edges.Count == 0) { return; }
            Dictionary<long, List<int>> startAt = new Dictionary<long, List<int>>();
            for (int i = 0; i < edges.Count; i++)
            {
                BoundaryEdge e = edges[i];
                // Orient outward (outward normal precomputed in BoundaryEdge).
                Vector2 tangent = e.P1 - e.P0;
                // The tangent rotated clockwise must agree with OutN. Otherwise the endpoints are
                // swapped so every edge runs the same way around the path, and one edge's end
                // meets the next edge's start.
                if (Vector2.Dot(e.OutN, new Vector2(tangent.y, -tangent.x)) < 0f)
                {
                    Vector2 t = e.P0; e.P0 = e.P1; e.P1 = t;
                    edges[i] = e;
                }
                // Edges are indexed by their quantized start point, so the next edge in a chain
                // can be found from the current end point.
                long k = KeyOf(edges[i].P0);
                if (!startAt.TryGetValue(k, out var lst)) { startAt[k] = lst = new List<int>(); }
                lst.Add(i);
            }
            bool[] visited = new bool[edges.Count];
            List<Vector2> chain = new List<Vector2>(), chainN = new List<Vector2>();
            for (int start = 0; start < edges.Count; start++)
            {
                if (visited[start]) { continue; }
                chain.Clear(); chainN.Clear();
                // The start key is kept so a walk that returns to it is recognised as a closed
                // loop.
                long first = KeyOf(edges[start].P0);
                int cur = start, last = -1;
                bool closed = false;
                int guard = 0;
                // Stops at a dead end (−1), at an already used edge, or after edges.Count + 1
                // steps at most.
                while (cur >= 0 && !visited[cur] && guard++ <= edges.Count)
                {
                    visited[cur] = true;
                    chain.Add(edges[cur].P0);
                    chainN.Add(edges[cur].OutN);
                    last = cur;
                    // A closed loop stores each start point once; ExtrudeCurbLoop wraps the last
                    // point back to the first.
                    if (KeyOf(edges[cur].P1) == first) { closed = true; break; }
                    cur = NextEdge(startAt, edges, visited, edges[cur].P1);
                }
                // An open chain needs its final end point added, or its last edge would not be
                // extruded.
                if (!closed && last >= 0)
                {
                    chain.Add(edges[last].P1);
                    chainN.Add(edges[last].OutN);
                }
                // A single point cannot form a curb segment.
                if (chain.Count < 2) { continue; }
                ExtrudeCurbLoop(acc, chain, chainN, closed, fp, snap, height, lift);
            }
        }

        /// <summary>
        /// Returns the first unused edge starting at the given point, or −1 when none remains.
        /// </summary>
        private static int NextEdge(Dictionary<long, List<int>> startAt, List<BoundaryEdge> edges, bool[] visited, Vector2 from)
        {
            if (startAt.TryGetValue(KeyOf(from), out var lst))
            {
                for (int i = 0; i < lst.Count; i++)
                {
                    if (!visited[lst[i]]) { return lst[i]; }
                }
            }
            return -1;
        }

        /// <summary>
        /// Extrudes a raised boundary along a curve: per-point normals come from the footprint's
        /// outward direction (falling back to the segment normal), heights follow the ground at
        /// the inner and outer edges, and UVs run continuously along the faces.
        /// </summary>
        private static void ExtrudeCurbLoop(PathMeshAccumulator acc, List<Vector2> pts, List<Vector2> fallbackN, bool closed,
            PathFootprint fp, PathCatalogSnapshot snap, System.Func<float, float, float> height, float lift)
        {
            int n = pts.Count;
            // A closed loop has one more segment than an open chain, joining the last point back
            // to the first.
            int segs = closed ? n : n - 1;
            Vector2[] normN = new Vector2[n];
            for (int i = 0; i < segs; i++)
            {
                Vector2 d = pts[(i + 1) % n] - pts[i];
                // Same clockwise rotation used in BuildCurbs, so it points outward; a zero-length
                // segment falls back to the edge's OutN.
                normN[i] = d.sqrMagnitude > 1e-10f ? new Vector2(d.y, -d.x).normalized : fallbackN[i];
            }
            // The last point of an open chain has no following segment, so it copies the previous
            // one.
            if (!closed && n >= 2) { normN[n - 1] = normN[n - 2]; }
            // Per-point outward normals from the footprint: at junctions and outside corners the
            // neighbouring segment normals need not point outward.
            Vector2[] vertN = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 o = fp.OutwardNormal(pts[i].x, pts[i].y);
                // The fallback index is clamped to the last segment, so the final point of an open
                // chain reuses that segment's normal.
                vertN[i] = o.sqrMagnitude > 1e-8f ? o : normN[Mathf.Min(i, segs - 1)];
            }
            Vector3 up = Vector3.up;
            Vector3[] oH = new Vector3[n], iH = new Vector3[n], oT = new Vector3[n], iT = new Vector3[n];
            bool[] ok = new bool[n];
            int[] typ = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Curb size comes from the type at each point; the raw type goes to the snapshot,
                // while the layer index is clamped to zero or more.
                fp.Sample(pts[i].x, pts[i].y, out int ti);
                typ[i] = Mathf.Max(0, ti);
                PathCatalogSnapshot.TypeData td = snap.Get(ti);
                float w = td.CurbWidth, h = td.CurbHeight;
                // Points whose type has near-zero curb width or height are marked as gaps in the
                // curb.
                ok[i] = w > 0.001f && h > 0.001f;
                Vector3 innerBase = Drape(pts[i], height, lift);
                // The second base point sits one curb width back from the contour against the
                // outward normal, inside the path, and is draped separately so the curb follows
                // sloping ground.
                Vector3 outerBase = Drape(pts[i] - vertN[i] * w, height, lift);
                oH[i] = innerBase; oT[i] = outerBase;
                // Top vertices are raised straight up by the curb height from each draped base.
                iH[i] = innerBase + up * h; iT[i] = outerBase + up * h;
            }
            int quads = closed ? n : n - 1;
            float runU = 0f;
            for (int i = 0; i < quads; i++)
            {
                int i1 = (i + 1) % n;
                // A gap also resets the running U, so texture along the faces restarts after each
                // break.
                if (!ok[i] || !ok[i1])
                {
                    runU = 0f;
                    continue;
                }
                // Face normal is the average of the two endpoint normals, falling back to the
                // segment normal when they cancel.
                Vector2 nrm = vertN[i] + vertN[i1];
                nrm = nrm.sqrMagnitude > 1e-8f ? nrm.normalized : normN[i];
                Vector3 nOut = new Vector3(nrm.x, 0f, nrm.y);
                Vector3 nIn = -nOut;
                // U grows by the 3D distance between base points, so textures do not stretch on
                // slopes.
                float seg = Vector3.Distance(oH[i], oH[i1]);
                float u0 = runU, u1 = runU + seg;
                runU = u1;
                // Each quad takes its layer from its first point.
                int layer = typ[i];
                Vector4 lay = new Vector4(Mathf.Max(0, layer), Mathf.Max(0, layer), 0f, 0f);
                // Outer face.
                acc.AddQuad(layer, PathBucket.Curb, oH[i], iH[i], iH[i1], oH[i1],
                    nOut, new Vector2(u0, oH[i].y), new Vector2(u0, iH[i].y), new Vector2(u1, iH[i1].y), new Vector2(u1, oH[i1].y), lay);
                // Top.
                acc.AddQuad(layer, PathBucket.Curb, iH[i], iT[i], iT[i1], iH[i1],
                    up, Uv(iH[i]), Uv(iT[i]), Uv(iT[i1]), Uv(iH[i1]), lay);
                // Inner face.
                acc.AddQuad(layer, PathBucket.Curb, iT[i], oT[i], oT[i1], iT[i1],
                    nIn, new Vector2(u0, iT[i].y), new Vector2(u0, oT[i].y), new Vector2(u1, oT[i1].y), new Vector2(u1, iT[i1].y), lay);
            }
        }

        /// <summary>
        /// Emits the dead-end caps whose node lies inside the requested window (half-open on the
        /// max sides). The whole-network build passes infinite bounds; per-tile streaming passes
        /// its tile rectangle, so a cap on a tile boundary is emitted in exactly one tile.
        /// </summary>
        private static void BuildEndCaps(PathMeshAccumulator acc, PathFootprint fp,
            System.Func<float, float, float> height, float lift, float minX, float minZ, float maxX, float maxZ)
        {
            // Caps come from the footprint; only their node position decides which window emits
            // them.
            IReadOnlyList<PathFootprint.EndCap> caps = fp.Caps;
            for (int k = 0; k < caps.Count; k++)
            {
                PathFootprint.EndCap cap = caps[k];
                // Ownership by the cap's node, not its extent, so a cap reaching past the tile
                // boundary is still built whole by one tile.
                if (cap.Nx < minX || cap.Nx >= maxX || cap.Nz < minZ || cap.Nz >= maxZ) { continue; }
                // A cap is built whole, even when it extends past the window.
                EmitEndCap(acc, cap, height, lift);
            }
        }

        /// <summary>
        /// Slab at a dead-end node: two surface quads reaching from behind the node out to the
        /// tip, plus a raised curb around its perimeter when the cap has a curb.
        /// </summary>
        private static void EmitEndCap(PathMeshAccumulator acc, PathFootprint.EndCap cap,
            System.Func<float, float, float> height, float lift)
        {
            // n is the dead-end node, tang the direction toward the tip, side its left
            // perpendicular.
            Vector2 n = new Vector2(cap.Nx, cap.Nz);
            Vector2 tang = new Vector2(cap.Ox, cap.Oz);
            Vector2 side = new Vector2(-tang.y, tang.x);
            float cw = cap.CurbWidth, ch = cap.CurbHeight;
            // Half-width includes the curb width, so the slab reaches under the curb ring.
            float outer = cap.SurfaceHalf + cw;
            float back = cap.BackHalf + cw;
            // The tip extends forward by the same amount as the half-width.
            float front = outer;
            int layer = Mathf.Max(0, cap.Type);
            // The back edge starts half a unit behind the node, overlapping the path surface it
            // joins.
            float shim = 0.5f;
            // Slightly above ordinary surface quads so the overlapping cap does not z-fight them.
            float liftTop = lift + 0.003f;
            // Example: node (10,0), tang (1,0), SurfaceHalf 1, BackHalf 0.8, curb width 0.2 give
            // backC (9.5,0), backL (9.5,1), frontL (10,1.2), tipL (11.2,1.2).
            Vector2 backC = n - tang * shim;
            Vector2 backL = backC + side * back, backR = backC - side * back;
            Vector2 frontL = n + side * outer, frontR = n - side * outer;
            Vector2 tipL = n + tang * front + side * outer;
            Vector2 tipR = n + tang * front - side * outer;
            Vector4 lay = new Vector4(layer, layer, 0f, 0f);

            // Cap surface: back to node, then node to tip.
            acc.AddQuad(0, PathBucket.Surface,
                Drape(backL, height, liftTop), Drape(backR, height, liftTop),
                Drape(frontR, height, liftTop), Drape(frontL, height, liftTop),
                Vector3.up, backL, backR, frontR, frontL, lay);
            // Both slab quads use world x/z as UVs, matching the marched surface triangles.
            acc.AddQuad(0, PathBucket.Surface,
                Drape(frontL, height, liftTop), Drape(frontR, height, liftTop),
                Drape(tipR, height, liftTop), Drape(tipL, height, liftTop),
                Vector3.up, frontL, frontR, tipR, tipL, lay);

            // Perimeter curb.
            if (cw <= 0.001f || ch <= 0.001f) { return; }
            // Ring from the back-left corner round the tip to the back-right corner.
            Vector2[] ring = { backL, frontL, tipL, tipR, frontR, backR };
            // The ring is open at the back, so no curb is built across the side where the cap
            // joins the path.
            ExtrudeCapCurb(acc, ring, cw, ch, layer, height, lift);
        }

        /// <summary>
        /// Raised boundary along an open polyline: face normals point away from the centroid
        /// (orientation-agnostic), UVs continue along arc length.
        /// </summary>
        private static void ExtrudeCapCurb(PathMeshAccumulator acc, Vector2[] pts, float cw, float ch, int type,
            System.Func<float, float, float> height, float lift)
        {
            // The ring is treated as an open polyline, so it has one segment fewer than it has
            // points.
            int n = pts.Length;
            int segs = n - 1;
            if (segs < 1) { return; }
            // The centroid is used only to decide which side of each segment counts as outward.
            Vector2 c = Vector2.zero;
            for (int i = 0; i < n; i++) { c += pts[i]; }
            c /= n;
            Vector2[] faceN = new Vector2[n];
            for (int i = 0; i < segs; i++)
            {
                Vector2 d = pts[i + 1] - pts[i];
                Vector2 pn = new Vector2(d.y, -d.x);
                if (pn.sqrMagnitude < 1e-10f) { faceN[i] = Vector2.zero; continue; }
                pn.Normalize();
                Vector2 mid = (pts[i] + pts[i + 1]) * 0.5f;
                // Flips each face normal away from the centroid, so the result does not depend on
                // the ring's winding.
                if (Vector2.Dot(pn, mid - c) < 0f) { pn = -pn; }
                faceN[i] = pn;
            }
            // The last point has no following face, so it copies the previous face's normal.
            faceN[n - 1] = faceN[n - 2];
            Vector2[] vertN = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                Vector2 sum = Vector2.zero;
                if (i < segs) { sum += faceN[i]; }
                if (i - 1 >= 0) { sum += faceN[i - 1]; }
                // Vertex normals average the adjacent faces, which bevels the corners; a zero sum
                // falls back to one face normal.
                vertN[i] = sum.sqrMagnitude > 1e-10f ? sum.normalized : faceN[Mathf.Min(i, segs - 1)];
            }
            Vector3 up = Vector3.up;
            Vector3[] oH = new Vector3[n], iH = new Vector3[n], oT = new Vector3[n], iT = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 innerBase = Drape(pts[i], height, lift);
                // As in ExtrudeCurbLoop, the second base is offset against the normal, back toward
                // the cap interior.
                Vector3 outerBase = Drape(pts[i] - vertN[i] * cw, height, lift);
                oH[i] = innerBase; oT[i] = outerBase;
                iH[i] = innerBase + up * ch; iT[i] = outerBase + up * ch;
            }
            // Every quad of a cap curb uses the cap's single layer.
            Vector4 lay = new Vector4(type, type, 0f, 0f);
            float runU = 0f;
            for (int i = 0; i < segs; i++)
            {
                int i1 = i + 1;
                Vector3 nOut = new Vector3(faceN[i].x, 0f, faceN[i].y);
                Vector3 nIn = -nOut;
                float seg = Vector3.Distance(oH[i], oH[i1]);
                float u0 = runU, u1 = runU + seg;
                runU = u1;
                acc.AddQuad(type, PathBucket.Curb, oH[i], iH[i], iH[i1], oH[i1],
                    nOut, new Vector2(u0, oH[i].y), new Vector2(u0, iH[i].y), new Vector2(u1, iH[i1].y), new Vector2(u1, oH[i1].y), lay);
                acc.AddQuad(type, PathBucket.Curb, iH[i], iT[i], iT[i1], iH[i1],
                    up, Uv(iH[i]), Uv(iT[i]), Uv(iT[i1]), Uv(iH[i1]), lay);
                acc.AddQuad(type, PathBucket.Curb, iT[i], oT[i], oT[i1], iT[i1],
                    nIn, new Vector2(u0, iT[i].y), new Vector2(u0, oT[i].y), new Vector2(u1, oT[i1].y), new Vector2(u1, iT[i1].y), lay);
            }
        }

        /// <summary>
        /// Quantizes to thousandths: x goes in the high 32 bits and y in the low 32 bits, and the
        /// uint cast stops a negative y from sign-extending over x. Crossings on a shared triangle
        /// edge then match even if computed with the endpoints swapped.
        /// </summary>
        private static long KeyOf(Vector2 p) { return ((long)Mathf.RoundToInt(p.x * 1000) << 32) ^ (uint)Mathf.RoundToInt(p.y * 1000); }
        private static float RepresentativeLift(PathCatalogSnapshot snap)
        {
            // The −1 sentinel is below any real lift, so any type that wants a mesh replaces it;
            // e.g. lifts 0.02 and 0.05 give 0.05.
            float best = -1f;
            if (snap != null)
            {
                for (int i = 0; i < snap.Count; i++)
                {
                    PathCatalogSnapshot.TypeData t = snap.Get(i);
                    if (!t.WantsMesh) { continue; }
                    best = Mathf.Max(best, t.SurfaceLift);
                }
            }
            return best < 0f ? DefaultLift : best;
        }

        /// <summary>
        /// With no height function, geometry lies flat at the lift height.
        /// </summary>
        private static Vector3 Drape(Vector2 xz, System.Func<float, float, float> height, float lift)
        {
            return new Vector3(xz.x, (height != null ? height(xz.x, xz.y) : 0f) + lift, xz.y);
        }

        /// <summary>
        /// Planar UVs in world units, so neighbouring tiles and footprints line up without seams.
        /// </summary>
        private static Vector2 Uv(Vector3 worldPos) { return new Vector2(worldPos.x, worldPos.z); }

        /// <summary>Fixed-size vertex staging for polygon clipping/triangulation.</summary>
        private struct Span3
        {
            /// <summary>
            /// Five separate fields instead of an array keep the clip buffer on the stack; any
            /// index from 4 up reads and writes the last slot.
            /// </summary>
            private Vector3 _0, _1, _2, _3, _4;
            public void Set(int i, Vector3 v) { switch (i) { case 0: _0 = v; break; case 1: _1 = v; break; case 2: _2 = v; break; case 3: _3 = v; break; default: _4 = v; break; } }
            public Vector3 Get(int i) { switch (i) { case 0: return _0; case 1: return _1; case 2: return _2; case 3: return _3; default: return _4; } }
        }

        /// <summary>One zero-contour crossing with its outward normal, collected per footprint.</summary>
        private struct BoundaryEdge
        {
            public Vector2 P0, P1, OutN;
        }

        /// <summary>
        /// The first two contour crossings of one triangle, joined into a boundary edge.
        /// </summary>
        private struct CrossPair { public Vector2 X0, X1; }

        #endregion
    }
}
