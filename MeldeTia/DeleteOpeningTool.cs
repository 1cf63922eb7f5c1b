/*
 * Finds the opening nearest the cursor within pick distance, highlights it on hover and removes it
 * on click.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Removes the door/window nearest the cursor.</summary>
    public class DeleteOpeningTool : BuildTool
    {
        public override string DisplayName => "Delete Opening";
        private WallOpening _hover;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            // Hover and click use the same lookup, so the highlighted opening is the one a click
            // at that cell removes.
            _hover = hasCell ? Context.Openings.FindNearest(cell, Context.PickDistance) : null;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            WallOpening target = Context.Openings.FindNearest(cell, Context.PickDistance);
            if (target != null)
            {
                Context.Openings.Remove(target);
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
            // Center is treated as the bottom of the box: lifting it by half of Head makes the box
            // span from Center up to Center plus Head, so a Head of 2 puts the box centre 1 unit
            // up.
            draw.WireCube(_hover.Center + Vector3.up * (_hover.Head * 0.5f), new Vector3(_hover.Width, _hover.Head, _hover.Width));
        }
    }
}
