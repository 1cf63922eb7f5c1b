/*
 * Paints either walls or floors, chosen once at construction, with the shared context's active
 * style index and color. Each pointer event first snaps its cell with FloorTileUnder.
 * OnPointerDown then chooses between picking a style (Alt or an armed pick), flood-filling (Shift)
 * or a plain paint that opens a drag stroke, and OnPointerDrag continues only that stroke. Wall
 * work hands the pointer ray and the cell's level to the painter. Floor work tests cell centres
 * against room loops, room holes and per-level floor holes before painting. OnHover records the
 * cell that Draw outlines and advances the style on Tab.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    /// <summary>
    /// Paints wall sides or floors with the active style/color. Click (or drag) to paint; hold
    /// Shift to flood-fill the contiguous same-style region; Tab cycles the active style.
    /// </summary>
    public class PaintSurfaceTool : BuildTool
    {
        /// <summary>
        /// Fixed for the tool's lifetime; nearly every method branches on it between wall and floor
        /// handling.
        /// </summary>
        private readonly PaintTarget _target;

        /// <summary>
        /// Snapped cell from the last OnHover: Draw uses its y for the wall face lookup and its x/z
        /// as the floor square's corner.
        /// </summary>
        private Vector3Int _hover;
        private bool _hasHover;
        /// <summary>
        /// True only after a plain paint click, and it gates all drag painting until the next
        /// pointer-down resets it.
        /// </summary>
        private bool _stroke;

        public PaintSurfaceTool(PaintTarget target) { _target = target; }

        public override string DisplayName => _target == PaintTarget.Walls ? "Paint Walls" : "Paint Floors";

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            _hover = FloorTileUnder(cell);
            _hasHover = hasCell;

            var styles = Context.SurfaceCatalog;
            // Tab wraps the style index: with 4 styles, index 3 becomes (3 + 1) % 4 = 0, and the
            // Count > 0 check keeps the modulo from dividing by zero.
            if (Keyboard.current != null &&
                Keyboard.current.tabKey.wasPressedThisFrame && styles != null && styles.Count > 0)
                Context.PaintStyleIndex = (Context.PaintStyleIndex + 1) % styles.Count;
        }

        /// <summary>Click paints; Shift+click flood-fills the region; Alt+click picks the
        /// clicked surface's style (and color) as the current style.</summary>
        public override void OnPointerDown(Vector3Int cell)
        {
            cell = FloorTileUnder(cell);
            // Only a plain paint click starts a stroke that a drag goes on with.
            _stroke = false;

            // Picking is tested before flooding, so Alt+Shift picks, and an armed pick is used up
            // by this click whether or not a surface was found.
            if (PickModifier() || Context.PickArmed) { Pick(cell); Context.PickArmed = false; return; }
            if (FloodModifier()) { FloodFill(cell); return; }
            _stroke = true;
            PaintAt(cell);
        }

        /// <summary>Dragging paints continuously (modifier-free only).</summary>
        public override void OnPointerDrag(Vector3Int cell)
        {
            cell = FloorTileUnder(cell);
            // A drag after a pick or flood click, or one that goes on with Shift or Alt held,
            // paints nothing, so a flood or pick click is not followed by strokes of single-cell paint.
            if (_stroke && !PickModifier() && !FloodModifier()) PaintAt(cell);
        }

        /// <summary>
        /// Clearing the hover makes Draw show nothing until the next OnHover sets it again.
        /// </summary>
        public override void OnCancel() { _hasHover = false; }

        private static bool FloodModifier()
        {
            var keyboard = Keyboard.current;
            return keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        }

        private static bool PickModifier()
        {
            var keyboard = Keyboard.current;
            return keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);
        }

        /// <summary>Sets PaintStyleIndex/PaintColor from the surface under the pointer.</summary>
        private void Pick(Vector3Int cell)
        {
            // Walls are picked through the pointer ray on the cell's level, floors by a stored
            // painted entry at the snapped cell; a missed wall or an unpainted floor leaves the
            // active style unchanged.
            if (_target == PaintTarget.Walls)
            {
                if (Context.Painter != null &&
                    Context.Painter.TryPickWall(Context.PointerRay, cell.y, out int styleIndex, out Color color))
                    SetActiveStyle(styleIndex, color);
            }
            else if (Context.Surfaces != null && Context.Surfaces.TryGetFloor(cell, out var painted))
            {
                SetActiveStyle(painted.StyleIndex, painted.Color);
            }
        }

        private void SetActiveStyle(int styleIndex, Color color)
        {
            Context.PaintStyleIndex = styleIndex;
            Context.PaintColor      = color;
        }

        private void FloodFill(Vector3Int cell)
        {
            var painter = Context.Painter;
            if (painter == null)
                return;

            // Walls hand the whole fill to the painter; floors use the grid search in
            // FloodFillFloor.
            if (_target == PaintTarget.Walls)
            {
                painter.FloodFillWall(Context.PointerRay, cell.y, Context.PaintStyleIndex, Context.PaintColor);
                return;
            }

            FloodFillFloor(cell, painter);
        }

        /// <summary>The room on <paramref name="cell"/>'s level whose floor plan contains the
        /// pointer's hit point, if any; the first match wins.</summary>
        private Room FindRoom(Vector3Int cell)
        {
            RoomSystem rooms = Context.Rooms;
            if (rooms == null)
                return null;

            // Intersecting the ray with the horizontal plane at the cell's level gives the
            // floorplan point to test; a ray that never meets that plane finds no room.
            var plane = new Plane(Vector3.up, new Vector3(0f, cell.y, 0f));
            if (!plane.Raycast(Context.PointerRay, out float entry))
                return null;

            Vector3 hitPoint = Context.PointerRay.GetPoint(entry);
            foreach (Room candidate in rooms.Rooms)
            {
                // Loops with fewer than three nodes are not polygons, and a room's level is read
                // from its first loop node.
                if (candidate.Loop.Count < 3 || candidate.Loop[0].Position.y != cell.y ||
                    !RoomGeometry.ContainsPoint(candidate.Loop, hitPoint.x, hitPoint.z))
                    continue;
                bool inHole = false;
                foreach (IReadOnlyList<WallNode> hole in candidate.Holes)
                {
                    if (RoomGeometry.ContainsPoint(hole, hitPoint.x, hitPoint.z)) { inHole = true; break; }
                }
                if (!inHole)
                    return candidate;
            }
            return null;
        }

        /// <summary>Flood-fills the contiguous same-look grid cells of the room under the
        /// pointer with the active style and color.</summary>
        private void FloodFillFloor(Vector3Int cell, ISurfacePainter painter)
        {
            // The start cell must lie on the found room's floor, and the fill never leaves that
            // room.
            Room room = FindRoom(cell);
            if (room == null || !IsRoomFloorCell(room, cell.x, cell.z))
                return;

            SurfacePaintSystem.PaintedFloor targetFloor = default;
            bool targetPainted = Context.Surfaces != null &&
                                 Context.Surfaces.TryGetFloor(cell, out targetFloor);
            // An unpainted start is described by -1 and the default color together with
            // targetPainted being false, so such a fill spreads only over unpainted cells.
            int targetStyle = targetPainted ? targetFloor.StyleIndex : -1;
            Color targetColor = targetPainted ? targetFloor.Color : default;
            // A start that already has the active style and color would be repainted unchanged, so
            // the fill stops here; an unpainted start always proceeds.
            if (targetPainted && targetStyle == Context.PaintStyleIndex && targetColor == Context.PaintColor)
                return;

            int floorY = cell.y;
            // Breadth-first search over x/z; cells are marked visited when enqueued, so each is
            // queued at most once even when several neighbours reach it.
            var visited = new HashSet<Vector2Int>();
            var queue = new Queue<Vector2Int>();
            var start = new Vector2Int(cell.x, cell.z);
            visited.Add(start);
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                Vector2Int xz = queue.Dequeue();
                // Cells outside the room are dropped without enqueueing their neighbours, which
                // keeps the search inside the room.
                if (!IsRoomFloorCell(room, xz.x, xz.y))
                    continue;

                var cellKey = new Vector3Int(xz.x, floorY, xz.y);
                SurfacePaintSystem.PaintedFloor floor = default;
                bool painted  = Context.Surfaces != null &&
                                Context.Surfaces.TryGetFloor(cellKey, out floor);
                // A cell matches only if its painted state equals the start's and, when painted,
                // its style and color do too; e.g. unpainted start, neighbour painted with style
                // 2: painted != targetPainted, so the fill stops there.
                bool sameLook = painted == targetPainted &&
                                (!painted || (floor.StyleIndex == targetStyle && floor.Color == targetColor));
                if (!sameLook)
                    continue;

                // Painting before expanding does not disturb the search, because visited keeps
                // repainted cells from being tested against the target look again.
                painter.PaintFloor(cellKey, Context.PaintStyleIndex, Context.PaintColor);
                TryEnqueue(visited, queue, new Vector2Int(xz.x + 1, xz.y));
                TryEnqueue(visited, queue, new Vector2Int(xz.x - 1, xz.y));
                TryEnqueue(visited, queue, new Vector2Int(xz.x, xz.y + 1));
                TryEnqueue(visited, queue, new Vector2Int(xz.x, xz.y - 1));
            }
        }

        private static void TryEnqueue(HashSet<Vector2Int> visited,
                                       Queue<Vector2Int> queue, Vector2Int xz)
        {
            // HashSet.Add returns false for a cell already seen, so duplicates never enter the
            // queue.
            if (visited.Add(xz))
                queue.Enqueue(xz);
        }

        /// <summary>True if cell (x, z) — unit (x..x+1, z..z+1) — is part of the room's
        /// floorplan (centre inside the loop, outside holes).</summary>
        private bool IsRoomFloorCell(Room room, int x, int z)
        {
            // Cell (3, 7) is tested at its centre (3.5, 7.5), so a loop edge running along the
            // cell border doesn't decide it; the level comes from the room's first loop node.
            int floorY = room.Loop[0].Position.y;
            float centerX = x + 0.5f;
            float centerZ = z + 0.5f;
            // A floor hole on this level excludes the cell before the room polygon is checked.
            if (Context.FloorHoles != null && Context.FloorHoles.ContainsAt(floorY, centerX, centerZ))
                return false;
            if (!RoomGeometry.ContainsPoint(room.Loop, centerX, centerZ))
                return false;
            foreach (IReadOnlyList<WallNode> hole in room.Holes)
            {
                if (RoomGeometry.ContainsPoint(hole, centerX, centerZ))
                    return false;
            }
            return true;
        }

        private void PaintAt(Vector3Int cell)
        {
            var painter = Context.Painter;
            if (painter == null)
                return;

            // Wall painting also passes the active face; floor painting happens only on cells
            // inside some room on this level.
            if (_target == PaintTarget.Walls)
                painter.TryPaintWall(Context.PointerRay, cell.y, Context.PaintStyleIndex, Context.PaintColor,
                    Context.PaintFace);
            else if (IsPaintableFloor(cell))
                painter.PaintFloor(cell, Context.PaintStyleIndex, Context.PaintColor);
        }

        /// <summary>True when grid cell (x..x+1, z..z+1) is part of some room's floorplan on
        /// this level — inside the loop, outside any hole and not over a floor hole.</summary>
        private bool IsPaintableFloor(Vector3Int cell)
        {
            RoomSystem rooms = Context.Rooms;
            if (rooms == null)
                return false;

            float centerX = cell.x + 0.5f;
            float centerZ = cell.z + 0.5f;

            // Holes are per level.
            if (Context.FloorHoles != null && Context.FloorHoles.ContainsAt(cell.y, centerX, centerZ))
                return false;

            // One room containing the centre outside its holes is enough to make the cell
            // paintable.
            foreach (Room room in rooms.Rooms)
            {
                if (room.Loop.Count < 3 || room.Loop[0].Position.y != cell.y ||
                    !RoomGeometry.ContainsPoint(room.Loop, centerX, centerZ))
                    continue;

                bool inHole = false;
                foreach (IReadOnlyList<WallNode> hole in room.Holes)
                {
                    if (RoomGeometry.ContainsPoint(hole, centerX, centerZ)) { inHole = true; break; }
                }

                if (!inHole)
                    return true;
            }
            return false;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (!_hasHover)
                return;

            draw.Color = Context.PaintColor;

            // The wall outline is the quad the painter reports for the face under the pointer ray;
            // with no face there is no outline.
            if (_target == PaintTarget.Walls)
            {
                var painter = Context.Painter;
                if (painter != null && painter.TryGetWallFace(Context.PointerRay, _hover.y,
                        out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 d))
                {
                    draw.Line(a, b); draw.Line(b, c); draw.Line(c, d); draw.Line(d, a);
                }
                return;
            }

            // The floor highlight is the unit square from (x, z) to (x + 1, z + 1) at the cell's
            // height, plus a sphere at its centre sized from the style's node radius.
            Vector3 cell = _hover;
            Vector3 p0 = new Vector3(cell.x, cell.y, cell.z);
            Vector3 p1 = new Vector3(cell.x + 1f, cell.y, cell.z);
            Vector3 p2 = new Vector3(cell.x + 1f, cell.y, cell.z + 1f);
            Vector3 p3 = new Vector3(cell.x, cell.y, cell.z + 1f);
            draw.Line(p0, p1); draw.Line(p1, p2); draw.Line(p2, p3); draw.Line(p3, p0);
            draw.Sphere(new Vector3(cell.x + 0.5f, cell.y, cell.z + 0.5f), style.NodeRadius * 0.75f);
        }
    }
}
