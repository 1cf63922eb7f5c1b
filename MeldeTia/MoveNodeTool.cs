/*
 * Drags one wall node, moving it live to each dragged cell and restoring its starting cell on
 * cancel. On release the node is moved to the final cell and then cleaned up in a fixed order:
 * overlap, crossings near it, then dissolving around it.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Picks up a wall joint and moves it around; releasing resolves wall crossings.</summary>
    public class MoveNodeTool : BuildTool
    {
        public override string DisplayName => "Move Node";
        private WallNode _target;
        private WallNode _hover;
        private Vector3Int _originalCell;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            // While a node is held the hover target is frozen, so the highlight stays on the
            // dragged node.
            if (_target != null)
            {
                return;
            }
            _hover = hasCell ? Context.Walls.FindNearestNode(cell, Context.PickDistance) : null;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            // A press away from any node clears _target, so drag, release and cancel then do
            // nothing.
            _target = Context.Walls.FindNearestNode(cell, Context.PickDistance);
            if (_target != null)
            {
                // Saved so OnCancel can put the node back; cancel skips the overlap, crossing and
                // dissolve steps.
                _originalCell = _target.Position;
            }
        }

        public override void OnPointerDrag(Vector3Int cell)
        {
            if (_target != null)
            {
                Context.Walls.MoveNode(_target, cell);
            }
        }

        public override void OnPointerUp(Vector3Int cell)
        {
            if (_target != null)
            {
                Context.Walls.MoveNode(_target, cell);
                // These steps run only on release, so walls can pass through each other freely
                // while dragging.
                Context.Walls.ResolveOverlap(_target);
                Context.Walls.ResolveCrossingsAround(_target, Context.SplitDistance);
                Context.Walls.DissolveAround(_target);
            }
            _target = null;
        }

        public override void OnCancel()
        {
            if (_target != null)
            {
                Context.Walls.MoveNode(_target, _originalCell);
            }
            _target = null;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            WallNode node = _target ?? _hover;
            if (node == null)
            {
                return;
            }
            draw.Color = style.Highlight;
            // Drawn at 1.5 times the usual node radius to stand out from plain node markers.
            draw.Sphere(node.Position, style.NodeRadius * 1.5f);
        }
    }
}
