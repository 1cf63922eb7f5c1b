/*
 * Removes the single wall connection nearest the cursor together with the openings on it, then
 * lets each former endpoint dissolve if it is redundant. Hover highlights the same connection a
 * click would remove.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Removes the wall under the cursor.</summary>
    public class DeleteWallTool : BuildTool
    {
        public override string DisplayName => "Delete Wall";
        /// <summary>
        /// Tolerance handed to RemoveOnConnection for deciding which openings lie on the removed
        /// wall.
        /// </summary>
        private const float OpeningLineTolerance = 0.5f;
        private WallNodeConnection _hover;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            _hover = hasCell ? Context.Walls.FindNearestConnection(cell, Context.PickDistance) : null;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            WallNodeConnection target = Context.Walls.FindNearestConnection(cell, Context.PickDistance);
            if (target != null)
            {
                // Openings are cleared first, while the connection is still present.
                Context.Openings.RemoveOnConnection(target, OpeningLineTolerance);
                Cascade(target);
            }
            _hover = null;
        }

        // Removing a wall can strand its old endpoints: dissolve any that are no longer needed,
        // so no point is left dangling.
        private void Cascade(WallNodeConnection removed)
        {
            // Endpoints are read before RemoveConnection so both can still be checked once the
            // connection is gone.
            WallNode nodeA = removed.NodeA;
            WallNode nodeB = removed.NodeB;
            Context.Walls.RemoveConnection(removed);
            Context.Walls.DissolveIfRedundant(nodeA);
            Context.Walls.DissolveIfRedundant(nodeB);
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
            draw.ThickLine(_hover.NodeA.Position, _hover.NodeB.Position, style.WallThickness);
        }
    }
}
