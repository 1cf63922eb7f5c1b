using UnityEngine;

namespace MeldeTia
{
    /// <summary>Two-click wall placement with live preview and chaining (start a new wall at the previous end).</summary>
    public class BuildWallTool : BuildTool
    {
        public override string DisplayName => "Build Wall";
        private WallNode _startNode;
        private bool _startNodeWasCreated;
        private bool _startNodeSplitWall;
        private Vector3Int _previewCell;
        private bool _isPlacing;

        public override void OnPointerDown(Vector3Int cell)
        {
            // Comparing the node count before and after is how the tool learns whether the click
            // made a fresh node or reused one within snap distance.
            int countBefore = Context.Walls.Nodes.Count;
            _startNode = Context.Walls.GetOrCreateNode(cell, Context.NodeSnapDistance);
            _startNodeWasCreated = Context.Walls.Nodes.Count > countBefore;
            // A click on a wall splits it so the new wall meets a real join node.
            _startNodeSplitWall = _startNodeWasCreated
                && Context.Walls.SplitConnectionsAt(_startNode, Context.SplitDistance) > 0;
            // Preview starts at the press cell so the first drawn frame is a zero-length line, not
            // a jump to a stale cell.
            _previewCell = cell;
            _isPlacing = true;
        }

        public override void OnPointerDrag(Vector3Int cell)
        {
            if (!_isPlacing)
            {
                return;
            }
            // The preview snaps the same way the release will, so it shows where the wall will
            // actually end.
            _previewCell = Context.Walls.SnapToNode(cell, Context.NodeSnapDistance);
        }

        public override void OnPointerUp(Vector3Int cell)
        {
            if (!_isPlacing)
            {
                return;
            }
            _isPlacing = false;
            // The end node may snap onto the start node; that equality is what marks a zero-length
            // wall below.
            WallNode endNode = Context.Walls.PlaceNode(cell, Context.NodeSnapDistance, Context.SplitDistance);
            if (endNode != _startNode)
            {
                Context.Walls.ConnectThrough(_startNode, endNode, Context.SplitDistance);
            }
            else if (_startNodeWasCreated && !_startNodeSplitWall)
            {
                // Zero-length wall out of a cell with no existing join node: a dangling point,
                // so remove it instead. A node already shared by another wall must stay — removing
                // it would tear that wall apart.
                Context.Walls.RemoveNode(_startNode);
            }
            _startNode = null;
        }

        public override void OnCancel()
        {
            // Only a node this tool created, that split no wall, is removed; a reused or splitting
            // node belongs to other walls.
            if (_isPlacing && _startNodeWasCreated && !_startNodeSplitWall && _startNode != null)
            {
                Context.Walls.RemoveNode(_startNode);
            }
            _isPlacing = false;
            _startNode = null;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (!_isPlacing || _startNode == null)
            {
                return;
            }

            draw.Color = style.Preview;
            draw.ThickLine(_startNode.Position, _previewCell, style.WallThickness);
            draw.Sphere(_startNode.Position, style.NodeRadius);
            draw.Sphere(_previewCell, style.NodeRadius);
        }
    }
}
