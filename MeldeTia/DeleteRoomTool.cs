/*
 * Picks the wall connection nearest the cursor, expands it to every connection joined to it, and
 * highlights or deletes that whole group. Deleting removes the openings lying on each connection
 * and then the connection itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Removes the whole connected wall polygon under the cursor.</summary>
    public class DeleteRoomTool : BuildTool
    {
        public override string DisplayName => "Delete Room";
        /// <summary>
        /// Passed to RemoveOnConnection as the tolerance for which openings count as lying on a
        /// removed wall.
        /// </summary>
        private const float OpeningLineTolerance = 0.5f;
        private List<WallNodeConnection> _hover;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            WallNodeConnection anchor = hasCell ? Context.Walls.FindNearestConnection(cell, Context.PickDistance) : null;
            // The hover recomputes the full connected group on each hover call, so the highlight
            // always matches what a click would delete.
            _hover = anchor != null ? Context.Walls.GetConnectedComponent(anchor) : null;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            WallNodeConnection anchor = Context.Walls.FindNearestConnection(cell, Context.PickDistance);
            if (anchor == null)
            {
                return;
            }
            foreach (WallNodeConnection connection in Context.Walls.GetConnectedComponent(anchor))
            {
                // Openings are removed while their connection still exists, before the connection
                // itself goes.
                Context.Openings.RemoveOnConnection(connection, OpeningLineTolerance);
                Context.Walls.RemoveConnection(connection);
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
            foreach (WallNodeConnection connection in _hover)
            {
                draw.ThickLine(connection.NodeA.Position, connection.NodeB.Position, style.WallThickness);
            }
        }
    }
}
