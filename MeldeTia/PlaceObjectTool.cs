using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    /// <summary>
    /// Places catalog objects on the grid (floors, ceilings, rooms) or along the nearest wall.
    /// Wall objects face into the building interior. Holding Shift places freely at the
    /// cursor spot; <b>R</b> rotates; Tab cycles the selected object.
    /// </summary>
    public class PlaceObjectTool : BuildTool, IPlacementPreview
    {
        private const float ReticleLift = 0.05f;
        private const float WallEndMargin = 0.1f;
        /// <summary>
        /// Walls whose perpendicular distance from this line is within this tolerance count as the
        /// same wall for span overlap.
        /// </summary>
        private const float WallLineTolerance = 0.5f; // in-plane gap (m) that merges two wall edges

        private int _selectedIndex;
        private int _rotation;
        private bool _hasPreview;
        private bool _previewValid;
        private PlacedObject _preview;

        public override string DisplayName => "Place Object";

        public override bool ShowHoverMarker => false;

        public int SelectedIndex
        {
            get => _selectedIndex;
            // Negative indices are clamped to 0; values above the catalogue size are not clamped
            // here, so the catalogue lookup must handle them.
            set => _selectedIndex = Mathf.Max(0, value);
        }

        public override void OnActivated() { _rotation = 0; }

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Rotation counts quarter turns in 0..3; masking with 3 wraps 3 back to 0.
                if (keyboard.rKey.wasPressedThisFrame) _rotation = (_rotation + 1) & 3;
                var catalog = Context.Catalog;
                if (keyboard.tabKey.wasPressedThisFrame && catalog != null && catalog.Count > 0)
                    _selectedIndex = (_selectedIndex + 1) % catalog.Count;
            }

            _hasPreview = hasCell && TryBuildCandidate(cell.y, out _preview, out _previewValid);
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            if (TryBuildCandidate(cell.y, out PlacedObject obj, out bool valid) && valid)
                Context.PlacedObjects.Add(obj);
            // The preview is dropped after a click so the next hover checks again against the
            // object just added.
            _hasPreview = false; // re-evaluates against the new contents next hover
        }

        public override void OnCancel() { _hasPreview = false; }

        public bool TryGetPlacementPreview(
            out int             catalogIndex,
            out Vector3Int      cell,
            out Vector3         offset,
            out int             rotation,
            out Vector3         facing,
            out bool            valid)
        {
            catalogIndex = _selectedIndex;
            cell         = _preview?.Cell     ?? default;
            offset       = _preview?.Offset   ?? Vector3.zero;
            // Without a preview, the tool's pending rotation is reported so the caller still sees
            // the R presses.
            rotation     = _preview?.Rotation ?? _rotation;
            facing       = _preview?.Facing   ?? Vector3.zero;
            valid        = _hasPreview && _previewValid;
            return _hasPreview && _preview != null;
        }

        /// <summary>The object that placing with current inputs would produce + whether it
        /// fits; the same object the preview renders and the click places.</summary>
        private bool TryBuildCandidate(int floorY, out PlacedObject obj, out bool valid)
        {
            obj   = null;
            valid = false;
            PlaceableObjectDef def = Context.Catalog?.Get(_selectedIndex);
            if (def == null)
                return false;
            if (def.surface != PlacementSurface.Wall)
                return TryBuildGridCandidate(def, floorY, out obj, out valid);
            return TryBuildWallCandidate(def, floorY, out obj, out valid);
        }

        private bool TryBuildGridCandidate(PlaceableObjectDef def, int floorY,
                                           out PlacedObject obj, out bool valid)
        {
            obj = null;
            valid = false;
            var plane = new Plane(Vector3.up, new Vector3(0f, floorY, 0f));
            if (!plane.Raycast(Context.PointerRay, out float entry))
                return false;

            Vector3 world = Context.PointerRay.GetPoint(entry);
            PlacedObjectSystem.EffectiveSize(def, _rotation, out int sizeX, out int sizeZ);
            // The footprint is centred on the pointer, e.g. a 2x3 object at (5.2, 7.9) gives a
            // corner of (4.2, 6.4) and snaps to cell (4, 6).
            float fx = world.x - sizeX * 0.5f; // footprint top-left, floorplan units
            float fz = world.z - sizeZ * 0.5f;
            var cell = new Vector3Int(Mathf.RoundToInt(fx), floorY, Mathf.RoundToInt(fz));

            bool free    = FreePlacement();
            // Only free placement keeps the fractional remainder as an offset; snapped objects sit
            // exactly on the cell.
            Vector3 off  = free ? new Vector3(fx - cell.x, 0f, fz - cell.z) : Vector3.zero;
            obj = new PlacedObject(_selectedIndex, cell, _rotation, off, free);
            valid = GridValid(def, cell, off, free);
            return true;
        }

        private bool GridValid(PlaceableObjectDef def, Vector3Int cell, Vector3 offset, bool free)
        {
            // Clipping allowed: placement region, containment, collisions all skipped.
            if (Context.PlacedObjects.AllowClipping)
                return true;

            // Never stack an identical object, regardless of position, snapping or shift.
            if (Context.PlacedObjects.WouldStackDuplicate(def, _selectedIndex, cell, _rotation, offset))
                return false;

            // Room placeholders must sit entirely inside a room's interior.
            if (def.surface == PlacementSurface.Room)
                return AllFootprintInsideRoom(def, cell);

            // Free placement skips region, wall, upper-floor and collision checks; only the
            // duplicate and room rules still apply.
            if (free)
                return true;
            if (!RegionAllows(def, cell))
                return false;
            // Never on a wall line — on or half-under it the object straddles the wall
            // instead of standing flush against it.
            if (IntersectsWall(def, cell))
                return false;
            if (!HasCutFloorAbove(def, cell))
                return false;
            // Objects marked as able to overlap bypass the occupancy check but not the earlier
            // rules.
            return def.canOverlap || Context.PlacedObjects.IsFree(def, cell, _rotation);
        }

        private bool TryBuildWallCandidate(PlaceableObjectDef def, int floorY,
                                           out PlacedObject obj, out bool valid)
        {
            obj = null;
            valid = false;
            var plane = new Plane(Vector3.up, new Vector3(0f, floorY, 0f));
            if (!plane.Raycast(Context.PointerRay, out float entry))
                return false;

            Vector3 hit = Context.PointerRay.GetPoint(entry);
            WallNodeConnection conn = Context.Walls.FindNearestConnection(hit, Context.PickDistance);
            if (conn == null)
                return false;

            Vector3 a = conn.NodeA.Position;
            Vector3 dir = conn.NodeB.Position - a;
            float length = dir.magnitude;
            // A zero-length wall has no direction, and dividing by its length would produce NaN.
            if (length < Mathf.Epsilon)
                return false;
            dir /= length;

            float half      = def.wallWidth * 0.5f;
            float edgeInset = half + WallEndMargin; // object must stay this far off the joint
            // Without Shift the object's edges snap to whole metres along the wall; unless
            // clipping is allowed it stays clear of the wall ends.
            bool clipping = Context.PlacedObjects.AllowClipping;
            float along = Vector3.Dot(hit - a, dir);
            // Snapping rounds the object's left edge to a whole metre, e.g. width 1.5 with along
            // 3.4 gives edge 3 and centre 3.75.
            if (!FreePlacement())
                along = Mathf.Round(along - half) + half;
            if (!clipping)
                along = Mathf.Clamp(along, edgeInset, length - edgeInset);

            Vector3 center = a + dir * along;
            center.y = floorY;

            Vector3 facing = WallFacing(center, dir, floorY);
            // Wall objects keep their exact centre by storing the offset from the rounded cell,
            // and use rotation 0 because facing carries their orientation.
            var cell = new Vector3Int(Mathf.RoundToInt(center.x), floorY, Mathf.RoundToInt(center.z));
            Vector3 off = new Vector3(center.x - cell.x, 0f, center.z - cell.z);
            obj = new PlacedObject(_selectedIndex, cell, 0, off, true, facing);
            valid = clipping || (length >= edgeInset * 2f && WallSpanClear(a, dir, floorY, along, half));
            return true;
        }

        /// <summary>Facing for the object: towards the side of the wall that is inside the
        /// building, or the wall's left-hand normal when both sides or neither side are.</summary>
        private Vector3 WallFacing(Vector3 center, Vector3 dir, int floorY)
        {
            Vector3 n = new Vector3(-dir.z, 0f, dir.x);
            // Sampling 0.3 m to each side tells which side of the wall is indoors.
            bool pos = IsInsideBuilding(center.x + n.x * 0.3f, center.z + n.z * 0.3f, floorY);
            bool neg = IsInsideBuilding(center.x - n.x * 0.3f, center.z - n.z * 0.3f, floorY);
            // When both sides or neither side are inside, the left-hand normal is used.
            return (neg && !pos) ? -n : n;
        }

        /// <summary>True when no wall object on this floor lies on the same wall line and
        /// overlaps the candidate span.</summary>
        private bool WallSpanClear(Vector3 a, Vector3 dir, int floorY, float along, float half)
        {
            var normal = new Vector2(-dir.z, dir.x);
            var tangent = new Vector2(dir.x, dir.z);

            foreach (PlacedObject obj in Context.PlacedObjects.Objects)
            {
                PlaceableObjectDef other = Context.Catalog?.Get(obj.CatalogIndex);
                if (other == null || other.surface != PlacementSurface.Wall)
                    continue;
                Vector3 p = obj.Position;
                // Other objects are matched to this floor by their rounded height.
                if (Mathf.RoundToInt(p.y) != floorY)
                    continue;
                var d = new Vector2(p.x - a.x, p.z - a.z);
                if (Mathf.Abs(Vector2.Dot(d, normal)) > WallLineTolerance)
                    continue;
                float otherAlong = Vector2.Dot(d, tangent);
                // Two spans overlap when their centres are closer than the sum of their
                // half-widths.
                if (Mathf.Abs(along - otherAlong) < half + other.wallWidth * 0.5f)
                    return false;
            }
            return true;
        }

        private static bool FreePlacement()
        {
            var keyboard = Keyboard.current;
            return keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (!_hasPreview || _preview == null)
                return;
            PlaceableObjectDef def = Context.Catalog?.Get(_selectedIndex);
            if (def == null)
                return;

            draw.Color = _previewValid ? style.Preview : style.Highlight;

            if (def.surface == PlacementSurface.Wall)
            {
                DrawWallPreview(draw, def);
                return;
            }

            Vector3 off = _preview.Offset;
            float reticleY = _preview.Cell.y + ReticleLift;
            foreach (Vector3Int cell in PlacedObjectSystem.FootprintCells(def, _preview.Cell, _rotation))
                DrawRect(draw, cell.x + off.x, cell.z + off.z, cell.x + 1f + off.x, cell.z + 1f + off.z, reticleY);

            PlacedObjectSystem.EffectiveSize(def, _rotation, out int sx, out int sz);
            Vector3 p = _preview.Position;
            draw.Sphere(new Vector3(p.x + sx * 0.5f, reticleY, p.z + sz * 0.5f), style.NodeRadius * 0.6f);
        }

        /// <summary>Wall preview is a line across the object's width at its mount
        /// height.</summary>
        private void DrawWallPreview(IShapeDrawer draw, PlaceableObjectDef def)
        {
            Vector3 dir = _preview.Facing;
            // The tangent is perpendicular to the facing, so the line runs along the wall across
            // the object's width.
            var tangent = new Vector3(dir.z, 0f, -dir.x) * (def.wallWidth * 0.5f);
            Vector3 mid = _preview.Position + Vector3.up * def.wallMountHeight;
            draw.Line(mid - tangent, mid + tangent);
        }

        private static void DrawRect(IShapeDrawer draw, float minX, float minZ, float maxX, float maxZ, float y)
        {
            var a = new Vector3(minX, y, minZ);
            var b = new Vector3(maxX, y, minZ);
            var c = new Vector3(maxX, y, maxZ);
            var d = new Vector3(minX, y, maxZ);
            draw.Line(a, b); draw.Line(b, c); draw.Line(c, d); draw.Line(d, a);
        }

        /// <summary>True when any wall line passes over the interior of the footprint
        /// rectangle — the object would straddle the wall instead of standing flush on one
        /// side (a wall that merely ends at a footprint edge doesn't count).</summary>
        private bool IntersectsWall(PlaceableObjectDef def, Vector3Int cell)
        {
            PlacedObjectSystem.EffectiveSize(def, _rotation, out int sx, out int sz);
            // The footprint is shrunk by the margin on every side, so a wall that only touches or
            // ends at an edge is not counted.
            float minX = cell.x + WallEndMargin, maxX = cell.x + sx - WallEndMargin;
            float minZ = cell.z + WallEndMargin, maxZ = cell.z + sz - WallEndMargin;
            // A footprint too small to shrink leaves an empty rectangle, which no wall can cross.
            if (maxX <= minX || maxZ <= minZ)
                return false;
            foreach (WallNodeConnection conn in Context.Walls.Connections)
            {
                // Only walls with both ends on this level are tested; sloped connections between
                // levels are skipped.
                if (conn.NodeA.Position.y != cell.y || conn.NodeB.Position.y != cell.y)
                    continue;
                if (SegmentIntersectsRect(conn.NodeA.Position.x, conn.NodeA.Position.z,
                                          conn.NodeB.Position.x, conn.NodeB.Position.z,
                                          minX, minZ, maxX, maxZ))
                    return true;
            }
            return false;
        }

        /// <summary>For objects taller than one story, every footprint cell on each level
        /// above must be inside the building and cut by a floor hole.</summary>
        private bool HasCutFloorAbove(PlaceableObjectDef def, Vector3Int cell)
        {
            int height = Mathf.Max(1, def.footprintHeight);
            if (height <= 1)
                return true; // no layers above the first story
            // Upper levels are floorSpacing apart, e.g. height 3 with spacing 4 at y = 0 checks y
            // = 4 and y = 8.
            int spacing = Mathf.Max(1, Context.FloorSpacing);
            FloorHoleSystem holes = Context.FloorHoles;
            for (int level = 1; level < height; level++)
            {
                int y = cell.y + level * spacing;
                foreach (Vector3Int c in PlacedObjectSystem.FootprintCells(def, cell, _rotation))
                {
                    float cx = c.x + 0.5f, cz = c.z + 0.5f;
                    bool occupied = IsInsideBuilding(cx, cz, y);
                    bool cut = holes != null && holes.ContainsAt(y, cx, cz);
                    if (!occupied || !cut)
                        return false;
                }
            }
            return true;
        }

        /// <summary>Liang-Barsky segment/rect intersection in the floorplan's XZ plane.</summary>
        private static bool SegmentIntersectsRect(float ax, float az, float bx, float bz,
                                                  float minX, float minZ, float maxX, float maxZ)
        {
            float dx = bx - ax, dz = bz - az;
            float t0 = 0f, t1 = 1f;
            // Each clip narrows the segment's parameter range against one rectangle side; an empty
            // range means no intersection.
            return ClipT(-dx, ax - minX, ref t0, ref t1) && ClipT(dx, maxX - ax, ref t0, ref t1) &&
                   ClipT(-dz, az - minZ, ref t0, ref t1) && ClipT(dz, maxZ - az, ref t0, ref t1) &&
                   t1 >= t0;
        }

        private static bool ClipT(float p, float q, ref float t0, ref float t1)
        {
            if (Mathf.Abs(p) < 1e-6f)
                return q >= 0f; // parallel: inside iff q is non-negative
            float r = q / p;
            // For p < 0 the segment enters across this side, so r can only raise t0; for p > 0 it
            // leaves, so r can only lower t1.
            if (p < 0f) { if (r > t1) return false; if (r > t0) t0 = r; }
            else        { if (r < t0) return false; if (r < t1) t1 = r; }
            return true;
        }

        /// <summary>True when every footprint cell satisfies the def's placement region,
        /// tested at the cell center against this floor's geometry.</summary>
        private bool RegionAllows(PlaceableObjectDef def, Vector3Int cell)
        {
            if (def.placementRegion == PlacementRegion.Both)
                return true;
            bool wantInside = def.placementRegion == PlacementRegion.Inside;
            foreach (Vector3Int c in PlacedObjectSystem.FootprintCells(def, cell, _rotation))
            {
                // Outside regions need every cell centre outside all rooms, so a footprint that is
                // only partly inside fails either way.
                if (IsInsideBuilding(c.x + 0.5f, c.z + 0.5f, c.y) != wantInside)
                    return false;
            }
            return true;
        }

        /// <summary>True when every footprint cell center lies inside a room's interior on
        /// that cell's level — the containment rule for room placeholders.</summary>
        private bool AllFootprintInsideRoom(PlaceableObjectDef def, Vector3Int cell)
        {
            foreach (Vector3Int c in PlacedObjectSystem.FootprintCells(def, cell, _rotation))
            {
                if (!IsInsideBuilding(c.x + 0.5f, c.z + 0.5f, c.y))
                    return false;
            }
            return true;
        }

        /// <summary>True when the floorplan point lies inside a room's interior on this
        /// floor.</summary>
        private bool IsInsideBuilding(float x, float z, int floorY)
        {
            RoomSystem rooms = Context.Rooms;
            return rooms != null && rooms.IsInsideInterior(x, z, floorY);
        }
    }
}
