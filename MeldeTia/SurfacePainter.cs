using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Resolves where a painting cursor is pointing into a concrete wall face, then applies or clears the paint.
    ///
    /// Walls live in one combined mesh with no per-face picking infrastructure, so the hit point is addressed
    /// arithmetically: identify the connection nearest to the hit, project the hit onto its centre line to get
    /// the travel distance, and divide the run into the same cell count the generator used
    /// (<c>round(length / cellLength)</c>). The side (+ or − travel-normal) is recovered from which side
    /// of the centre line the hit falls on.
    /// </summary>
    public class SurfacePainter : ISurfacePainter
    {
        private readonly WallSystem _walls;
        private readonly SurfacePaintSystem _surfaces;
        private readonly SurfaceStyleCatalog _catalog;
        private readonly WallRenderer _wallRenderer;
        private readonly float _pickDistance;

        /// <summary>Wires the painter to the data it edits and the renderer it re-dresses.</summary>
        public SurfacePainter(
            WallSystem walls,
            SurfacePaintSystem surfaces,
            SurfaceStyleCatalog catalog,
            WallRenderer wallRenderer,
            float pickDistance)
        {
            this._walls = walls;
            this._surfaces = surfaces;
            this._catalog = catalog;
            this._wallRenderer = wallRenderer;
            this._pickDistance = pickDistance;
        }

        /// <inheritdoc />
        public bool TryPaintWall(Ray ray, int floorY, int styleIndex, Color color, WallPaintFace face)
        {
            // Painting fails without changes when the ray does not resolve to a wall side at this
            // level.
            if (!TryAddressWall(ray, floorY, out WallNodeConnection connection, out int cell, out bool plusSide))
            {
                return false;
            }

            ResolvePaint(styleIndex, out Texture baseMap, out Texture normalMap,
                         out float metallic, out float smoothness, out Vector4 baseMapST);

            WallStyleSheet sheet = this._wallRenderer.Styles;
            // Both sides get the same values; otherwise only the side the ray hit is painted.
            if (face == WallPaintFace.Both)
            {
                sheet.SetFace(connection, cell, true, baseMap, normalMap, color, metallic, smoothness, baseMapST, styleIndex);
                sheet.SetFace(connection, cell, false, baseMap, normalMap, color, metallic, smoothness, baseMapST, styleIndex);
            }
            else
            {
                sheet.SetFace(connection, cell, plusSide, baseMap, normalMap, color, metallic, smoothness, baseMapST, styleIndex);
            }
            // The style sheet change becomes visible only after the wall renderer rebuilds.
            this._wallRenderer.MarkDirty();
            return true;
        }

        /// <inheritdoc />
        public bool TryClearWall(Ray ray, int floorY, WallPaintFace face)
        {
            if (!TryAddressWall(ray, floorY, out WallNodeConnection connection, out int cell, out bool plusSide))
            {
                return false;
            }

            WallStyleSheet sheet = this._wallRenderer.Styles;
            if (face == WallPaintFace.Both)
            {
                sheet.ClearFace(connection, cell, true);
                sheet.ClearFace(connection, cell, false);
            }
            else
            {
                sheet.ClearFace(connection, cell, plusSide);
            }
            this._wallRenderer.MarkDirty();
            return true;
        }

        /// <inheritdoc />
        public void PaintFloor(Vector3Int cell, int styleIndex, Color color)
        {
            _surfaces?.PaintFloor(cell, styleIndex, color);
        }

        /// <inheritdoc />
        public void ClearFloor(Vector3Int cell)
        {
            _surfaces?.ClearFloor(cell);
        }

        /// <inheritdoc />
        public bool TryPickWall(Ray ray, int floorY, out int styleIndex, out Color color)
        {
            // Defaults are white and style 0 when nothing is picked, since out parameters must be
            // set on every path.
            styleIndex = 0;
            color = Color.white;
            return TryAddressWall(ray, floorY, out WallNodeConnection connection, out int cell, out bool plusSide)
                && this._wallRenderer.Styles.TryGetFace(connection, cell, plusSide, out styleIndex, out color);
        }

        /// <inheritdoc />
        public bool FloodFillWall(Ray ray, int floorY, int styleIndex, Color color)
        {
            if (!TryAddressWall(ray, floorY, out WallNodeConnection connection, out int cell, out bool plusSide))
            {
                return false;
            }

            WallStyleSheet sheet = this._wallRenderer.Styles;
            // The seed face decides what counts as "the same region": either unpainted faces, or
            // faces with exactly this style and colour.
            bool had = sheet.TryGetFace(connection, cell, plusSide, out int targetStyle, out Color targetColor);
            if (had && targetStyle == styleIndex && targetColor == color)
            {
                return true;                                  // already that style — nothing to change
            }

            ResolvePaint(styleIndex, out Texture baseMap, out Texture normalMap,
                         out float metallic, out float smoothness, out Vector4 baseMapST);

            // Faces are marked visited when queued, so each face is tested at most once even when
            // reached from several neighbours.
            HashSet<(WallNodeConnection, int, bool)> visited = new HashSet<(WallNodeConnection, int, bool)>();
            Queue<(WallNodeConnection conn, int cell, bool side)> queue = new Queue<(WallNodeConnection, int, bool)>();
            (WallNodeConnection, int, bool) seed = (connection, cell, plusSide);
            visited.Add(seed);
            queue.Enqueue(seed);

            while (queue.Count > 0)
            {
                (WallNodeConnection conn, int c, bool side) current = queue.Dequeue();
                // A face joins the region only when its painted state matches the seed's;
                // unpainted seeds spread over unpainted faces only.
                if (sheet.TryGetFace(current.conn, current.c, current.side, out int s, out Color clr)
                    != had ? false : (!had || (s == targetStyle && clr == targetColor)))
                {
                    // Painting happens before neighbours are queued, and the visited set stops
                    // repainted faces being tested again.
                    sheet.SetFace(current.conn, current.c, current.side, baseMap, normalMap,
                                  color, metallic, smoothness, baseMapST, styleIndex);
                    foreach ((WallNodeConnection conn, int cell, bool side) n in FaceNeighbors(current.conn, current.c, current.side))
                    {
                        if (visited.Add(n))
                        {
                            queue.Enqueue(n);
                        }
                    }
                }
            }

            this._wallRenderer.MarkDirty();
            return true;
        }

        /// <summary>Faces adjacent to (conn, cell, side): ±1 along the wall, and across at a node when the run ends there.</summary>
        private IEnumerable<(WallNodeConnection, int, bool)> FaceNeighbors(
            WallNodeConnection conn, int cell, bool side)
        {
            // Both end checks can fire on a one-cell run, which then crosses at both nodes.
            int count = CellCount(conn);
            if (cell - 1 >= 0) yield return (conn, cell - 1, side);
            if (cell + 1 < count) yield return (conn, cell + 1, side);
            if (cell == 0)
            {
                foreach ((WallNodeConnection, int, bool) n in CrossAtNode(conn, conn.NodeA, side)) yield return n;
            }
            if (cell == count - 1)
            {
                foreach ((WallNodeConnection, int, bool) n in CrossAtNode(conn, conn.NodeB, side)) yield return n;
            }
        }

        /// <summary>The face(s) of the other wall(s) meeting <paramref name="conn"/> at <paramref name="node"/> on <paramref name="side"/>'s side.</summary>
        private IEnumerable<(WallNodeConnection, int, bool)> CrossAtNode(
            WallNodeConnection conn, WallNode node, bool side)
        {
            // A zero-length run has no direction to match sides against, so it joins nothing.
            Vector3 dir = conn.NodeB.Position - conn.NodeA.Position;
            float dl = dir.magnitude;
            if (dl < Mathf.Epsilon)
            {
                yield break;
            }
            dir /= dl;
            // The normal is the travel direction rotated in the XZ plane; the same formula defines
            // the plus side everywhere in this class.
            Vector3 normal = new Vector3(-dir.z, 0f, dir.x);
            Vector3 sideDirection = side ? normal : -normal;       // painted face's side, in world terms

            foreach (WallNodeConnection other in this._walls.Connections)
            {
                if (other == conn)
                {
                    continue;
                }
                bool atA = other.NodeA == node;
                bool atB = other.NodeB == node;
                if (!atA && !atB)
                {
                    continue;
                }
                Vector3 odir = other.NodeB.Position - other.NodeA.Position;
                float odl = odir.magnitude;
                if (odl < Mathf.Epsilon)
                {
                    continue;
                }
                odir /= odl;
                // Travel must be parallel — a T-junction's stem isn't (no simple correspondence).
                if (Mathf.Abs(dir.x * odir.z - dir.z * odir.x) > 0.001f)
                {
                    continue;
                }
                Vector3 onormal = new Vector3(-odir.z, 0f, odir.x);
                // The other wall may run the opposite way, so its plus side is picked by comparing
                // its normal with the painted side's world direction.
                bool otherPlus = Vector3.Dot(onormal, sideDirection) >= 0f;
                // A at the junction is cell 0; B is the last cell.
                int otherCell = atA ? 0 : CellCount(other) - 1;
                yield return (other, otherCell, otherPlus);
            }
        }

        /// <summary>
        /// Must match TryAddressWall and the wall generator, or cell indices would point at
        /// different faces; e.g. length 5 with cell length 2 gives round(2.5) = 2 cells.
        /// </summary>
        private int CellCount(WallNodeConnection conn)
        {
            float len = (conn.NodeB.Position - conn.NodeA.Position).magnitude;
            float cellLength = Mathf.Max(this._wallRenderer.CellLength, Mathf.Epsilon);
            return Mathf.Max(1, Mathf.RoundToInt(len / cellLength));
        }

        private void ResolvePaint(int styleIndex, out Texture baseMap, out Texture normalMap,
                                  out float metallic, out float smoothness, out Vector4 baseMapST)
        {
            // With no catalog or no entry for the index, a white texture, flat normal map, zero
            // metallic, 0.5 smoothness and unscaled tiling are used.
            SurfaceStyleDef s = this._catalog != null ? this._catalog.Get(styleIndex) : null;
            baseMap = (s != null && s.Texture != null) ? s.Texture : Texture2D.whiteTexture;
            normalMap = (s != null && s.NormalMap != null) ? s.NormalMap : Texture2D.normalTexture;
            metallic = s != null ? s.Metallic : 0f;
            smoothness = s != null ? s.Smoothness : 0.5f;
            baseMapST = s != null ? s.BaseMapST : new Vector4(1f, 1f, 0f, 0f);
        }

        /// <summary>
        /// Resolves a ray to the wall face it hits: the connection nearest to the hit point at this level, the
        /// cell along that connection and the side of the centre line the hit lies on. The run is divided into
        /// <c>round(length / cellLength)</c> equal cells, and the cell is the one containing the hit's travel
        /// distance along the run.
        /// </summary>
        private bool TryAddressWall(Ray ray, int floorY, out WallNodeConnection connection, out int cell, out bool plusSide)
        {
            connection = null;
            cell = 0;
            plusSide = true;
            if (this._walls == null || this._wallRenderer == null)
            {
                return false;
            }
            if (!this._wallRenderer.RaycastFace(ray, out Vector3 hit, out Vector3 normal))
            {
                return false;
            }
            // A normal more than halfway vertical is treated as a wall top or bottom, which has no
            // cell address.
            if (Mathf.Abs(normal.y) > 0.5f)
            {
                return false;                                // hit a top or bottom face, not a wall side
            }
            connection = FindWallByFace(hit, floorY);
            if (connection == null)
            {
                return false;
            }
            Vector3 a = connection.NodeA.Position;
            Vector3 b = connection.NodeB.Position;
            float runLength = (b - a).magnitude;
            if (runLength < Mathf.Epsilon)
            {
                return false;
            }
            Vector3 dir = (b - a) / runLength;
            Vector3 segNormal = new Vector3(-dir.z, 0f, dir.x);
            // A hit exactly on the centre line counts as the plus side.
            plusSide = Vector3.Dot(hit - a, segNormal) >= 0f;
            float cellLength = Mathf.Max(this._wallRenderer.CellLength, Mathf.Epsilon);
            int count = Mathf.Max(1, Mathf.RoundToInt(runLength / cellLength));
            // Cells are stretched to fill the run exactly, e.g. length 5 in 2 cells gives 2.5
            // units each.
            float segmentLength = runLength / count;
            float travel = Mathf.Clamp(Vector3.Dot(hit - a, dir), 0f, runLength);
            // The clamp keeps a hit at the far end, where travel equals the run length, in the
            // last cell rather than one past it.
            cell = Mathf.Clamp((int)(travel / segmentLength), 0, count - 1);
            return true;
        }

        /// <summary>
        /// The wall at this level whose centre line is nearest to <paramref name="hit"/> (measured horizontally),
        /// provided it lies within the pick distance.
        /// </summary>
        private WallNodeConnection FindWallByFace(Vector3 hit, int floorY)
        {
            WallNodeConnection best = null;
            float bestDist = float.MaxValue;
            foreach (WallNodeConnection conn in this._walls.Connections)
            {
                // Only walls whose start node sits exactly at this level are candidates.
                if (conn.NodeA.Position.y != floorY)
                {
                    continue;
                }
                Vector3 a = conn.NodeA.Position;
                Vector3 b = conn.NodeB.Position;
                // The hit is moved to the wall's height so only horizontal distance counts.
                float d = WallSystem.DistanceToSegment(new Vector3(hit.x, a.y, hit.z), a, b);
                if (d > this._pickDistance)
                {
                    continue;
                }
                // A near-tie keeps the wall found first, so picking stays stable at corners where
                // two walls are equally close.
                if (d < bestDist - 0.0001f)
                {
                    bestDist = d;
                    best = conn;
                }
            }
            return best;
        }

        /// <summary>
        /// World-space corners of the wall cell under the ray, on the side the ray hit. c0→c1 runs along the
        /// travel direction; c3 is up from c0. Returns false when the ray doesn't hit addressable wall.
        /// </summary>
        public bool TryGetWallFace(Ray ray, int floorY,
            out Vector3 c0, out Vector3 c1, out Vector3 c2, out Vector3 c3)
        {
            c0 = c1 = c2 = c3 = Vector3.zero;
            if (!TryAddressWall(ray, floorY, out WallNodeConnection connection, out int cell, out bool plusSide))
            {
                return false;
            }
            Vector3 a = connection.NodeA.Position;
            Vector3 b = connection.NodeB.Position;
            float runLength = (b - a).magnitude;
            if (runLength < Mathf.Epsilon)
            {
                return false;
            }
            Vector3 dir = (b - a) / runLength;
            Vector3 segNormal = new Vector3(-dir.z, 0f, dir.x);
            float cellLength = Mathf.Max(this._wallRenderer.CellLength, Mathf.Epsilon);
            int count = Mathf.Max(1, Mathf.RoundToInt(runLength / cellLength));
            float segmentLength = runLength / count;
            float t0 = cell * segmentLength;
            float t1 = (cell + 1) * segmentLength;
            // The face lies half the wall thickness off the centre line, on the side that was hit.
            Vector3 outward = segNormal * (this._wallRenderer.Thickness * 0.5f) * (plusSide ? 1f : -1f);
            Vector3 up = Vector3.up * this._wallRenderer.Height;
            c0 = a + dir * t0 + outward;
            c1 = a + dir * t1 + outward;
            c2 = c1 + up;
            c3 = c0 + up;
            return true;
        }
    }
}
