/*
 * Highlights the floor hole nearest the hovered cell within pick distance and removes the nearest
 * one on click, drawing the hovered hole's outline at its floor height.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Removes an existing floor cutout under the cursor.</summary>
    public class DeleteFloorHoleTool : BuildTool
    {
        public override string DisplayName => "Delete Floor Hole";
        private FloorHole _hover;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            // With no hovered cell or no FloorHoles collection nothing is highlighted.
            _hover = hasCell ? Context.FloorHoles?.FindNearest(cell, Context.PickDistance) : null;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            // The target is looked up again from the clicked cell instead of reusing the hover
            // result; a non-null result implies FloorHoles exists, so the Remove call below needs
            // no null check.
            FloorHole target = Context.FloorHoles?.FindNearest(cell, Context.PickDistance);
            if (target != null)
            {
                Context.FloorHoles.Remove(target);
            }
            _hover = null;
        }

        public override void OnCancel()
        {
            _hover = null;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (_hover == null)
            {
                return;
            }
            draw.Color = style.Highlight;
            var outline = _hover.Outline;
            float y = _hover.FloorY;
            // The modulo closes the outline by joining the last point back to the first.
            for (int i = 0; i < outline.Count; i++)
            {
                Vector2 a = outline[i];
                Vector2 b = outline[(i + 1) % outline.Count];
                draw.Line(new Vector3(a.x, y, a.y), new Vector3(b.x, y, b.y));
            }
        }
    }
}
