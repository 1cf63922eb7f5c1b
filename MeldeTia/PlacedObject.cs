using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One item from the PlaceableObjectCatalog in a building. Grid items sit on a cell and turn in
    /// quarter turns; free items add an offset within the cell; wall items face away from their wall.
    /// </summary>
    public class PlacedObject
    {
        public PlacedObject(int catalogIndex, Vector3Int cell, int rotation, Vector3 offset, bool free,
            Vector3 facing = default, int? imageSeed = null)
        {
            CatalogIndex = catalogIndex;
            Cell = cell;
            Rotation = rotation;
            Offset = offset;
            Free = free;
            Facing = facing;
            ImageSeed = imageSeed;
        }

        public int CatalogIndex { get; }

        public Vector3Int Cell { get; }

        /// <summary>
        /// Quarter turns about the up axis.
        /// </summary>
        public int Rotation { get; }

        public Vector3 Offset { get; }

        /// <summary>
        /// Placed off the grid, so it reserves no cells.
        /// </summary>
        public bool Free { get; }

        /// <summary>
        /// The direction a wall item faces; zero for other items.
        /// </summary>
        public Vector3 Facing { get; }

        /// <summary>
        /// The photo a picture item shows, kept so a load shows the same one; null until the
        /// picture has chosen one.
        /// </summary>
        public int? ImageSeed { get; set; }

        /// <summary>
        /// The corner the footprint grows from: the cell plus the offset.
        /// </summary>
        public Vector3 Position => Cell + Offset;
    }
}
