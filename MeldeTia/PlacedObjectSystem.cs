/*
 * Tracks placed catalog objects and the grid cells that solid floor objects reserve. Add looks up
 * each object's definition in the catalog and, unless AllowClipping is set, rejects same-item
 * overlaps and blocked footprints. It records reserved cells in _occupied, while _reserved
 * remembers which objects hold them, and Remove frees cells only for those objects. Vertical
 * extent is counted in floor levels spaced _floorSpacing apart. Static helpers compute rotated
 * footprint size, cells, center and pose, and GetLightSources yields light-emitting objects at
 * their footprint centers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    public readonly struct LightSource
    {
        public readonly Vector3 Position;
        public readonly Color Color;
        public readonly float Radius;

        public LightSource(Vector3 position, Color color, float radius)
        {
            Position = position;
            Color = color;
            Radius = radius;
        }
    }

    public class PlacedObjectSystem
    {
        readonly List<PlacedObject> _objects = new List<PlacedObject>();
        /// <summary>
        /// Cells reserved by footprint-reserving objects, with one entry per cell on each occupied
        /// floor level.
        /// </summary>
        readonly HashSet<Vector3Int> _occupied = new HashSet<Vector3Int>();
        /// <summary>
        /// Objects whose cells are in _occupied. Objects added while AllowClipping was on are
        /// absent, so removing them frees nothing.
        /// </summary>
        readonly HashSet<PlacedObject> _reserved = new HashSet<PlacedObject>();
        readonly PlaceableObjectCatalog _catalog;
        readonly int _floorSpacing;
        const float WallAttachTolerance = 0.5f;

        public PlacedObjectSystem(PlaceableObjectCatalog catalog, int floorSpacing)
        {
            _catalog = catalog;
            // Clamped to at least 1 because it serves both as the vertical step and as the modulus
            // in FindAt.
            _floorSpacing = Mathf.Max(1, floorSpacing);
        }

        public IReadOnlyList<PlacedObject> Objects => _objects;

        public int Revision { get; private set; }

        public bool AllowClipping { get; set; }

        static bool ReservesFootprint(PlaceableObjectDef def, PlacedObject obj)
        {
            // Only solid floor items placed on the grid reserve cells; wall, ceiling, overlapping
            // and free objects never do.
            return def.surface == PlacementSurface.Floor && !def.canOverlap && !obj.Free;
        }

        public static void EffectiveSize(PlaceableObjectDef def, int rotation, out int width, out int depth)
        {
            // Odd rotations are quarter turns that swap width and depth, e.g. a 2 by 3 item at
            // rotation 1 spans 3 by 2. Sizes below 1 count as 1.
            if ((rotation & 1) == 0)
            {
                width = Mathf.Max(1, def.footprintWidth);
                depth = Mathf.Max(1, def.footprintDepth);
            }
            else
            {
                width = Mathf.Max(1, def.footprintDepth);
                depth = Mathf.Max(1, def.footprintWidth);
            }
        }

        public static IEnumerable<Vector3Int> FootprintCells(PlaceableObjectDef def, Vector3Int cell, int rotation)
        {
            EffectiveSize(def, rotation, out var w, out var d);
            // Cells run from the anchor cell toward +x and +z, all on the anchor's level.
            for (int dz = 0; dz < d; dz++)
                for (int dx = 0; dx < w; dx++)
                    yield return new Vector3Int(cell.x + dx, cell.y, cell.z + dz);
        }

        IEnumerable<Vector3Int> OccupiedCells(PlaceableObjectDef def, Vector3Int cell, int rotation)
        {
            var height = Mathf.Max(1, def.footprintHeight);
            for (int level = 0; level < height; level++)
            {
                // Each extra level is one floor spacing higher, e.g. height 2 with spacing 3,
                // starting from y 0, covers y 0 and y 3.
                int y = cell.y + level * _floorSpacing;
                foreach (var c in FootprintCells(def, cell, rotation))
                    yield return new Vector3Int(c.x, y, c.z);
            }
        }

        public bool WouldStackDuplicate(PlaceableObjectDef def, int catalogIndex, Vector3Int cell, int rotation, Vector3 offset)
        {
            if (def == null)
            {
                return false;
            }

            EffectiveSize(def, rotation, out var w, out var d);
            // Tests axis-aligned rectangle overlap for items on the same level with the same
            // catalog index. The comparisons are strict, so rectangles that only touch, such as x
            // 0..2 and x 2..4, do not count.
            float cx = cell.x + offset.x, cz = cell.z + offset.z;
            float cx1 = cx + w, cz1 = cz + d;
            foreach (var obj in _objects)
            {
                if (obj.CatalogIndex != catalogIndex || obj.Cell.y != cell.y) continue;
                var other = _catalog != null ? _catalog.Get(obj.CatalogIndex) : null;
                if (other == null) continue;
                EffectiveSize(other, obj.Rotation, out var ow, out var od);
                var pos = obj.Position;
                if (cx < pos.x + ow && pos.x < cx1 && cz < pos.z + od && pos.z < cz1) return true;
            }
            return false;
        }

        public bool IsFree(PlaceableObjectDef def, Vector3Int cell, int rotation)
        {
            if (def == null)
            {
                return false;
            }

            foreach (var occupied in OccupiedCells(def, cell, rotation))
            {
                if (_occupied.Contains(occupied))
                {
                    return false;
                }
            }

            return true;
        }

        public bool Add(PlacedObject obj)
        {
            if (obj == null)
            {
                return false;
            }

            var def = _catalog != null ? _catalog.Get(obj.CatalogIndex) : null;
            if (def == null)
            {
                return false;
            }

            // With clipping allowed, neither check runs and nothing is reserved; wall items also
            // skip the duplicate check.
            if (!AllowClipping)
            {
                if (def.surface != PlacementSurface.Wall &&
                    WouldStackDuplicate(def, obj.CatalogIndex, obj.Cell, obj.Rotation, obj.Offset))
                {
                    return false;
                }

                if (ReservesFootprint(def, obj))
                {
                    if (!IsFree(def, obj.Cell, obj.Rotation))
                    {
                        return false;
                    }

                    // Recorded so that Remove knows to release these cells.
                    _reserved.Add(obj);
                    foreach (var occupied in OccupiedCells(def, obj.Cell, obj.Rotation))
                    {
                        _occupied.Add(occupied);
                    }
                }
            }

            _objects.Add(obj);
            Revision++;
            return true;
        }

        public void Remove(PlacedObject obj)
        {
            if (obj == null || !_objects.Remove(obj))
            {
                return;
            }

            // Cells are released only for objects that reserved them, and are recomputed from the
            // same definition, cell and rotation.
            if (_reserved.Remove(obj))
            {
                var def = _catalog != null ? _catalog.Get(obj.CatalogIndex) : null;
                if (def != null)
                {
                    foreach (var occupied in OccupiedCells(def, obj.Cell, obj.Rotation))
                    {
                        _occupied.Remove(occupied);
                    }
                }
            }

            Revision++;
        }

        public void PruneOutsideRooms(RoomSystem rooms, WallSystem walls)
        {
            if (_catalog == null || rooms == null || _objects.Count == 0)
            {
                return;
            }

            // Orphans are collected first because Remove modifies _objects, which cannot change
            // during the foreach.
            List<PlacedObject> orphaned = null;
            foreach (var obj in _objects)
            {
                var def = _catalog.Get(obj.CatalogIndex);
                // Objects whose definition is missing are kept.
                if (def == null || !IsOrphaned(def, obj, rooms, walls))
                {
                    continue;
                }

                orphaned ??= new List<PlacedObject>();
                orphaned.Add(obj);
            }

            if (orphaned == null)
            {
                return;
            }

            foreach (var obj in orphaned)
            {
                Remove(obj);
            }
        }

        bool IsOrphaned(PlaceableObjectDef def, PlacedObject obj, RoomSystem rooms, WallSystem walls)
        {
            switch (def.surface)
            {
                // Wall items need a wall connection within 0.5 units, and with no wall system
                // every wall item counts as orphaned.
                case PlacementSurface.Wall:
                    return walls == null || walls.FindNearestConnection(obj.Position, WallAttachTolerance) == null;
                case PlacementSurface.Ceiling:
                    return !AllFootprintInsideRoom(def, obj, rooms);
            }

            // Other items are pruned only when they require the inside region and one of their
            // footprint cells leaves the room interior.
            return def.placementRegion == PlacementRegion.Inside && !AllFootprintInsideRoom(def, obj, rooms);
        }

        static bool AllFootprintInsideRoom(PlaceableObjectDef def, PlacedObject obj, RoomSystem rooms)
        {
            foreach (var cell in FootprintCells(def, obj.Cell, obj.Rotation))
            {
                // Each cell is tested at its center on its own floor level.
                if (!rooms.IsInsideInterior(cell.x + 0.5f, cell.z + 0.5f, cell.y))
                {
                    return false;
                }
            }

            return true;
        }

        public void Clear()
        {
            if (_objects.Count == 0 && _occupied.Count == 0)
            {
                return;
            }

            _objects.Clear();
            _occupied.Clear();
            _reserved.Clear();
            Revision++;
        }

        public static void Pose(PlaceableObjectDef def, PlacedObject obj, float ceilingHeight, out Vector3 localPosition, out Quaternion localRotation)
        {
            switch (def.surface)
            {
                case PlacementSurface.Wall:
                    var facing = obj.Facing;
                    facing.y = 0f;
                    // Facing is flattened to the horizontal plane, and a near-zero result falls
                    // back to forward.
                    facing = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector3.forward;
                    localRotation = Quaternion.LookRotation(facing, Vector3.up);
                    // The pivot offset is rotated with the item here, but ceiling and floor items
                    // add it unrotated.
                    localPosition = obj.Position + Vector3.up * def.wallMountHeight + localRotation * def.pivotOffset;
                    return;
                case PlacementSurface.Ceiling:
                    // Quarter turns, e.g. rotation 3 gives 270 degrees about y.
                    localRotation = Quaternion.Euler(0f, obj.Rotation * 90f, 0f);
                    localPosition = FootprintCenter(def, obj) + Vector3.up * ceilingHeight + def.pivotOffset;
                    return;
            }

            localRotation = Quaternion.Euler(0f, obj.Rotation * 90f, 0f);
            localPosition = FootprintCenter(def, obj) + def.pivotOffset;
        }

        public PlacedObject FindAt(Vector3Int cell)
        {
            var cx = cell.x + 0.5f;
            var cz = cell.z + 0.5f;
            foreach (var obj in _objects)
            {
                var def = _catalog != null ? _catalog.Get(obj.CatalogIndex) : null;
                if (def == null)
                {
                    continue;
                }

                EffectiveSize(def, obj.Rotation, out var w, out var d);
                int level = cell.y - obj.Cell.y;
                // The queried level must be a whole number of floor spacings above the object's
                // base and within its height. For example, height 2 with spacing 3 accepts offsets
                // 0 and 3 but not 1 or 2.
                bool onLevel = level >= 0 && level <= (Mathf.Max(1, def.footprintHeight) - 1) * _floorSpacing && level % _floorSpacing == 0;
                var pos = obj.Position;
                // The cell center must fall inside the object's rotated rectangle, and the first
                // match in insertion order is returned.
                if (onLevel && cx >= pos.x && cx < pos.x + w && cz >= pos.z && cz < pos.z + d)
                {
                    return obj;
                }
            }

            return null;
        }

        public static Vector3 FootprintCenter(PlaceableObjectDef def, PlacedObject obj)
        {
            EffectiveSize(def, obj.Rotation, out var w, out var d);
            var c = obj.Position;
            // Example: a 3 by 2 footprint at (4,0,5) is centered at (5.5,0,6).
            return new Vector3(c.x + w * 0.5f, c.y, c.z + d * 0.5f);
        }

        /// <summary>
        /// Deferred: the object list is read each time the sequence is enumerated, and items
        /// without a known definition are skipped.
        /// </summary>
        public IEnumerable<LightSource> GetLightSources()
        {
            if (_catalog == null)
            {
                yield break;
            }

            foreach (var obj in _objects)
            {
                var def = _catalog.Get(obj.CatalogIndex);
                if (def == null || !def.isLight)
                {
                    continue;
                }

                yield return new LightSource(FootprintCenter(def, obj), def.lightColor, def.lightRadius);
            }
        }
    }
}
