using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia
{
    /// <summary>
    /// Turns the simulated wall network into the wall render meshes.
    ///
    /// Every registered wall is cut into equal cells along its basis line, and each cell
    /// resolves its own surface styles. UVs are measured in tiles, so surfaces line up
    /// across cells.
    ///
    /// Openings registered on a wall's line split its faces into bands around them and
    /// get reveal quads of their own.
    ///
    /// A wall with an inner side on both faces goes into the mesh that casts no shadow;
    /// every other wall and the junction fillers (<see cref="WallJunctions"/>) go into
    /// the shadow-casting mesh. Walls above the clip level are skipped, and a wall's top
    /// follows its cutaway height. Free wall ends are capped, and a lifted wall that is
    /// outer on both faces stands on a foundation band.
    /// </summary>
    public static class WallMeshBuilder
    {
        /// <summary>An opening within this distance of the wall's line counts as lying on it.</summary>
        private const float OpeningLineTolerance = 0.5f;

        private class Bucket
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
        }

        private class BucketSet
        {
            public readonly Dictionary<WallSurfaceStyle, Bucket> Buckets =
                new Dictionary<WallSurfaceStyle, Bucket>();
            public readonly List<WallSurfaceStyle> Order = new List<WallSurfaceStyle>();
        }

        public struct Result
        {
            /// <summary>Styles of the shadow child's submeshes, in order.</summary>
            public List<WallSurfaceStyle> ShadowStyles;

            /// <summary>Styles of the no-shadow child's submeshes, in order.</summary>
            public List<WallSurfaceStyle> NoShadowStyles;
        }

        public static Result Build(
            WallSystem walls,
            WallRenderSettings settings,
            WallStyleSheet styles,
            WallFacing facing,
            WallCutaway cutaway,
            OpeningSystem openings,
            int clipY,
            float lift,
            WallSurfaceStyle foundationStyle,
            float foundationOutset,
            Mesh shadowMesh,
            Mesh noShadowMesh)
        {
            var cast = new BucketSet();
            var noCast = new BucketSet();
            // Half the thickness is passed because the corners are offset to each side of the base
            // line.
            var junctions = new WallJunctions(walls, settings.thickness * 0.5f, settings.miterLimit);
            var degree = BuildDegrees(walls);

            // Walls that are inner on both faces cast no shadow; all others do.
            foreach (WallNodeConnection connection in walls.Connections)
            {
                // The clip test looks only at node A's height.
                if (connection.NodeA.Position.y > clipY)
                {
                    continue;
                }

                BucketSet target = IsInteriorWall(connection, facing) ? noCast : cast;
                AppendConnection(connection, junctions, degree, settings, styles, facing, cutaway,
                    openings, lift, foundationStyle, foundationOutset, target.Buckets, target.Order);
            }

            foreach (WallJunctions.Filler filler in junctions.JunctionFillers)
            {
                // A filler is clipped by its first ring point's height. An empty ring is not
                // tested here, and AppendFiller drops it.
                if (filler.Ring.Count > 0 && filler.Ring[0].y > clipY)
                {
                    continue;
                }

                AppendFiller(filler, settings, styles, cutaway, lift, cast.Buckets, cast.Order);
            }

            FillMesh(cast, shadowMesh);
            FillMesh(noCast, noShadowMesh);

            return new Result { ShadowStyles = cast.Order, NoShadowStyles = noCast.Order };
        }

        private static bool IsInteriorWall(WallNodeConnection connection, WallFacing facing)
        {
            return facing.SideFor(connection, true) == WallSide.Inner &&
                   facing.SideFor(connection, false) == WallSide.Inner;
        }

        private static void FillMesh(BucketSet set, Mesh mesh)
        {
            // Clearing the mesh first lets it be rebuilt with fewer vertices or submeshes than
            // before.
            mesh.Clear();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var submeshes = new List<int[]>(set.Order.Count);

            // Submesh i takes the style at Order[i], and Result hands these same lists back, so
            // materials must be assigned in this order.
            foreach (WallSurfaceStyle style in set.Order)
            {
                Bucket bucket = set.Buckets[style];
                int baseVertex = vertices.Count;
                vertices.AddRange(bucket.Vertices);
                normals.AddRange(bucket.Normals);
                uvs.AddRange(bucket.Uvs);

                var triangles = new int[bucket.Triangles.Count];
                for (int i = 0; i < triangles.Length; i++)
                {
                    // Each bucket indexes its own vertices from 0, so the indices are shifted by
                    // the number of vertices already merged before it.
                    triangles[i] = bucket.Triangles[i] + baseVertex;
                }
                submeshes.Add(triangles);
            }

            // UInt32 once the vertices no longer fit 16-bit indices.
            mesh.indexFormat = vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = set.Order.Count;
            for (int i = 0; i < set.Order.Count; i++)
            {
                mesh.SetTriangles(submeshes[i], i);
            }

            mesh.RecalculateBounds();
        }

        // ------ connections ------

        /// <summary>
        /// Builds one connection of the simulated wall network.
        ///
        /// The wall's length is cut into equal cells of about the configured cell length,
        /// at least one. Each cell emits both faces, split into bands around openings, and
        /// its open top at the cutaway height. Every opening then gets its reveals, a free
        /// end (a node with this connection only) gets a cap, and a lifted wall that is
        /// outer on both faces gets its footing.
        /// </summary>
        private static void AppendConnection(
            WallNodeConnection connection,
            WallJunctions junctions,
            Dictionary<WallNode, int> degree,
            WallRenderSettings settings,
            WallStyleSheet styles,
            WallFacing facing,
            WallCutaway cutaway,
            OpeningSystem openings,
            float lift,
            WallSurfaceStyle foundationStyle,
            float foundationOutset,
            Dictionary<WallSurfaceStyle, Bucket> buckets,
            List<WallSurfaceStyle> order)
        {
            Vector3 a = connection.NodeA.Position;
            Vector3 b = connection.NodeB.Position;
            float length = (b - a).magnitude;
            // A zero-length wall would give no direction. A connection with no corners has nothing
            // to build, so it is skipped as well.
            if (length < Mathf.Epsilon || !junctions.TryGet(connection, out WallJunctions.Corners c))
            {
                // Coincident nodes, or no corners for this connection.
                return;
            }

            // The lift moves the base line and all four corners together, so the length measured
            // above still holds and every face, cap and footing below starts from the raised base.
            if (lift != 0f)
            {
                Vector3 up = Vector3.up * lift;
                a += up;
                b += up;
                c.OuterA += up;
                c.OuterB += up;
                c.InnerA += up;
                c.InnerB += up;
            }

            Vector3 direction = (b - a) / length;
            // This is the horizontal perpendicular, the base direction turned a quarter turn about
            // up. It serves as the normal of the plus face.
            var perpendicular = new Vector3(-direction.z, 0f, direction.x);
            Vector3 top = Vector3.up;
            float capHeight = cutaway.HeightFor(connection);
            Vector3 heightOffset = top * capHeight; // the open top edge rises with the cutaway
            float tileSize = settings.TileSize;
            // The top quad's V spans the wall's thickness in tiles.
            float thicknessTiles = settings.thickness / tileSize;
            // Cells come out at about the configured length and there is always at least one. For
            // example, a length of 5.2 with a cell length of 2 gives RoundToInt(2.6) = 3 cells of
            // about 1.733 each. The Max with Epsilon keeps a zero cell length from dividing by
            // zero.
            int cellCount = Mathf.Max(1,
                Mathf.RoundToInt(length / Mathf.Max(settings.cellLength, Mathf.Epsilon)));
            float cellWorld = length / cellCount;

            List<FaceRect> openingRects = BuildFaceOpenings(openings, connection, a, direction, length, capHeight);
            for (int cell = 0; cell < cellCount; cell++)
            {
                float cellStart = cell * cellWorld;
                float cellEnd = (cell + 1) * cellWorld;
                float sa = cellStart / length;
                float sb = cellEnd / length;
                // U is measured in tiles from the wall's start, not from the cell's start, so the
                // texture runs on across cell seams.
                float ta = cellStart / tileSize;
                float tb = cellEnd / tileSize;
                Vector3 oa = Vector3.Lerp(c.OuterA, c.OuterB, sa);
                Vector3 ob = Vector3.Lerp(c.OuterA, c.OuterB, sb);
                Vector3 ia = Vector3.Lerp(c.InnerA, c.InnerB, sa);
                Vector3 ib = Vector3.Lerp(c.InnerA, c.InnerB, sb);

                AppendFaceBands(buckets, order, styles, connection, facing, true, c, perpendicular,
                    a, direction, length, capHeight, settings, cell, cellStart, cellEnd, openingRects);
                AppendFaceBands(buckets, order, styles, connection, facing, false, c, perpendicular,
                    a, direction, length, capHeight, settings, cell, cellStart, cellEnd, openingRects);

                // Open top.
                AddQuad(GetBucket(buckets, order, styles.Resolve(connection, cell, WallSide.Top)),
                    oa + heightOffset, ob + heightOffset, ib + heightOffset, ia + heightOffset,
                    new Vector2(ta, 0f), new Vector2(tb, 0f),
                    new Vector2(tb, thicknessTiles), new Vector2(ta, thicknessTiles), top);
            }

            foreach (FaceRect o in openingRects)
            {
                AppendReveals(buckets, order, styles, connection, c, a, length, capHeight, settings,
                    direction, o, cellCount, cellWorld);
            }

            // A free end gets a cap in the style of its end cell.
            degree.TryGetValue(connection.NodeA, out int degreeA);
            degree.TryGetValue(connection.NodeB, out int degreeB);
            if (degreeA == 1)
            {
                // Cap A takes the style of cell 0 and cap B the style of the last cell, so each
                // cap matches the cell it closes.
                AddCap(GetBucket(buckets, order, styles.Resolve(connection, 0, WallSide.Cap)),
                    c.OuterA, c.InnerA, heightOffset, -direction, settings.thickness, capHeight, tileSize);
            }

            if (degreeB == 1)
            {
                AddCap(GetBucket(buckets, order, styles.Resolve(connection, cellCount - 1, WallSide.Cap)),
                    c.OuterB, c.InnerB, heightOffset, direction, settings.thickness, capHeight, tileSize);
            }

            // A lifted wall that is outer on both faces stands on a footing band.
            if (facing.SideFor(connection, true) == WallSide.Outer &&
                facing.SideFor(connection, false) == WallSide.Outer && lift > 0f)
            {
                // The ledge is how far the band reaches past each face. For example, an outset of
                // 0.3 on a wall 0.2 thick gives 0.3 - 0.1 = 0.2. An outset within half the
                // thickness gives 0 and a flush band.
                float ledge = Mathf.Max(0f, foundationOutset - settings.thickness * 0.5f);
                // The depth equals the lift, so the band reaches from the raised base down to the
                // unlifted ground.
                AppendFooting(GetBucket(buckets, order, foundationStyle),
                    c, perpendicular, direction, degreeA == 1, degreeB == 1, lift, ledge, tileSize);
            }
        }

        /// <summary>
        /// The foundation band: a box the wall stands on, wider than it.
        ///
        /// <paramref name="ledge"/> sticks out from each side face — zero yields a
        /// flush curtain. At a free end the band also juts out along the base line and
        /// gets an end face; <paramref name="capA"/> and <paramref name="capB"/> mark
        /// which ends are free.
        /// </summary>
        private static void AppendFooting(
            Bucket bucket,
            WallJunctions.Corners corners,
            Vector3 perpendicular,
            Vector3 direction,
            bool capA,
            bool capB,
            float depth,
            float ledge,
            float tileSize)
        {
            // Outward per side, whatever the corner winding.
            Vector3 outward = Vector3.Dot(perpendicular, corners.OuterA - corners.InnerA) >= 0f
                ? perpendicular : -perpendicular;

            Vector3 ledgeOut = outward * ledge;
            // The band juts out along the base line only at free ends. At joined ends it stops at
            // the corners so that it meets the neighbouring band.
            Vector3 capIn = capA ? -direction * ledge : Vector3.zero;
            Vector3 capOut = capB ? direction * ledge : Vector3.zero;

            Vector3 outerA = corners.OuterA + ledgeOut + capIn;
            Vector3 outerB = corners.OuterB + ledgeOut + capOut;
            Vector3 innerA = corners.InnerA - ledgeOut + capIn;
            Vector3 innerB = corners.InnerB - ledgeOut + capOut;
            Vector3 down = Vector3.up * depth;

            Vector3 outerADeep = outerA - down;
            Vector3 outerBDeep = outerB - down;
            Vector3 innerADeep = innerA - down;
            Vector3 innerBDeep = innerB - down;

            float lengthTiles = (outerB - outerA).magnitude / tileSize;
            float innerLengthTiles = (innerB - innerA).magnitude / tileSize;
            float widthTiles = (innerA - outerA).magnitude / tileSize;
            float depthTiles = depth / tileSize;

            // Top, only where there is ledge to see.
            if (ledge > 0f)
            {
                AddQuad(
                    bucket,
                    outerA, outerB, innerB, innerA,
                    new Vector2(0f, 0f), new Vector2(lengthTiles, 0f),
                    new Vector2(lengthTiles, widthTiles), new Vector2(0f, widthTiles),
                    Vector3.up);
            }

            // Outward and inward sides.
            AddQuad(
                bucket,
                outerA, outerB, outerBDeep, outerADeep,
                new Vector2(0f, depthTiles), new Vector2(lengthTiles, depthTiles),
                new Vector2(lengthTiles, 0f), new Vector2(0f, 0f),
                outward);
            AddQuad(
                bucket,
                innerA, innerB, innerBDeep, innerADeep,
                new Vector2(0f, depthTiles), new Vector2(innerLengthTiles, depthTiles),
                new Vector2(innerLengthTiles, 0f), new Vector2(0f, 0f),
                -outward);
            // Bottom.
            AddQuad(
                bucket,
                outerADeep, outerBDeep, innerBDeep, innerADeep,
                new Vector2(0f, 0f), new Vector2(lengthTiles, 0f),
                new Vector2(lengthTiles, widthTiles), new Vector2(0f, widthTiles),
                Vector3.down);
            // Ends — only at free ends.
            if (capA)
            {
                AddQuad(
                    bucket,
                    outerA, innerA, innerADeep, outerADeep,
                    new Vector2(0f, depthTiles), new Vector2(widthTiles, depthTiles),
                    new Vector2(widthTiles, 0f), new Vector2(0f, 0f),
                    -direction);
            }

            if (capB)
            {
                AddQuad(
                    bucket,
                    outerB, innerB, innerBDeep, outerBDeep,
                    new Vector2(0f, depthTiles), new Vector2(widthTiles, depthTiles),
                    new Vector2(widthTiles, 0f), new Vector2(0f, 0f),
                    direction);
            }
        }

        // ------ jambs and sections ------

        /// <summary>The openings registered on the wall's basis line, clamped to its span.</summary>
        private static List<FaceRect> BuildFaceOpenings(
            OpeningSystem openings, WallNodeConnection connection,
            Vector3 a, Vector3 direction, float length, float height)
        {
            var faces = new List<FaceRect>();
            if (openings == null)
            {
                return faces;
            }

            var onLine = new List<WallOpening>();
            openings.CollectFor(connection, OpeningLineTolerance, onLine);
            foreach (WallOpening opening in onLine)
            {
                // An opening is placed by projecting its centre onto the base line. It is then
                // trimmed to the wall's length and to the cutaway height. For example, a width of
                // 1 centred at 0.2 becomes 0 to 0.7.
                float center = Vector3.Dot(opening.Center - a, direction);
                float half = opening.Width * 0.5f;
                float d0 = Mathf.Max(0f, center - half);
                float d1 = Mathf.Min(length, center + half);
                float y0 = Mathf.Max(0f, opening.Sill);
                float y1 = Mathf.Min(height, opening.Head);
                // An opening trimmed to nothing, such as one entirely above the cutaway, adds
                // neither bands nor reveals.
                if (d1 - d0 > Mathf.Epsilon && y1 - y0 > Mathf.Epsilon)
                {
                    faces.Add(new FaceRect { D0 = d0, D1 = d1, Y0 = y0, Y1 = y1 });
                }
            }
            return faces;
        }

        /// <summary>
        /// One face of one cell's span, chopped into bands around the openings crossing
        /// it: the span is split at every opening edge inside it, and each column emits the
        /// stretches below, between and above the openings covering it. A cell without
        /// openings emits the whole face as one quad.
        ///
        /// The style of the face comes from <see cref="WallStyleSheet.ResolveFace"/>.
        /// </summary>
        private static void AppendFaceBands(
            Dictionary<WallSurfaceStyle, Bucket> buckets,
            List<WallSurfaceStyle> order,
            WallStyleSheet styles,
            WallNodeConnection connection,
            WallFacing facing,
            bool plusSide,
            WallJunctions.Corners corners,
            Vector3 perpendicular,
            Vector3 a,
            Vector3 direction,
            float length,
            float height,
            WallRenderSettings settings,
            int cell,
            float cellStart,
            float cellEnd,
            List<FaceRect> openings)
        {
            WallSide side = facing.SideFor(connection, plusSide);
            // The plus face uses the outer corners and the perpendicular, and the minus face uses
            // the inner corners and the negated perpendicular.
            Vector3 normal = plusSide ? perpendicular : -perpendicular;
            float tileSize = settings.TileSize;
            Bucket bucket = GetBucket(buckets, order, styles.ResolveFace(connection, cell, plusSide, side));

            Vector3 Corner(float d, float y)
            {
                Vector3 onEdge = plusSide
                    ? EdgePoint(corners.OuterA, corners.OuterB, a, direction, length, d)
                    : EdgePoint(corners.InnerA, corners.InnerB, a, direction, length, d);
                return onEdge + Vector3.up * y;
            }

            void EmitQuad(float x0, float x1, float y0, float y1)
            {
                float u0 = x0 / tileSize;
                float u1 = x1 / tileSize;
                float v0 = y0 / tileSize;
                float v1 = y1 / tileSize;
                AddQuad(bucket, Corner(x0, y0), Corner(x1, y0), Corner(x1, y1), Corner(x0, y1),
                    new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1), normal);
            }

            // Only a cell that an opening crosses is split into bands.
            bool bands = false;
            foreach (FaceRect o in openings)
            {
                if (o.D0 < cellEnd && o.D1 > cellStart)
                {
                    bands = true;
                    break;
                }
            }

            if (!bands)
            {
                EmitQuad(cellStart, cellEnd, 0f, height);
                return;
            }

            // Column edges are the cell bounds plus every opening edge strictly inside the cell.
            // Breaks that coincide come out as zero-width columns, and the loop below skips those.
            var breaks = new List<float> { cellStart, cellEnd };
            foreach (FaceRect o in openings)
            {
                if (o.D0 > cellStart && o.D0 < cellEnd)
                {
                    breaks.Add(o.D0);
                }

                if (o.D1 > cellStart && o.D1 < cellEnd)
                {
                    breaks.Add(o.D1);
                }
            }

            breaks.Sort();
            var rows = new List<Vector2>();
            for (int i = 0; i < breaks.Count - 1; i++)
            {
                float x0 = breaks[i];
                float x1 = breaks[i + 1];
                if (x1 - x0 < Mathf.Epsilon)
                {
                    continue;
                }

                // Each column is narrower than any opening edge, so testing its midpoint tells
                // whether an opening covers the whole column.
                float mid = (x0 + x1) * 0.5f;
                rows.Clear();
                foreach (FaceRect o in openings)
                {
                    if (o.D0 <= mid && o.D1 >= mid)
                    {
                        rows.Add(new Vector2(o.Y0, o.Y1));
                    }
                }

                // The covered rows are walked from lowest sill upward. Keeping y at the highest
                // head reached so far means that overlapping openings leave no sliver. For
                // example, rows (0.5, 2) and (1, 1.5) emit wall for 0 to 0.5 and then resume at 2.
                rows.Sort((p, q) => p.x.CompareTo(q.x));
                float y = 0f;
                foreach (Vector2 row in rows)
                {
                    if (row.x - y > Mathf.Epsilon)
                    {
                        EmitQuad(x0, x1, y, row.x);
                    }

                    y = Mathf.Max(y, row.y);
                }

                // Wall above the last head is emitted only when it is taller than Epsilon, so a
                // head at the cutaway height leaves no empty quad.
                if (height - y > Mathf.Epsilon)
                {
                    EmitQuad(x0, x1, y, height);
                }
            }
        }

        /// <summary>
        /// The reveals of one opening: two jambs across the wall's thickness, a sill
        /// facing up where the opening starts above the ground and a head facing down
        /// where it ends below the wall top. They take the cap style of the cell holding
        /// the opening's centre, with UVs in tiles.
        /// </summary>
        private static void AppendReveals(
            Dictionary<WallSurfaceStyle, Bucket> buckets,
            List<WallSurfaceStyle> order,
            WallStyleSheet styles,
            WallNodeConnection connection,
            WallJunctions.Corners corners,
            Vector3 a,
            float length,
            float height,
            WallRenderSettings settings,
            Vector3 direction,
            FaceRect o,
            int cellCount,
            float cellWorld)
        {
            Vector3 up = Vector3.up;

            Vector3 Outer(float d, float y) =>
                EdgePoint(corners.OuterA, corners.OuterB, a, direction, length, d) + up * y;

            Vector3 Inner(float d, float y) =>
                EdgePoint(corners.InnerA, corners.InnerB, a, direction, length, d) + up * y;

            float tileSize = settings.TileSize;
            float thicknessTiles = settings.thickness / tileSize;
            float widthTiles = (o.D1 - o.D0) / tileSize;
            float heightTiles = (o.Y1 - o.Y0) / tileSize;

            // The reveal takes the cell holding the opening's centre. The clamp covers a centre
            // lying exactly at the wall's end, which would otherwise index one past the last cell.
            int cell = Mathf.Clamp((int)((o.D0 + o.D1) * 0.5f / cellWorld), 0, cellCount - 1);
            Bucket dst = GetBucket(buckets, order, styles.Resolve(connection, cell, WallSide.Cap));

            // Jambs.
            Vector2 jamb0 = new Vector2(0f, 0f);
            Vector2 jamb1 = new Vector2(0f, heightTiles);
            Vector2 jamb2 = new Vector2(thicknessTiles, heightTiles);
            Vector2 jamb3 = new Vector2(thicknessTiles, 0f);
            AddQuad(dst, Outer(o.D0, o.Y0), Outer(o.D0, o.Y1), Inner(o.D0, o.Y1), Inner(o.D0, o.Y0),
                jamb0, jamb1, jamb2, jamb3, direction);
            AddQuad(dst, Outer(o.D1, o.Y0), Outer(o.D1, o.Y1), Inner(o.D1, o.Y1), Inner(o.D1, o.Y0),
                jamb0, jamb1, jamb2, jamb3, -direction);

            Vector2 cross0 = new Vector2(0f, 0f);
            Vector2 cross1 = new Vector2(widthTiles, 0f);
            Vector2 cross2 = new Vector2(widthTiles, thicknessTiles);
            Vector2 cross3 = new Vector2(0f, thicknessTiles);
            // A sill is added only above the ground and a head only below the top. An opening
            // touching either edge leaves that side open into the band.
            if (o.Y0 > Mathf.Epsilon)
            {
                AddQuad(dst, Outer(o.D0, o.Y0), Outer(o.D1, o.Y0), Inner(o.D1, o.Y0), Inner(o.D0, o.Y0),
                    cross0, cross1, cross2, cross3, up);
            }

            if (height - o.Y1 > Mathf.Epsilon)
            {
                AddQuad(dst, Outer(o.D0, o.Y1), Outer(o.D1, o.Y1), Inner(o.D1, o.Y1), Inner(o.D0, o.Y1),
                    cross0, cross1, cross2, cross3, -up);
            }
        }

        /// <summary>The point of one edge lying at distance <paramref name="d"/> along the wall.</summary>
        private static Vector3 EdgePoint(
            Vector3 cornerA, Vector3 cornerB, Vector3 a, Vector3 direction, float length, float d)
        {
            // Distances at or past either end snap to the exact corner, so the bands and reveals
            // meet the cell edges and caps without a gap.
            if (d <= Mathf.Epsilon)
            {
                return cornerA;
            }

            if (d >= length - Mathf.Epsilon)
            {
                return cornerB;
            }

            // The corners are mitred, so an edge can start before or end past the base line's
            // span. Projecting both corners onto the line maps a distance d to the matching point
            // on that edge. For example, if the corners project to -0.1 and 4.1 on a length of 4,
            // then d = 2 gives t = (2 + 0.1) / 4.2 = 0.5.
            float uA = Vector3.Dot(cornerA - a, direction);
            float uSpan = Vector3.Dot(cornerB - a, direction) - uA;
            // When both corners project to the same spot, a plain d / length fraction is used
            // instead to avoid dividing by zero.
            float t = Mathf.Abs(uSpan) > Mathf.Epsilon ? (d - uA) / uSpan : d / length;
            return Vector3.LerpUnclamped(cornerA, cornerB, t);
        }

        private static void AddCap(
            Bucket bucket,
            Vector3 outerBottom,
            Vector3 innerBottom,
            Vector3 heightOffset,
            Vector3 outwardNormal,
            float thickness,
            float height,
            float tileSize)
        {
            float widthTiles = thickness / tileSize;
            float heightTiles = height / tileSize;

            AddQuad(
                bucket,
                outerBottom, innerBottom, innerBottom + heightOffset, outerBottom + heightOffset,
                new Vector2(0f, 0f), new Vector2(widthTiles, 0f),
                new Vector2(widthTiles, heightTiles), new Vector2(0f, heightTiles),
                outwardNormal);
        }

        /// <summary>The number of connections meeting each node.</summary>
        private static Dictionary<WallNode, int> BuildDegrees(WallSystem walls)
        {
            // Each connection adds one to both of its nodes, so a node on k connections ends with
            // k.
            var degree = new Dictionary<WallNode, int>();
            foreach (WallNodeConnection c in walls.Connections)
            {
                degree.TryGetValue(c.NodeA, out int a);
                degree[c.NodeA] = a + 1;
                degree.TryGetValue(c.NodeB, out int b);
                degree[c.NodeB] = b + 1;
            }

            return degree;
        }

        // ------ open-ring junction fillers ------

        /// <summary>
        /// Emits one filler's ring as a top face at the lowest cutaway height among the
        /// walls it joins, or at the full wall height when it joins none.
        /// </summary>
        private static void AppendFiller(
            WallJunctions.Filler filler,
            WallRenderSettings settings,
            WallStyleSheet styles,
            WallCutaway cutaway,
            float lift,
            Dictionary<WallSurfaceStyle, Bucket> buckets,
            List<WallSurfaceStyle> order)
        {
            // Fewer than three points enclose no area.
            if (filler.Ring.Count < 3)
            {
                return;
            }

            // The filler takes the lowest cutaway height among its walls so that it never stands
            // above a cut wall. With no walls, MaxValue would be left, so the full height replaces
            // it.
            float cap = float.MaxValue;
            foreach (WallNodeConnection wall in filler.Walls)
            {
                cap = Mathf.Min(cap, cutaway.HeightFor(wall));
            }

            if (filler.Walls.Count == 0)
            {
                cap = settings.height;
            }

            // The ring is the top, lifted like the walls meeting it.
            Vector3 offset = Vector3.up * (cap + lift);
            var ring = new List<Vector3>(filler.Ring.Count);
            var centre = Vector3.zero;
            foreach (Vector3 p in filler.Ring)
            {
                Vector3 q = p + offset;
                ring.Add(q);
                centre += q;
            }

            centre /= ring.Count;
            AddFan(GetBucket(buckets, order, styles.ResolveSideDefault(WallSide.Top)),
                ring, Vector3.up, settings.TileSize, centre);
        }

        /// <summary>
        /// Fans an ordered ring from its first point, with planar UVs in tiles measured
        /// from <paramref name="origin"/>.
        /// </summary>
        private static void AddFan(
            Bucket bucket, List<Vector3> points, Vector3 desiredNormal, float tileSize, Vector3 origin)
        {
            if (points.Count < 3)
            {
                return;
            }

            int baseVertex = bucket.Vertices.Count;

            // Winding by normal, as AddQuad: the fan flips so the face looks the way asked.
            bool flip = Vector3.Dot(
                Vector3.Cross(points[1] - points[0], points[2] - points[0]), desiredNormal) < 0f;

            foreach (Vector3 p in points)
            {
                bucket.Vertices.Add(p);
                bucket.Normals.Add(desiredNormal);
                Vector3 local = p - origin;
                // The UVs are a top-down projection, with x and z in tiles measured from the
                // ring's centre.
                bucket.Uvs.Add(new Vector2(local.x / tileSize, local.z / tileSize));
            }

            for (int i = 1; i < points.Count - 1; i++)
            {
                int b = baseVertex + i;
                int c = baseVertex + i + 1;
                if (flip)
                {
                    (b, c) = (c, b);
                }

                bucket.Triangles.Add(baseVertex);
                bucket.Triangles.Add(b);
                bucket.Triangles.Add(c);
            }
        }

        private static Bucket GetBucket(
            Dictionary<WallSurfaceStyle, Bucket> buckets, List<WallSurfaceStyle> order, WallSurfaceStyle style)
        {
            if (!buckets.TryGetValue(style, out Bucket bucket))
            {
                bucket = new Bucket();
                buckets.Add(style, bucket);
                // A style is appended to the order the first time it is seen. That position
                // becomes its submesh index, so the index depends on the order in which walls and
                // fillers are emitted.
                order.Add(style);
            }

            return bucket;
        }

        private struct FaceRect
        {
            public float D0;
            public float D1;
            public float Y0;
            public float Y1;
        }

        /// <summary>
        /// Adds a quad (two triangles), winding corrected by comparing the geometric winding
        /// against the desired normal so the outward face always wins.
        /// </summary>
        private static void AddQuad(
            Bucket bucket,
            Vector3 a,
            Vector3 b,
            Vector3 c,
            Vector3 d,
            Vector2 ua,
            Vector2 ub,
            Vector2 uc,
            Vector2 ud,
            Vector3 desiredNormal)
        {
            // The winding follows the requested normal rather than the order the corners were
            // passed in, so callers may list corners either way round.
            bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), desiredNormal) < 0f;
            int baseVertex = bucket.Vertices.Count;

            // Reversing to a, d, c, b keeps each UV paired with its own corner while flipping the
            // winding.
            if (flip)
            {
                bucket.Vertices.Add(a);
                bucket.Vertices.Add(d);
                bucket.Vertices.Add(c);
                bucket.Vertices.Add(b);
                bucket.Uvs.Add(ua);
                bucket.Uvs.Add(ud);
                bucket.Uvs.Add(uc);
                bucket.Uvs.Add(ub);
            }
            else
            {
                bucket.Vertices.Add(a);
                bucket.Vertices.Add(b);
                bucket.Vertices.Add(c);
                bucket.Vertices.Add(d);
                bucket.Uvs.Add(ua);
                bucket.Uvs.Add(ub);
                bucket.Uvs.Add(uc);
                bucket.Uvs.Add(ud);
            }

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
    }
}
