/*
 * Each click toggles a stair on the clicked cell: an existing one is removed, otherwise a new one
 * is added. OnHover only records the cell, and Draw outlines it in the highlight color when a
 * stair is already there, or in the preview color when it is free.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Tracé d'escalier. Clic sur une case libre : pose un escalier
    /// (<see cref="StairSystem"/>), clic sur une case occupée : retrait.
    /// </summary>
    public class PlaceStairTool : BuildTool
    {
        private Vector3Int _hover;
        private bool _hasHover;

        public override string DisplayName => "Place Stair";

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            _hover = cell;
            _hasHover = hasCell;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            Stair existing = Context.Stairs.FindAt(cell);
            if (existing != null)
                Context.Stairs.Remove(existing);
            else
                Context.Stairs.Add(new Stair(cell));
        }

        /// <summary>
        /// Cancelling hides the outline until the next OnHover sets the flag again.
        /// </summary>
        public override void OnCancel() => _hasHover = false;

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (!_hasHover)
                return;

            bool occupied = Context.Stairs.FindAt(_hover) != null;
            draw.Color = occupied ? style.Highlight : style.Preview;

            // The box is 0.9 by 0.2 by 0.9 and centered in the cell, 0.1 above its y. This puts
            // the box's bottom on the cell's floor.
            Vector3 center = new Vector3(_hover.x + 0.5f, _hover.y + 0.1f, _hover.z + 0.5f);
            draw.WireCube(center, new Vector3(0.9f, 0.2f, 0.9f));
        }
    }
}
