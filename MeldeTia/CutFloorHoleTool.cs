/*
 * Turns pointer and keyboard input into closed floor outlines on a single level and adds each
 * accepted outline as a FloorHole. Each mode gathers points differently: polygon clicks append
 * grid vertices, rectangle drags track two corners, and free draw appends every new cell crossed
 * on the starting level. All three end in CommitOutline, which drops repeated points, rejects
 * outlines with fewer than three points or no area, and keeps only holes whose centroid falls
 * inside a room on the same level. Reset clears the points after every commit or cancel but leaves
 * the mode and the level alone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    /// <summary>Cuts a stairwell hole in the detected floor. Tab cycles through three modes. Polygon: click each
    /// vertex in order (snapped to grid cells, segments are straight), then Enter / NumpadEnter or clicking the
    /// first vertex again closes the shape. Rectangle: drag from one corner to the opposite one and release to cut.
    /// Free draw: drag a free outline on the floor and release to cut.</summary>
    public class CutFloorHoleTool : BuildTool
    {
        /// <summary>
        /// Tab cycling in OnHover wraps with modulo 3, so it relies on this enum keeping exactly
        /// three members in this order.
        /// </summary>
        private enum Mode { Polygon, Rectangle, FreeDraw }

        public override string DisplayName => "Cut Floor Hole";
        private Mode _mode;
        /// <summary>
        /// Points are stored as (x, z) in a Vector2, with the level kept separately in _floorY;
        /// polygon and free-draw modes both use this list.
        /// </summary>
        private readonly List<Vector2> _vertices = new List<Vector2>();
        /// <summary>
        /// Level of the first point of the current shape; later points on other levels are ignored
        /// and the hole is created at this height.
        /// </summary>
        private int _floorY;
        /// <summary>
        /// True while a shape is in progress: from the first polygon vertex until commit, or from
        /// press to release in the two drag modes.
        /// </summary>
        private bool _isDrawing;
        private Vector3Int _corner;
        private Vector3Int _opposite;
        private Vector3Int _hover;
        private bool _hasHover;

        public override void OnDeactivated() => Reset();
        public override void OnCancel() => Reset();

        /// <summary>
        /// Mode switching and polygon closing are read from the keyboard here, so they only happen
        /// in frames where OnHover is called; with no keyboard device both are skipped.
        /// </summary>
        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            _hover = cell;
            _hasHover = hasCell;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }
            if (keyboard.tabKey.wasPressedThisFrame)
            {
                // Switching modes discards any half-built shape, so points gathered in one mode
                // are never committed by another.
                Reset();
                _mode = (Mode)(((int)_mode + 1) % 3);
            }
            if (_mode == Mode.Polygon && IsClosePressed(keyboard))
            {
                CommitPolygon();
            }
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            switch (_mode)
            {
                case Mode.Polygon:
                    PlacePolygonVertex(cell);
                    break;
                case Mode.Rectangle:
                    _corner = cell;
                    _opposite = cell;
                    // The level comes from the first corner; the opposite corner's y is never
                    // used.
                    _floorY = cell.y;
                    _isDrawing = true;
                    break;
                case Mode.FreeDraw:
                    _vertices.Clear();
                    _vertices.Add(new Vector2(cell.x, cell.z));
                    _floorY = cell.y;
                    _isDrawing = true;
                    break;
            }
        }

        public override void OnPointerDrag(Vector3Int cell)
        {
            if (!_isDrawing)
            {
                return;
            }
            if (_mode == Mode.Rectangle)
            {
                _opposite = cell;
                return;
            }
            // Cells on another level are dropped, and a cell equal to the last point is not added
            // again, so lingering inside one cell adds it only once.
            if (_mode == Mode.FreeDraw && cell.y == _floorY)
            {
                Vector2 point = new Vector2(cell.x, cell.z);
                if (_vertices.Count == 0 || _vertices[_vertices.Count - 1] != point)
                {
                    _vertices.Add(point);
                }
            }
        }

        public override void OnPointerUp(Vector3Int cell)
        {
            if (!_isDrawing)
            {
                return;
            }
            // Release sets the final opposite corner before committing, so a press and release
            // with no drag still commits from those two cells.
            if (_mode == Mode.Rectangle)
            {
                _opposite = cell;
                CommitRectangle();
                return;
            }
            if (_mode == Mode.FreeDraw)
            {
                CommitOutline(_vertices);
                Reset();
            }
        }

        /// <summary>
        /// The first click fixes the level and starts the shape; later clicks on other levels are
        /// ignored.
        /// </summary>
        private void PlacePolygonVertex(Vector3Int cell)
        {
            if (_vertices.Count == 0)
            {
                _floorY = cell.y;
                _vertices.Add(new Vector2(cell.x, cell.z));
                _isDrawing = true;
                return;
            }
            if (cell.y != _floorY)
            {
                return;
            }
            Vector2 point = new Vector2(cell.x, cell.z);
            // With fewer than three vertices a click on the first one is added as an ordinary
            // vertex instead of closing the shape.
            if (_vertices.Count >= 3 && point == _vertices[0])
            {
                CommitPolygon();
                return;
            }
            if (point != _vertices[_vertices.Count - 1])
            {
                _vertices.Add(point);
            }
        }

        /// <summary>
        /// Fewer than three vertices are discarded without cutting anything; the shape is cleared
        /// either way.
        /// </summary>
        private void CommitPolygon()
        {
            if (_vertices.Count >= 3)
            {
                CommitOutline(_vertices);
            }
            Reset();
        }

        private static bool IsClosePressed(Keyboard keyboard) =>
            keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame;

        private void CommitRectangle()
        {
            _isDrawing = false;
            // Example: corners (2,0,3) and (5,0,3) span 3 cells in x but 0 in z, so the drag is
            // discarded instead of cutting a flat rectangle.
            if (Mathf.Abs(_opposite.x - _corner.x) < 1 || Mathf.Abs(_opposite.z - _corner.z) < 1)
            {
                Reset();
                return;
            }
            GetCorners(out Vector2 a, out Vector2 b, out Vector2 c, out Vector2 d);
            CommitOutline(new List<Vector2> { a, b, c, d });
            Reset();
        }

        /// <summary>
        /// a and c are the dragged corners and b, d the other two, listed in order round the
        /// rectangle so the outline never crosses itself, whichever direction the drag went.
        /// </summary>
        private void GetCorners(out Vector2 a, out Vector2 b, out Vector2 c, out Vector2 d)
        {
            a = new Vector2(_corner.x, _corner.z);
            c = new Vector2(_opposite.x, _opposite.z);
            b = new Vector2(_opposite.x, _corner.z);
            d = new Vector2(_corner.x, _opposite.z);
        }

        private void CommitOutline(List<Vector2> outline)
        {
            List<Vector2> clean = Dedupe(outline);
            // A zero signed area catches outlines whose points all lie on one line, such as a
            // free-draw stroke along a single row.
            if (clean.Count < 3 || Mathf.Abs(SignedArea(clean)) < Mathf.Epsilon)
            {
                return;
            }
            FloorHole hole = new FloorHole(clean, _floorY);
            // The hole is kept only if its centroid lies inside a room on this level; with no room
            // system or no FloorHoles collection the outline is dropped without notice.
            if (!CentroidOnFloor(hole.Centroid))
            {
                return;
            }
            Context.FloorHoles?.Add(hole);
        }

        private bool CentroidOnFloor(Vector2 centroid)
        {
            RoomSystem rooms = Context.Rooms;
            if (rooms == null)
            {
                return false;
            }
            foreach (Room room in rooms.Rooms)
            {
                // A room's level is taken from the y of its first loop node, and loops with fewer
                // than three nodes are skipped.
                if (room.Loop.Count >= 3 && room.Loop[0].Position.y == _floorY
                    && RoomGeometry.ContainsPoint(room.Loop, centroid.x, centroid.y))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only consecutive repeats and a last point equal to the first. Example:
        /// (0,0),(0,0),(2,0),(2,2),(0,0) becomes (0,0),(2,0),(2,2); repeats that are not neighbours
        /// stay.
        /// </summary>
        private static List<Vector2> Dedupe(List<Vector2> outline)
        {
            var points = new List<Vector2>(outline.Count);
            foreach (Vector2 vertex in outline)
            {
                if (points.Count == 0 || points[points.Count - 1] != vertex)
                {
                    points.Add(vertex);
                }
            }
            if (points.Count > 1 && points[0] == points[points.Count - 1])
            {
                points.RemoveAt(points.Count - 1);
            }
            return points;
        }

        /// <summary>
        /// Shoelace formula over the closed loop, wrapping from the last point to the first.
        /// Example: (0,0),(2,0),(2,2),(0,2) sums 0+4+4+0 = 8, giving 4; the sign depends on winding
        /// and only its size is used.
        /// </summary>
        private static float SignedArea(List<Vector2> p)
        {
            float area = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 a = p[i];
                Vector2 b = p[(i + 1) % p.Count];
                area += a.x * b.y - b.x * a.y;
            }
            return area * 0.5f;
        }

        /// <summary>
        /// The mode and _floorY are left as they are; the next shape sets the level again from its
        /// first point.
        /// </summary>
        private void Reset()
        {
            _vertices.Clear();
            _isDrawing = false;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            draw.Color = style.Preview;
            // The rectangle preview is built from the live corners rather than stored points, and
            // is always drawn closed.
            if (_mode == Mode.Rectangle && _isDrawing)
            {
                GetCorners(out Vector2 a, out Vector2 b, out Vector2 c, out Vector2 d);
                DrawLoop(draw, new[] { a, b, c, d }, _corner.y, true);
                return;
            }
            if (_vertices.Count == 0)
            {
                return;
            }
            DrawLoop(draw, _vertices.ToArray(), _floorY, _mode == Mode.FreeDraw && !_isDrawing);
            // Rubber-band line from the last vertex to the hovered cell, drawn at the shape's
            // level whatever the hovered cell's height.
            if (_hasHover && _isDrawing)
            {
                Vector2 last = _vertices[_vertices.Count - 1];
                draw.Line(new Vector3(last.x, _floorY, last.y),
                    new Vector3(_hover.x, _floorY, _hover.z));
            }
            Vector2 first = _vertices[0];
            // The sphere marks the first vertex, the point to click to close a polygon.
            draw.Sphere(new Vector3(first.x, _floorY, first.y), style.NodeRadius);
        }

        private static void DrawLoop(IShapeDrawer draw, Vector2[] pts, float y, bool closed)
        {
            // A closed loop draws one segment per point, wrapping back to the first; an open one
            // stops at the last point.
            int segments = closed ? pts.Length : pts.Length - 1;
            for (int i = 0; i < segments; i++)
            {
                Vector2 a = pts[i];
                Vector2 b = pts[(i + 1) % pts.Length];
                draw.Line(new Vector3(a.x, y, a.y), new Vector3(b.x, y, b.y));
            }
        }
    }
}
