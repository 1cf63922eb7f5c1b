/*
 * Clears paint under the pointer, trying a wall face hit by the pointer ray first and falling back
 * to the floor tile. Hover, press and drag all snap the cell with FloorTileUnder, and Draw follows
 * the same wall-then-floor order so the outline shows what a click would clear.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Removes paint from a wall face or a floor tile under the cursor, back to its normal texture.</summary>
    public class EraseSurfaceTool : BuildTool
    {
        public override string DisplayName => "Erase Surface";
        private Vector3Int _hover;
        private bool _hasHover;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            // _hover holds the snapped tile, while _hasHover keeps the caller's flag unchanged.
            _hover = FloorTileUnder(cell);
            _hasHover = hasCell;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            EraseAt(cell);
        }

        public override void OnPointerDrag(Vector3Int cell)
        {
            // Erasing on every drag step clears each surface the pointer passes over.
            EraseAt(cell);
        }

        public override void OnCancel()
        {
            _hasHover = false;
        }

        private void EraseAt(Vector3Int cell)
        {
            ISurfacePainter painter = Context.Painter;
            if (painter == null)
            {
                return;
            }
            cell = FloorTileUnder(cell);
            // The wall is tried first at the tile's level; only when no wall is cleared does the
            // floor tile lose its paint. Without a painter nothing happens.
            if (!painter.TryClearWall(Context.PointerRay, cell.y, Context.PaintFace))
            {
                painter.ClearFloor(cell);
            }
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (!_hasHover)
            {
                return;
            }
            draw.Color = style.Highlight;
            ISurfacePainter painter = Context.Painter;
            if (painter != null && painter.TryGetWallFace(Context.PointerRay, _hover.y, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 d))
            {
                draw.Line(a, b);
                draw.Line(b, c);
                draw.Line(c, d);
                draw.Line(d, a);
                return;
            }
            // The tile cell is its corner, so the square runs from (x, z) to (x+1, z+1) at the
            // tile's height.
            Vector3 o = _hover;
            Vector3 pa = new Vector3(o.x, o.y, o.z);
            Vector3 pb = new Vector3(o.x + 1f, o.y, o.z);
            Vector3 pc = new Vector3(o.x + 1f, o.y, o.z + 1f);
            Vector3 pd = new Vector3(o.x, o.y, o.z + 1f);
            draw.Line(pa, pb);
            draw.Line(pb, pc);
            draw.Line(pc, pd);
            draw.Line(pd, pa);
        }
    }
}
