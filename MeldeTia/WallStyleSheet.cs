using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Which face of a wall.</summary>
    public enum WallSide
    {
        Outer,
        Inner,
        Top,
        Cap,
        Parapet
    }

    /// <summary>
    /// Per-wall style overrides with a resolution chain:
    ///   face → cell → segment/side → side default → default. Higher detail wins.
    /// </summary>
    public class WallStyleSheet
    {
        private WallSurfaceStyle _default;

        private readonly Dictionary<WallSide, WallSurfaceStyle> _sideDefaults =
            new Dictionary<WallSide, WallSurfaceStyle>();

        private readonly Dictionary<(WallNodeConnection, WallSide), WallSurfaceStyle> _segmentOverrides =
            new Dictionary<(WallNodeConnection, WallSide), WallSurfaceStyle>();

        private readonly Dictionary<(WallNodeConnection, int, WallSide), WallSurfaceStyle> _cellOverrides =
            new Dictionary<(WallNodeConnection, int, WallSide), WallSurfaceStyle>();

        // Per-face paint: one cell of one face, by texture + tint. Addressed in the
        // wall's own frame (cell index from A, plus-side from the positive normal).
        // Sits above the per-cell override, which addresses side Outer/Inner literally.
        private readonly Dictionary<(WallNodeConnection, int, bool), FacePaint> _faceOverrides =
            new Dictionary<(WallNodeConnection, int, bool), FacePaint>();

        public WallStyleSheet(WallSurfaceStyle defaultStyle)
        {
            _default = defaultStyle;
        }

        public void SetDefault(WallSurfaceStyle style) => _default = style;

        public void SetSideDefault(WallSide side, WallSurfaceStyle style)
        {
            _sideDefaults[side] = style;
        }

        public void SetSegment(WallNodeConnection connection, WallSide side, WallSurfaceStyle style)
        {
            _segmentOverrides[(connection, side)] = style;
        }

        /// <summary>Drops a segment+side override so that side falls back to its level default.</summary>
        public void ClearSegment(WallNodeConnection connection, WallSide side)
        {
            _segmentOverrides.Remove((connection, side));
        }

        public void SetCell(WallNodeConnection connection, int cell, WallSide side, WallSurfaceStyle style)
        {
            _cellOverrides[(connection, cell, side)] = style;
        }

        /// <summary>Drops a per-cell override so that cell falls back to its segment/level style.</summary>
        public void ClearCell(WallNodeConnection connection, int cell, WallSide side)
        {
            _cellOverrides.Remove((connection, cell, side));
        }

        /// <summary>
        /// Sets a per-face paint. plusSide is the positive-normal face, cell the
        /// index along the wall from node A. The scalar params are always explicit,
        /// never resolved against a base style here.
        /// </summary>
        public void SetFace(WallNodeConnection connection, int cell, bool plusSide,
            Texture baseMap, Texture normalMap,
            Color color, float metallic, float smoothness, Vector4 baseMapST, int styleIndex)
        {
            _faceOverrides[(connection, cell, plusSide)] = new FacePaint
            {
                BaseMap = baseMap,
                NormalMap = normalMap,
                Color = color, Metallic = metallic, Smoothness = smoothness,
                BaseMapST = baseMapST, StyleIndex = styleIndex
            };
        }

        /// <summary>Drops a per-face paint so that face falls back to its side style.</summary>
        public void ClearFace(WallNodeConnection connection, int cell, bool plusSide)
        {
            _faceOverrides.Remove((connection, cell, plusSide));
        }

        /// <summary>True when the face at this connection+cell+side carries an explicit paint.</summary>
        public bool TryGetFace(WallNodeConnection connection, int cell, bool plusSide,
            out int styleIndex, out Color color)
        {
            if (_faceOverrides.TryGetValue((connection, cell, plusSide), out FacePaint paint))
            {
                styleIndex = paint.StyleIndex;
                color = paint.Color;
                return true;
            }
            // The outputs on a miss are placeholders; only the return value tells whether a paint
            // exists.
            styleIndex = 0;
            color = Color.white;
            return false;
        }

        /// <summary>Every paint, with its key, for persistence.</summary>
        public readonly struct FacePaintEntry
        {
            public readonly WallNodeConnection Connection;
            public readonly int Cell;
            public readonly bool PlusSide;
            public readonly int StyleIndex;
            public readonly Color Color;

            public FacePaintEntry(WallNodeConnection connection, int cell, bool plusSide,
                int styleIndex, Color color)
            {
                Connection = connection;
                Cell = cell;
                PlusSide = plusSide;
                StyleIndex = styleIndex;
                Color = color;
            }
        }

        /// <summary>All per-face paints, for persistence.</summary>
        public IEnumerable<FacePaintEntry> FacePaints()
        {
            foreach (KeyValuePair<(WallNodeConnection connection, int cell, bool plusSide), FacePaint> entry in _faceOverrides)
            {
                (WallNodeConnection connection, int cell, bool plusSide) = entry.Key;
                // Only StyleIndex and Color are exported; textures, metallic, smoothness and
                // BaseMapST are not part of the entry.
                yield return new FacePaintEntry(connection, cell, plusSide,
                    entry.Value.StyleIndex, entry.Value.Color);
            }
        }

        /// <summary>Removes every per-face paint, per-cell and per-segment override.</summary>
        public void ClearAllPaint()
        {
            // Side defaults and the default style are kept, so every face falls back to them
            // afterwards.
            _faceOverrides.Clear();
            _cellOverrides.Clear();
            _segmentOverrides.Clear();
        }

        /// <summary>
        /// Style for a side at the level default, ignoring segment and cell overrides.
        /// </summary>
        public WallSurfaceStyle ResolveSideDefault(WallSide side)
        {
            return _sideDefaults.TryGetValue(side, out WallSurfaceStyle fallback) ? fallback : _default;
        }

        /// <summary>
        /// Resolves cell → segment/side → side → default, so a per-side default paints
        /// every otherwise-unpainted cell of that side and nothing else.
        /// </summary>
        public WallSurfaceStyle Resolve(WallNodeConnection connection, int cell, WallSide side)
        {
            // Each step returns on the first hit, so a more detailed override hides every less
            // detailed one.
            if (_cellOverrides.TryGetValue((connection, cell, side), out WallSurfaceStyle cellStyle))
                return cellStyle;
            if (_segmentOverrides.TryGetValue((connection, side), out WallSurfaceStyle segStyle))
                return segStyle;
            return _sideDefaults.TryGetValue(side, out WallSurfaceStyle fallback) ? fallback : _default;
        }

        /// <summary>
        /// Resolves a face-keyed paint first, then the side chain.
        /// The face's material stays the side default's.
        /// </summary>
        public WallSurfaceStyle ResolveFace(WallNodeConnection connection, int cell,
            bool plusSide, WallSide side)
        {
            if (_faceOverrides.TryGetValue((connection, cell, plusSide), out FacePaint paint))
            {
                // Only the material comes from the side default; every other property comes from
                // the paint, never from the cell or segment chain.
                return new WallSurfaceStyle(ResolveSideDefault(side).material,
                    paint.BaseMap, paint.NormalMap,
                    paint.Color, paint.Metallic, paint.Smoothness, paint.BaseMapST);
            }
            return Resolve(connection, cell, side);
        }

        /// <summary>
        /// Re-keys every override of a connection onto its replacements before the connection is dropped.
        /// </summary>
        public void MigratePaint(WallNodeConnection old, IReadOnlyList<WallNodeConnection> replacements, float cellLength)
        {
            if (old == null) return;
            // Each kind of paint is moved separately and does not depend on the others. All three
            // must run before the old connection is dropped, since TryRemapCell reads its node
            // positions.
            MigrateFaces(old, replacements, cellLength);
            MigrateCells(old, replacements, cellLength);
            MigrateSegments(old, replacements);
        }

        // Per-face paints key on the wall's own frame (cell from A, plus-side from
        // the positive normal), so the cell index, and the plusSide when the
        // replacement runs the other way, re-resolve against the replacement
        // nearest to the old cell's midpoint.
        private void MigrateFaces(WallNodeConnection old, IReadOnlyList<WallNodeConnection> replacements, float cellLength)
        {
            List<(WallNodeConnection conn, int cell, bool plusSide, FacePaint paint)> moved =
                new List<(WallNodeConnection, int, bool, FacePaint)>();
            List<(WallNodeConnection, int, bool)> removedKeys = new List<(WallNodeConnection, int, bool)>();

            foreach (KeyValuePair<(WallNodeConnection connection, int cell, bool plusSide), FacePaint> entry
                     in _faceOverrides)
            {
                // Keys compare the connection by reference here, so only entries for this exact
                // object move.
                if (!ReferenceEquals(entry.Key.connection, old)) continue;
                removedKeys.Add(entry.Key);
                if (TryRemapCell(old, entry.Key.cell, replacements, cellLength,
                        out WallNodeConnection target, out int newCell, out bool flipped))
                {
                    bool newPlusSide = flipped ? !entry.Key.plusSide : entry.Key.plusSide;
                    moved.Add((target, newCell, newPlusSide, entry.Value));
                }
            }
            // Removal and re-insertion happen after the loop because a Dictionary cannot be
            // changed while it is enumerated. Removing first also lets a replacement equal to the
            // old connection take the moved paint instead of losing it.
            foreach ((WallNodeConnection, int, bool) key in removedKeys)
                _faceOverrides.Remove(key);
            foreach ((WallNodeConnection conn, int cell, bool plusSide, FacePaint paint) in moved)
                _faceOverrides[(conn, cell, plusSide)] = paint;
        }

        private void MigrateCells(WallNodeConnection old, IReadOnlyList<WallNodeConnection> replacements, float cellLength)
        {
            List<(WallNodeConnection conn, int cell, WallSide side, WallSurfaceStyle style)> moved =
                new List<(WallNodeConnection, int, WallSide, WallSurfaceStyle)>();
            List<(WallNodeConnection, int, WallSide)> removedKeys = new List<(WallNodeConnection, int, WallSide)>();

            foreach (KeyValuePair<(WallNodeConnection connection, int cell, WallSide side), WallSurfaceStyle> entry in _cellOverrides)
            {
                if (!ReferenceEquals(entry.Key.connection, old)) continue;
                removedKeys.Add(entry.Key);
                // Per-cell overrides name Outer/Inner literally, so the side is kept unchanged
                // even when the replacement runs the other way.
                if (TryRemapCell(old, entry.Key.cell, replacements, cellLength, out WallNodeConnection target, out int newCell, out _))
                    moved.Add((target, newCell, entry.Key.side, entry.Value));
            }
            foreach ((WallNodeConnection, int, WallSide) key in removedKeys)
                _cellOverrides.Remove(key);
            foreach ((WallNodeConnection conn, int cell, WallSide side, WallSurfaceStyle style) in moved)
                _cellOverrides[(conn, cell, side)] = style;
        }

        private void MigrateSegments(WallNodeConnection old, IReadOnlyList<WallNodeConnection> replacements)
        {
            List<(WallNodeConnection conn, WallSide side, WallSurfaceStyle style)> moved =
                new List<(WallNodeConnection, WallSide, WallSurfaceStyle)>();
            List<(WallNodeConnection, WallSide)> removedKeys = new List<(WallNodeConnection, WallSide)>();

            foreach (KeyValuePair<(WallNodeConnection connection, WallSide side), WallSurfaceStyle> entry in _segmentOverrides)
            {
                if (!ReferenceEquals(entry.Key.connection, old)) continue;
                removedKeys.Add(entry.Key);
                // Null replacements drop segment overrides; every replacement inherits the
                // whole-segment style, since each one covers part of the old wall.
                if (replacements == null) continue;
                foreach (WallNodeConnection replacement in replacements)
                    moved.Add((replacement, entry.Key.side, entry.Value));
            }
            foreach ((WallNodeConnection, WallSide) key in removedKeys)
                _segmentOverrides.Remove(key);
            foreach ((WallNodeConnection conn, WallSide side, WallSurfaceStyle style) in moved)
                _segmentOverrides[(conn, side)] = style;
        }

        // The replacement nearest to the old cell's midpoint (within 0.5) owns the cell;
        // a replacement whose plus-side points the other way flips the face.
        private static bool TryRemapCell(WallNodeConnection old, int cell, IReadOnlyList<WallNodeConnection> replacements,
            float cellLength, out WallNodeConnection target, out int newCell, out bool flipped)
        {
            target = null;
            newCell = 0;
            flipped = false;
            // With no replacements every face and cell paint of the old wall is only removed,
            // never moved.
            if (replacements == null || replacements.Count == 0) return false;

            // The old cell's midpoint.
            Vector3 a = old.NodeA.Position;
            Vector3 along = old.NodeB.Position - a;
            float total = along.magnitude;
            // A zero-length old wall has no direction or cells, so nothing can be remapped.
            if (total < Mathf.Epsilon) return false;
            // Guards the division below when cellLength is zero or negative; such a length then
            // rounds to a very large count that is divided across the wall.
            float safeCell = Mathf.Max(cellLength, Mathf.Epsilon);
            Vector3 unit = along / total;
            int oldCount = Mathf.Max(1, Mathf.RoundToInt(total / safeCell));
            float dist = total / oldCount;
            // The old cell count is rounded from wall length over cell length, so cells stretch to
            // fill the wall exactly. Example: a 5.2 long wall with cellLength 1 gives 5 cells of
            // 1.04, and cell 2 has its midpoint at 2.5 * 1.04 = 2.6 from A.
            float alongCell = Mathf.Clamp((cell + 0.5f) * dist, 0f, total);
            Vector3 mid = a + unit * alongCell;                  // midpoint of the old cell
            Vector3 oldPlus = new Vector3(-unit.z, 0f, unit.x);  // old frame's plus-side, XZ

            // The replacement whose distance to that midpoint is nearest owns it.
            WallNodeConnection best = null;
            float bestDist = float.MaxValue;
            foreach (WallNodeConnection r in replacements)
            {
                float d = WallSystem.DistanceToSegment(mid, r.NodeA.Position, r.NodeB.Position);
                if (d < bestDist) { bestDist = d; best = r; }
            }
            // A midpoint farther than 0.5 from every replacement drops the paint instead of moving
            // it onto an unrelated wall.
            if (best == null || bestDist > 0.5f) return false;
            target = best;

            Vector3 ra = best.NodeA.Position;
            Vector3 rAlong = best.NodeB.Position - ra;
            float rTotal = rAlong.magnitude;
            // A zero-length replacement has no direction, so the cell is dropped even though its
            // distance matched.
            if (rTotal < Mathf.Epsilon) return false;
            Vector3 rUnit = rAlong / rTotal;
            int rCount = Mathf.Max(1, Mathf.RoundToInt(rTotal / safeCell));
            float rDist = rTotal / rCount;
            float rAlongCell = Mathf.Clamp(Vector3.Dot(mid - ra, rUnit), 0f, rTotal);
            // The truncating cast picks the replacement cell that contains the midpoint; the clamp
            // keeps a midpoint sitting exactly at B inside the last cell. Example: rTotal 3,
            // cellLength 1, midpoint 2.6 along gives cell 2.
            newCell = Mathf.Clamp((int)(rAlongCell / rDist), 0, rCount - 1);

            // A replacement running the other way flips the side.
            Vector3 rPlus = new Vector3(-rUnit.z, 0f, rUnit.x);
            // Plus-side is the XZ normal (-z, x) of the direction from A to B, so a replacement
            // stored from B to A gives a negative dot and the face keeps pointing the same way in
            // world space by flipping plusSide.
            flipped = Vector3.Dot(oldPlus, rPlus) < 0f;
            return true;
        }

        /// <summary>Sets a segment override on one side of every wall around a room's loop.</summary>
        public void PaintRoom(Room room, WallSystem walls, WallSide side, WallSurfaceStyle style)
        {
            IReadOnlyList<WallNode> loop = room.Loop;
            for (int i = 0; i < loop.Count; i++)
            {
                WallNode from = loop[i];
                // The modulo closes the loop so the last node joins back to the first. A pair with
                // no connection is skipped, so a room with gaps paints only the walls that exist.
                WallNode to = loop[(i + 1) % loop.Count];
                WallNodeConnection connection = walls.GetConnection(from, to);
                if (connection != null) SetSegment(connection, side, style);
            }
        }

        private struct FacePaint
        {
            public Texture BaseMap;
            public Texture NormalMap;
            public Color Color;
            public float Metallic;
            public float Smoothness;
            public Vector4 BaseMapST;
            public int StyleIndex;
        }
    }
}
