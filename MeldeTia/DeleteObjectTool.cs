/*
 * Looks up the placed object occupying a cell, both to highlight it on hover and to remove it on
 * click. The highlight outlines every footprint cell of the object's catalog definition at its
 * cell and rotation.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Removes the object under the cursor.</summary>
    public class DeleteObjectTool : BuildTool
    {
        public override string DisplayName => "Delete Object";
        private PlacedObject _hover;

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            _hover = hasCell ? Context.PlacedObjects.FindAt(cell) : null;
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            PlacedObject target = Context.PlacedObjects.FindAt(cell);
            if (target != null)
            {
                Context.PlacedObjects.Remove(target);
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
            // Without a catalog or a definition for the object's index nothing is highlighted,
            // though a click still deletes the object.
            PlaceableObjectDef def = Context.Catalog?.Get(_hover.CatalogIndex);
            if (def == null)
            {
                return;
            }
            draw.Color = style.Highlight;
            Vector3 offset = _hover.Offset;
            foreach (Vector3Int cell in PlacedObjectSystem.FootprintCells(def, _hover.Cell, _hover.Rotation))
            {
                // Each box is centred in its cell plus the object's x/z offset, lifted slightly
                // and made 0.95 wide so neighbouring cells stay visibly apart.
                draw.WireCube(new Vector3(cell.x + 0.5f + offset.x, cell.y + 0.1f, cell.z + 0.5f + offset.z), new Vector3(0.95f, 0.25f, 0.95f));
            }
        }
    }
}
