/*
 * Lets the user drag out a rectangular room on the grid. Pointer down fixes one corner, and drag
 * and release move the opposite corner. Release commits four wall nodes through the context's wall
 * system and joins them in a closed loop. While a drag is active, Draw previews the same
 * rectangle; both paths get their corners from GetCorners, so the preview matches what gets built.
 * OnCancel ends the drag without placing anything.
 */
using UnityEngine;

namespace MeldeTia
{
    public class BuildRoomTool : BuildTool
    {
        /// <summary>
        /// A release is rejected when either the x or the z extent is below this. A zero-width drag
        /// such as (2,0,3) to (2,0,7) therefore places nothing.
        /// </summary>
        private const int MinRoomSize = 1;

        private Vector3Int _corner;
        private Vector3Int _opposite;
        private bool _isPlacing;

        public override string DisplayName => "Build Room";

        public override void OnPointerDown(Vector3Int cell)
        {
            _corner = cell;
            _opposite = cell;
            _isPlacing = true;
        }

        public override void OnPointerDrag(Vector3Int cell)
        {
            if (_isPlacing)
                _opposite = cell;
        }

        public override void OnPointerUp(Vector3Int cell)
        {
            if (!_isPlacing)
                return;

            // The flag is cleared before the size check, so a rejected drag also ends placement
            // and stops the preview.
            _isPlacing = false;
            _opposite = cell;

            if (Mathf.Abs(_opposite.x - _corner.x) < MinRoomSize || Mathf.Abs(_opposite.z - _corner.z) < MinRoomSize)
                return;

            GetCorners(out var a, out var b, out var c, out var d);

            var na = Context.Walls.PlaceNode(a, Context.NodeSnapDistance, Context.SplitDistance);
            var nb = Context.Walls.PlaceNode(b, Context.NodeSnapDistance, Context.SplitDistance);
            var nc = Context.Walls.PlaceNode(c, Context.NodeSnapDistance, Context.SplitDistance);
            var nd = Context.Walls.PlaceNode(d, Context.NodeSnapDistance, Context.SplitDistance);

            // Connecting a-b, b-c, c-d and d-a follows the rectangle's perimeter, because
            // GetCorners orders the corners so that no edge is a diagonal.
            Context.Walls.ConnectThrough(na, nb, Context.SplitDistance);
            Context.Walls.ConnectThrough(nb, nc, Context.SplitDistance);
            Context.Walls.ConnectThrough(nc, nd, Context.SplitDistance);
            Context.Walls.ConnectThrough(nd, na, Context.SplitDistance);
        }

        public override void OnCancel()
        {
            _isPlacing = false;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (!_isPlacing)
                return;

            GetCorners(out var a, out var b, out var c, out var d);

            draw.Color = style.Preview;
            draw.ThickLine(a, b, style.WallThickness);
            draw.ThickLine(b, c, style.WallThickness);
            draw.ThickLine(c, d, style.WallThickness);
            draw.ThickLine(d, a, style.WallThickness);

            draw.Sphere(a, style.NodeRadius);
            draw.Sphere(b, style.NodeRadius);
            draw.Sphere(c, style.NodeRadius);
            draw.Sphere(d, style.NodeRadius);
        }

        private void GetCorners(out Vector3Int a, out Vector3Int b, out Vector3Int c, out Vector3Int d)
        {
            a = _corner;
            // For corner (0,0,0) and opposite (3,2,4), this gives a=(0,0,0), b=(3,0,0), c=(3,0,4)
            // and d=(0,0,4).
            c = new Vector3Int(_opposite.x, _corner.y, _opposite.z);
            // b, c and d take the height of the first corner, so the room stays on one level even if
            // the drag ends on another height.
            b = new Vector3Int(_opposite.x, _corner.y, _corner.z);
            d = new Vector3Int(_corner.x, _corner.y, _opposite.z);
        }
    }
}
