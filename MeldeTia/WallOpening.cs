/*
 * Wall opening data: a center, a width, sill and head heights, an optional direction and a catalog
 * index.
 */
using UnityEngine;

namespace MeldeTia
{
    public class WallOpening
    {
        public Vector3 Center;
        public float Width;
        public float Sill;
        public float Head;
        public int CatalogIndex;
        public Vector3 Direction;

        /// <summary>
        /// Leaves Direction at zero, which OpeningSystem.CollectFor treats as matching a wall of
        /// any orientation; the catalog index defaults to -1.
        /// </summary>
        public WallOpening(Vector3 center, float width, float sill, float head, int catalogIndex = -1)
            : this(center, width, sill, head, Vector3.zero, catalogIndex)
        {
        }

        public WallOpening(Vector3 center, float width, float sill, float head, Vector3 direction, int catalogIndex = -1)
        {
            Center = center;
            Width = width;
            Sill = sill;
            Head = head;
            Direction = direction;
            CatalogIndex = catalogIndex;
        }
    }
}
