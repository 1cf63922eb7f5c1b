/*
 * Moves both endpoints of one wall connection by the cursor's cell-to-cell movement, so the wall
 * keeps its offset from the grab point. The endpoint cells are saved on press for cancel; on
 * release both endpoints go through the same overlap, crossing and dissolve steps as a moved node,
 * run for A then B at each step.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Picks up a straight wall and moves its whole line; releasing resolves wall crossings.</summary>
    public class MoveWallTool : BuildTool
    {
        public override string DisplayName => "Move Wall";
        private WallNodeConnection _target;
        private WallNodeConnection _hover;
        /// <summary>
        /// Cell of the previous press or drag event, used to turn each drag into a step.
        /// </summary>
        private Vector3Int _lastCell;
        private Vector3Int _originalA;
        private Vector3Int _originalB;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            if (_target != null)
            {
                return;
            }
            _hover = hasCell ? Context.Walls.FindNearestConnection(cell, Context.PickDistance) : null;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            _target = Context.Walls.FindNearestConnection(cell, Context.PickDistance);
            // Set even without a target; it only matters when a connection was picked.
            _lastCell = cell;
            if (_target != null)
            {
                _originalA = _target.NodeA.Position;
                _originalB = _target.NodeB.Position;
            }
        }

        public override void OnPointerDrag(Vector3Int cell)
        {
            if (_target == null)
            {
                return;
            }
            // Example: grabbed at (4,0,2) and dragged to (6,0,2), the delta is (2,0,0), so both
            // ends shift two cells in x; because only the step is applied, the wall never jumps to
            // the cursor.
            Vector3Int delta = cell - _lastCell;
            _lastCell = cell;
            Context.Walls.MoveNode(_target.NodeA, _target.NodeA.Position + delta);
            Context.Walls.MoveNode(_target.NodeB, _target.NodeB.Position + delta);
        }

        public override void OnPointerUp(Vector3Int cell)
        {
            // Release does not move again with its cell, so the wall stays where the last drag put
            // it.
            if (_target != null)
            {
                // Each step is run for both endpoints before the next step starts.
                Context.Walls.ResolveOverlap(_target.NodeA);
                Context.Walls.ResolveOverlap(_target.NodeB);
                Context.Walls.ResolveCrossingsAround(_target.NodeA, Context.SplitDistance);
                Context.Walls.ResolveCrossingsAround(_target.NodeB, Context.SplitDistance);
                Context.Walls.DissolveAround(_target.NodeA);
                Context.Walls.DissolveAround(_target.NodeB);
            }
            _target = null;
        }

        public override void OnCancel()
        {
            // Restores both endpoints to where they were on press, undoing every drag step at
            // once; no overlap, crossing or dissolve steps run.
            if (_target != null)
            {
                Context.Walls.MoveNode(_target.NodeA, _originalA);
                Context.Walls.MoveNode(_target.NodeB, _originalB);
            }
            _target = null;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            WallNodeConnection connection = _target ?? _hover;
            if (connection == null)
            {
                return;
            }
            draw.Color = style.Highlight;
            draw.ThickLine(connection.NodeA.Position, connection.NodeB.Position, style.WallThickness);
            draw.Sphere(connection.NodeA.Position, style.NodeRadius);
            draw.Sphere(connection.NodeB.Position, style.NodeRadius);
        }
    }
}
