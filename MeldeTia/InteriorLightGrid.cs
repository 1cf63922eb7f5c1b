/*
 * Rasterises buildings into a CPU-side stack of RGBA floor slices that mirror a Texture2DArray,
 * and copies them to the GPU when asked. Build allocates the texture and one Color array per
 * slice. Rasterize or RasterizeBuilding then paints rooms, window pools, light carried through
 * holes, fixture light and hole openness, in that order. ClearRegion wipes an area, and Upload
 * copies every slice to the texture. Each building's frame matrix maps its local XZ to world XZ,
 * and texels are indexed in world space from the settings origin at texelsPerCell texels per world
 * unit. Scratch state shared by the passes (_slice, _wallSegs, _poolWalls) is rebuilt before each
 * painting step, so these calls must not interleave.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// The interior's light map: a stack of 2D bitmaps, one per horizontal floor slice at
    /// integer floor spacing. Each texel holds the additive light (fixtures + window daylight)
    /// reaching that point; the alpha is set to 1 where the floor above is opened by a hole.
    /// </summary>
    public class InteriorLightGrid
    {
        /// <summary>
        /// One building's geometry for a rasterising pass. Frame takes the building's local XZ
        /// (local y is ignored) to world XZ. Room loops, hole outlines and light positions are read
        /// in local coordinates and converted through it.
        /// </summary>
        public struct LightBuildInput
        {
            public Matrix4x4 Frame;
            public IReadOnlyList<Room> Rooms;
            public IReadOnlyList<WallOpening> DaylightOpenings;
            public IReadOnlyList<LightSource> Lights;
            public IReadOnlyList<WallNodeConnection> Walls;
            /// <summary>
            /// Per-wall ranges where light passes through, with x as start and y as end on the
            /// wall's 0..1 parameter from NodeA to NodeB. A wall with no entry blocks light along
            /// its whole length.
            /// </summary>
            public IReadOnlyDictionary<WallNodeConnection, List<Vector2>> LightGaps;
            public IReadOnlyList<FloorHole> FloorHoles;
        }

        static readonly int FloorId = Shader.PropertyToID("_InteriorGridFloor");
        static readonly int NormalPushId = Shader.PropertyToID("_InteriorGridNormalPush");

        /// <summary>
        /// Walls at the floor height currently being painted, in world coordinates.
        /// BuildWallSegments refills it before each slice or light level.
        /// </summary>
        readonly List<WallSeg> _wallSegs = new List<WallSeg>();
        /// <summary>
        /// The subset of _wallSegs whose bounds overlap the pool being splatted. It is refilled on
        /// each SplatPool call, so the per-texel occlusion test checks only nearby walls.
        /// </summary>
        readonly List<WallSeg> _poolWalls = new List<WallSeg>();

        /// <summary>
        /// White with zero alpha: the value every texel gets from Build, Rasterize and ClearRegion.
        /// The later passes keep alpha at 0 or at its existing value, so only StampOpenness sets it
        /// to 1.
        /// </summary>
        static readonly Color Outdoor = new Color(1f, 1f, 1f, 0f);

        InteriorLightSettings _settings;
        Texture2DArray _texture;
        /// <summary>
        /// One Color array per texture slice, row-major with index row * TextureWidth + column.
        /// They are edited on the CPU and reach the GPU only through Upload.
        /// </summary>
        Color[][] _slices;
        /// <summary>
        /// The slice that FillRoom and SplatPool write into; callers point it at the right entry of
        /// _slices first.
        /// </summary>
        Color[] _slice;
        Matrix4x4 _frame = Matrix4x4.identity;
        /// <summary>
        /// Cached inverse of _frame, so ToLocal can map every texel centre back to building space
        /// without inverting the matrix per texel.
        /// </summary>
        Matrix4x4 _inv = Matrix4x4.identity;

        /// <summary>
        /// Must run before any ToWorld or ToLocal call for a building; RasterizeBuilding sets it
        /// once per input.
        /// </summary>
        void SetFrame(Matrix4x4 frame)
        {
            _frame = frame;
            _inv = frame.inverse;
        }

        Vector2 ToWorld(float x, float z)
        {
            // Points are placed on the y = 0 plane, and only the resulting x and z are kept as the
            // 2D result.
            var p = _frame.MultiplyPoint3x4(new Vector3(x, 0f, z));
            return new Vector2(p.x, p.z);
        }

        Vector2 ToLocal(float x, float z)
        {
            var p = _inv.MultiplyPoint3x4(new Vector3(x, 0f, z));
            return new Vector2(p.x, p.z);
        }

        /// <summary>
        /// Call before any rasterising: every other entry point returns early while _texture is
        /// null.
        /// </summary>
        public void Build(InteriorLightSettings settings)
        {
            // A rebuild releases the texture of the last Build before making its own.
            Dispose();
            _settings = settings;
            // Every later pass indexes slices with the current TextureWidth and TextureHeight, so
            // these settings must keep the sizes used here until the next Build.
            var w = settings.TextureWidth;
            var h = settings.TextureHeight;
            // A floorCount of zero or less still gives one slice.
            var n = Mathf.Max(1, settings.floorCount);
            // Half-float RGBA with no mipmaps. The final true marks the data as linear, so colours
            // are not sRGB-converted when sampled.
            _texture = new Texture2DArray(w, h, n, TextureFormat.RGBAHalf, false, true);
            _texture.name = "InteriorLightGrid";
            _texture.wrapMode = TextureWrapMode.Clamp;
            _texture.filterMode = FilterMode.Bilinear;
            _slices = new Color[n][];
            for (var j = 0; j < n; j++)
            {
                _slices[j] = new Color[w * h];
                // Every slice starts as Outdoor and is uploaded straight away, so the texture
                // holds valid data before the first Upload.
                for (var i = 0; i < _slices[j].Length; i++) _slices[j][i] = Outdoor;
                _texture.SetPixels(_slices[j], j);
            }

            _texture.Apply(false);
        }

        /// <summary>
        /// Resets every slice to outdoor, then rasterises each given building into the slices
        /// (rooms + windows + floor-hole transmission + lights + hole openness).
        /// </summary>
        public void Rasterize(IReadOnlyList<LightBuildInput> inputs, float daylightIntensity,
            Color daylightColor, int groundY, int floorSpacing)
        {
            if (_texture == null) return;
            // Resetting every slice first means a building missing from inputs leaves no stale
            // light. Nothing here uploads, so call Upload afterwards.
            for (var j = 0; j < _slices.Length; j++)
            {
                var s = _slices[j];
                for (var i = 0; i < s.Length; i++) s[i] = Outdoor;
            }

            // A null list leaves the whole grid outdoor.
            if (inputs == null) return;
            foreach (var input in inputs)
                RasterizeBuilding(input, daylightIntensity, daylightColor, groundY, floorSpacing);
        }

        /// <summary>Stains one building's footprint in every slice.</summary>
        public void RasterizeBuilding(LightBuildInput input, float daylightIntensity,
            Color daylightColor, int groundY, int floorSpacing)
        {
            if (_texture == null) return;
            // This matches _slices.Length, since both come from the same count in Build.
            var slices = _texture.depth;
            // Guards the divisions below; a spacing of zero or less counts as 1.
            var spacing = Mathf.Max(1, floorSpacing);
            SetFrame(input.Frame);
            for (var j = 0; j < slices; j++)
            {
                _slice = _slices[j];
                // Slice j covers floor height groundY + j * spacing. For example, with groundY 0
                // and spacing 3, slice 2 takes walls whose two nodes both sit at y 6. These walls
                // serve SplatWindows; FillRoom ignores them.
                BuildWallSegments(input.Walls, input.LightGaps, groundY + j * spacing);
                if (input.Rooms != null)
                    foreach (var room in input.Rooms)
                    {
                        if (room.Loop.Count < 3) continue;
                        // A room belongs to the slice nearest the height of its first loop node.
                        // With groundY 0 and spacing 3, a node at y 7 gives 2.33, which rounds to
                        // slice 2. Rooms whose height falls outside the slice range are never
                        // painted.
                        if (Mathf.RoundToInt((room.Loop[0].Position.y - groundY) / (float)spacing) != j)
                            continue;
                        // FillRoom overwrites texels, so rooms are painted first and window and
                        // fixture light are added on top.
                        FillRoom(room);
                    }

                SplatWindows(input.DaylightOpenings, daylightIntensity, daylightColor, j, groundY, spacing);
            }

            // A hole is a straight shaft: light from one floor level crosses it to the next.
            ProjectHolesPass(_slices, input.FloorHoles, groundY, spacing);

            SplatLightsVertical(input, groundY, spacing);
            // Openness goes last. The earlier passes keep each texel's alpha, while FillRoom and
            // Outdoor would reset it to 0.
            MarkFloorHoleOpenness(input.FloorHoles, groundY, spacing);
        }

        /// <summary>
        /// Wipes the texels in a world XZ region (in every slice) back to outdoor,
        /// leaving the rest of the texture untouched.
        /// </summary>
        public void ClearRegion(float minX, float minZ, float maxX, float maxZ)
        {
            if (_texture == null) return;
            var ppc = Mathf.Max(1, _settings.texelsPerCell);
            var ox = _settings.worldOrigin.x;
            var oz = _settings.worldOrigin.y;
            var w = _settings.TextureWidth;
            var h = _settings.TextureHeight;
            // The texel range is the floor of the min edge to the ceiling of the max edge, clamped
            // to the texture, so partly covered border texels are cleared too. With ppc 4, origin
            // 0, minX 1.1 and maxX 2.3, columns 4 through 9 are cleared.
            var i0 = Mathf.Max(0, Mathf.FloorToInt((minX - ox) * ppc));
            var i1 = Mathf.Min(w - 1, Mathf.CeilToInt((maxX - ox) * ppc));
            var j0 = Mathf.Max(0, Mathf.FloorToInt((minZ - oz) * ppc));
            var j1 = Mathf.Min(h - 1, Mathf.CeilToInt((maxZ - oz) * ppc));
            // A rectangle lying wholly off the texture gives an empty range.
            if (i0 > i1 || j0 > j1) return;
            for (var s = 0; s < _slices.Length; s++)
            {
                var slice = _slices[s];
                for (var jj = j0; jj <= j1; jj++)
                for (var ii = i0; ii <= i1; ii++)
                    slice[jj * w + ii] = Outdoor;
            }
        }

        public void Upload()
        {
            // Skipped before Build and after Dispose. The texture is applied without building
            // mipmaps.
            if (_texture != null) UploadAll(_slices);
        }

        void UploadAll(Color[][] source)
        {
            for (var j = 0; j < source.Length; j++)
                _texture.SetPixels(source[j], j);
            _texture.Apply(false);
        }

        /// <summary>
        /// Projects each slab opening's source-side light onto the opposite face of that
        /// slab. Sweeping top-down then bottom-up lets light travel any number of floors.
        /// </summary>
        void ProjectHolesPass(Color[][] target, IReadOnlyList<FloorHole> floorHoles, int groundY, int spacing)
        {
            // Skipped when transmission is zero or less, or when there are no holes.
            if (_settings.floorHoleTransmission <= 0f || floorHoles == null) return;
            // Top-down sweep: a hole on floor level j copies slice j's light, scaled by the
            // transmission, into slice j-1 below it. Slice j-1 is updated before its own holes are
            // handled, so light can fall several floors, weakening each time. With transmission
            // 0.5, a value of 0.8 becomes 0.4 one floor down and 0.2 two floors down.
            for (var j = target.Length - 1; j >= 1; j--)
            {
                var levelY = groundY + j * spacing;
                foreach (var hole in floorHoles)
                    if (hole.FloorY == levelY)
                        ProjectThroughHole(hole, target[j], target[j - 1]);
            }

            // Bottom-up sweep doing the same upward. Projection keeps the brighter of the two
            // values instead of adding, so with a transmission of at most 1, light sent down and
            // back up is scaled twice and never brightens its source slice.
            for (var j = 1; j < target.Length; j++)
            {
                var levelY = groundY + j * spacing;
                foreach (var hole in floorHoles)
                    if (hole.FloorY == levelY)
                        ProjectThroughHole(hole, target[j - 1], target[j]);
            }
        }

        /// <summary>
        /// A wall segment in world XZ: endpoints a and b, plus optional light gaps on the a-to-b
        /// parameter.
        /// </summary>
        struct WallSeg
        {
            public float ax, az, bx, bz;
            public List<Vector2> gaps;
        }

        /// <summary>
        /// The floor-level wall segments in world coords (with doorway gaps), rebuilt per
        /// slice into a reusable list.
        /// </summary>
        void BuildWallSegments(IReadOnlyList<WallNodeConnection> walls,
            IReadOnlyDictionary<WallNodeConnection, List<Vector2>> lightGaps, int floorY)
        {
            // Cleared even when walls are skipped, so a null wall list or wallsBlockLight off
            // leaves no occluders from an earlier slice.
            _wallSegs.Clear();
            if (walls == null || !_settings.wallsBlockLight) return;
            foreach (var w in walls)
            {
                // Only walls with both ends exactly at this floor height are kept; a wall whose
                // ends differ in height occludes on no slice.
                if (w.NodeA.Position.y != floorY || w.NodeB.Position.y != floorY) continue;
                List<Vector2> gaps = null;
                // A missing dictionary or entry leaves gaps null, which means the wall has no
                // openings.
                lightGaps?.TryGetValue(w, out gaps);
                var a = ToWorld(w.NodeA.Position.x, w.NodeA.Position.z);
                var b = ToWorld(w.NodeB.Position.x, w.NodeB.Position.z);
                _wallSegs.Add(new WallSeg { ax = a.x, az = a.y, bx = b.x, bz = b.y, gaps = gaps });
            }
        }

        void FillRoom(Room room)
        {
            var loop = room.Loop;
            var holes = room.Holes;
            float ox = _settings.worldOrigin.x, oz = _settings.worldOrigin.y;
            var ppc = Mathf.Max(1, _settings.texelsPerCell);
            var texel = 1f / ppc;
            int w = _settings.TextureWidth, h = _settings.TextureHeight;
            var band = Mathf.Max(0.0001f, _settings.leakBand);
            // The bounding box is taken in world space, because the frame can rotate the loop.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (var v in loop)
            {
                var p = ToWorld(v.Position.x, v.Position.z);
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }

            var i0 = Mathf.Max(0, Mathf.FloorToInt((minX - ox) * ppc));
            var i1 = Mathf.Min(w - 1, Mathf.CeilToInt((maxX - ox) * ppc));
            var j0 = Mathf.Max(0, Mathf.FloorToInt((minZ - oz) * ppc));
            var j1 = Mathf.Min(h - 1, Mathf.CeilToInt((maxZ - oz) * ppc));
            for (var j = j0; j <= j1; j++)
            {
                var wz = oz + (j + 0.5f) * texel;
                for (var i = i0; i <= i1; i++)
                {
                    var wx = ox + (i + 0.5f) * texel;
                    // Each texel centre is mapped back to local space, where containment and edge
                    // distances are evaluated.
                    var lp = ToLocal(wx, wz);
                    if (!RoomGeometry.ContainsPoint(loop, lp.x, lp.y)) continue;
                    // Texels inside an inner hole loop of the room are left unchanged.
                    if (InsideAnyHole(holes, lp.x, lp.y)) continue;
                    // The distance to the nearest edge of the outer loop or of any hole loop, in
                    // local units.
                    var dist = DistanceToLoop(loop, lp.x, lp.y);
                    foreach (var hole in holes) dist = Mathf.Min(dist, DistanceToLoop(hole, lp.x, lp.y));
                    // The colour ramps smoothly from edgeColor at an edge to darkColor at leakBand
                    // or farther. With leakBand 0.5, a texel 0.25 from a wall gets t =
                    // smoothstep(0.5) = 0.5, halfway between. leakBand is floored at 0.0001 so the
                    // division stays finite.
                    var t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / band));
                    var indoor = Color.Lerp(_settings.edgeColor, _settings.darkColor, t);
                    indoor.a = 0f;
                    // Overwrites instead of adding, so where rooms overlap on one slice, the later
                    // room's colour is kept.
                    _slice[j * w + i] = indoor;
                }
            }
        }

        /// <summary>Window daylight: a soft diffuse pool per window opening, on its height slice.</summary>
        void SplatWindows(IReadOnlyList<WallOpening> openings, float daylightIntensity,
            Color daylightColor, int slice, int groundY, int spacing)
        {
            if (openings == null) return;
            // Daylight intensity is clamped to 0..1 before it scales the setting, and the product
            // is clamped again. A strength of zero skips every window.
            var strength = Mathf.Clamp01(_settings.windowLightStrength * Mathf.Clamp01(daylightIntensity));
            if (strength <= 0f) return;
            var radius = Mathf.Max(0.0001f, _settings.windowLightRadius);
            foreach (var opening in openings)
            {
                // Windows are matched to slices by rounding their height offset over the spacing,
                // the same way rooms are.
                if (Mathf.RoundToInt((opening.Center.y - groundY) / spacing) != slice) continue;
                var c = ToWorld(opening.Center.x, opening.Center.z);
                // Uses the _wallSegs that RasterizeBuilding has just built for this slice, so
                // walls clip window pools.
                SplatPool(c.x, c.y, radius, daylightColor, strength);
            }
        }

        /// <summary>
        /// Stamps each fixture into its own floor slice (from the fixture's height) plus the
        /// slices above/below while light has a straight-down/up path through floor holes,
        /// as long as the vertical distance stays within the light's radius.
        /// </summary>
        void SplatLightsVertical(LightBuildInput input, int groundY, int spacing)
        {
            var lights = input.Lights;
            if (lights == null) return;
            var slicesN = _slices.Length;
            foreach (var light in lights)
            {
                // Lights with a radius of zero or less add nothing.
                if (light.Radius <= 0f) continue;
                var level = Mathf.RoundToInt((light.Position.y - groundY) / spacing);
                // A fixture whose level falls outside the slice range is skipped entirely,
                // including the floors above and below it.
                if (level < 0 || level >= slicesN) continue;
                var radius = Mathf.Max(0.0001f, light.Radius);
                var center = ToWorld(light.Position.x, light.Position.z);
                // lx and lz stay in local space, because hole outlines are tested in local space.
                var lx = light.Position.x;
                var lz = light.Position.z;
                SplatLightInto(input, level, center.x, center.y, radius, light.Color, 0f, groundY, spacing);
                // Going down, the floor between slices s and s+1 lies at level s+1, and that level
                // must have a hole containing the light's own XZ. The walk stops at the first
                // closed floor or once the vertical distance reaches the radius. With spacing 3
                // and radius 7, a light on level 2 lights level 1 at v 3 and level 0 at v 6; one
                // floor more would be at 9, beyond 7.
                for (var s = level - 1; s >= 0; s--)
                {
                    if (!HoleColumnOpen(input.FloorHoles, s + 1, groundY, spacing, lx, lz)) break;
                    var v = (level - s) * spacing;
                    if (v >= radius) break;
                    SplatLightInto(input, s, center.x, center.y, radius, light.Color, v, groundY, spacing);
                }
                // Going up, the floor between slices s-1 and s lies at level s, which is why s
                // itself is checked.
                for (var s = level + 1; s < slicesN; s++)
                {
                    if (!HoleColumnOpen(input.FloorHoles, s, groundY, spacing, lx, lz)) break;
                    var v = (s - level) * spacing;
                    if (v >= radius) break;
                    SplatLightInto(input, s, center.x, center.y, radius, light.Color, v, groundY, spacing);
                }
            }
        }

        void SplatLightInto(LightBuildInput input, int level, float cx, float cz, float radius,
            Color color, float vertical, int groundY, int spacing)
        {
            // Points _slice at this level and rebuilds its walls, because SplatLightsVertical
            // visits several levels and the shared lists hold one floor at a time.
            _slice = _slices[level];
            BuildWallSegments(input.Walls, input.LightGaps, groundY + level * spacing);
            SplatPool(cx, cz, radius, color, 1f, vertical);
        }

        static bool HoleColumnOpen(IReadOnlyList<FloorHole> holes, int level, int groundY, int spacing,
            float lx, float lz)
        {
            // No holes means every floor counts as closed.
            if (holes == null) return false;
            var floorY = groundY + level * spacing;
            foreach (var hole in holes)
            {
                // Outlines with fewer than three points never count as open.
                if (hole.FloorY != floorY || hole.Outline == null || hole.Outline.Count < 3) continue;
                if (OutlineContains(hole.Outline, lx, lz)) return true;
            }

            return false;
        }

        /// <summary>
        /// A soft diffuse pool clipped by wall segments: a texel loses its highlight where
        /// the centre->texel ray crosses a wall (door openings let it through). <paramref name="vertical"/>
        /// is the fixture's distance to that floor; falloff keys on sqrt(d²+v²), so stacked copies
        /// blend as one sphere.
        /// </summary>
        void SplatPool(float cx, float cz, float radius, Color light, float strength, float vertical = 0f)
        {
            // The horizontal radius of the sphere's cut at this vertical distance: radius 5 with
            // vertical 3 gives a disc of radius 4 on this slice. A vertical distance at or beyond
            // the radius paints nothing.
            var horiz2 = radius * radius - vertical * vertical;
            if (horiz2 <= 0f) return;
            var horiz = Mathf.Sqrt(horiz2);
            var v2 = vertical * vertical;
            float ox = _settings.worldOrigin.x, oz = _settings.worldOrigin.y;
            var ppc = Mathf.Max(1, _settings.texelsPerCell);
            var texel = 1f / ppc;
            int w = _settings.TextureWidth, h = _settings.TextureHeight;
            var i0 = Mathf.Max(0, Mathf.FloorToInt((cx - horiz - ox) * ppc));
            var i1 = Mathf.Min(w - 1, Mathf.CeilToInt((cx + horiz - ox) * ppc));
            var j0 = Mathf.Max(0, Mathf.FloorToInt((cz - horiz - oz) * ppc));
            var j1 = Mathf.Min(h - 1, Mathf.CeilToInt((cz + horiz - oz) * ppc));
            // Walls must already be built for this slice. They are filtered once here instead of
            // per texel.
            CollectPoolWalls(cx, cz, horiz);
            for (var j = j0; j <= j1; j++)
            {
                var wz = oz + (j + 0.5f) * texel;
                for (var i = i0; i <= i1; i++)
                {
                    var idx = j * w + i;
                    var px = _slice[idx];
                    // Texels already full white cannot gain anything, because AddLight clamps at
                    // 1. They therefore skip the distance and occlusion work.
                    if (px.r >= 0.999f && px.g >= 0.999f && px.b >= 0.999f) continue; // saturated
                    var wx = ox + (i + 0.5f) * texel;
                    // Full 3D distance: with vertical 3 and a texel 2 units away horizontally, hd
                    // = sqrt(4 + 9) ≈ 3.61.
                    var hd = Mathf.Sqrt((wx - cx) * (wx - cx) + (wz - cz) * (wz - cz) + v2);
                    if (hd >= radius) continue;
                    if (_poolWalls.Count > 0 && Occluded(cx, cz, wx, wz)) continue;
                    // The falloff is smoothstep(1 - hd / radius). For the texel above with radius
                    // 5, 1 - 0.72 = 0.28 gives about 0.19 before strength scales it.
                    var f = Mathf.SmoothStep(0f, 1f, 1f - hd / radius) * strength;
                    _slice[idx] = AddLight(px, light, f);
                }
            }
        }

        /// <summary>Filters segments to those whose box overlaps the pool, once per splat.</summary>
        void CollectPoolWalls(float cx, float cz, float radius)
        {
            _poolWalls.Clear();
            if (_wallSegs.Count == 0) return;
            var minX = cx - radius;
            var maxX = cx + radius;
            var minZ = cz - radius;
            var maxZ = cz + radius;
            foreach (var s in _wallSegs)
            {
                // Tests the segment's box against the pool's bounding square. A segment can pass
                // this test and still miss the disc, which only costs an extra crossing test.
                if (Mathf.Min(s.ax, s.bx) > maxX || Mathf.Max(s.ax, s.bx) < minX) continue;
                if (Mathf.Min(s.az, s.bz) > maxZ || Mathf.Max(s.az, s.bz) < minZ) continue;
                _poolWalls.Add(s);
            }
        }

        bool Occluded(float cx, float cz, float px, float pz)
        {
            foreach (var w in _poolWalls)
            {
                // The first crossing that falls outside every gap blocks the texel; crossings
                // inside a gap let light through.
                if (!SegmentsCross(cx, cz, px, pz, w.ax, w.az, w.bx, w.bz, out var u)) continue;
                if (CrossesOpening(w.gaps, u)) continue;
                return true;
            }

            return false;
        }

        static bool CrossesOpening(List<Vector2> gaps, float u)
        {
            if (gaps == null) return false;
            foreach (var gap in gaps)
                if (u >= gap.x && u <= gap.y) return true;
            return false;
        }

        /// <summary>
        /// Segment--segment intersection test; <paramref name="u"/> is the parametric
        /// position along the second segment.
        /// </summary>
        static bool SegmentsCross(float p0x, float p0z, float p1x, float p1z,
            float q0x, float q0z, float q1x, float q1z, out float u)
        {
            u = 0f;
            var rx = p1x - p0x;
            var rz = p1z - p0z;
            var sx = q1x - q0x;
            var sz = q1z - q0z;
            // The 2D cross product of the two directions. Near zero means the segments are
            // parallel or degenerate, and such walls never count as crossing.
            var den = rx * sz - rz * sx;
            if (Mathf.Abs(den) < 1e-6f) return false;
            // t is the position along the centre-to-texel segment; u is the position along the
            // wall.
            var t = ((q0x - p0x) * sz - (q0z - p0z) * sx) / den;
            u = ((q0x - p0x) * rz - (q0z - p0z) * rx) / den;
            // t must exceed 0.001, so a wall through the light's centre does not block it. It must
            // also stay below 1, so a wall exactly at the texel does not block it. u gets a small
            // tolerance, so a line hitting a wall's end still counts.
            return t > 0.001f && t < 1f && u >= -0.0001f && u <= 1.0001f;
        }

        void ProjectThroughHole(FloorHole hole, Color[] source, Color[] dest)
        {
            var outline = hole.Outline;
            if (outline == null || outline.Count < 3) return;
            float ox = _settings.worldOrigin.x, oz = _settings.worldOrigin.y;
            var ppc = Mathf.Max(1, _settings.texelsPerCell);
            var texel = 1f / ppc;
            int w = _settings.TextureWidth, h = _settings.TextureHeight;
            // Transmission scales the source colour; the destination texel's alpha is kept.
            var t = _settings.floorHoleTransmission;
            // Bounds of the hole's world-space footprint.
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (var v in outline)
            {
                var p = ToWorld(v.x, v.y);
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }

            var i0 = Mathf.Max(0, Mathf.FloorToInt((minX - ox) * ppc));
            var i1 = Mathf.Min(w - 1, Mathf.CeilToInt((maxX - ox) * ppc));
            var j0 = Mathf.Max(0, Mathf.FloorToInt((minZ - oz) * ppc));
            var j1 = Mathf.Min(h - 1, Mathf.CeilToInt((maxZ - oz) * ppc));
            for (var j = j0; j <= j1; j++)
            {
                var wz = oz + (j + 0.5f) * texel;
                for (var i = i0; i <= i1; i++)
                {
                    var wx = ox + (i + 0.5f) * texel;
                    var lp = ToLocal(wx, wz);
                    // The outline is tested in local space, matching the hole's local vertices.
                    if (!OutlineContains(outline, lp.x, lp.y)) continue;
                    var idx = j * w + i;
                    var light = source[idx];
                    var cur = dest[idx];
                    // Takes the max rather than the sum, so the repeated projections in
                    // ProjectHolesPass do not pile up light.
                    dest[idx] = new Color(
                        Mathf.Max(cur.r, light.r * t), Mathf.Max(cur.g, light.g * t),
                        Mathf.Max(cur.b, light.b * t), cur.a);
                }
            }
        }

        /// <summary>
        /// Flags every texel beneath a hole as open (alpha 1) in the slice below the hole's
        /// floor - the floor stops existing there.
        /// </summary>
        void MarkFloorHoleOpenness(IReadOnlyList<FloorHole> floorHoles, int groundY, int spacing)
        {
            if (floorHoles == null) return;
            // A hole whose FloorY equals level j opens the floor between slices j-1 and j, so the
            // slice below it is stamped. Holes at groundY (j = 0) or between levels mark nothing.
            for (var j = 1; j < _slices.Length; j++)
            {
                var levelY = groundY + j * spacing;
                foreach (var hole in floorHoles)
                    if (hole.FloorY == levelY)
                        StampOpenness(hole, _slices[j - 1]);
            }
        }

        void StampOpenness(FloorHole hole, Color[] slice)
        {
            var outline = hole.Outline;
            if (outline == null || outline.Count < 3) return;
            float ox = _settings.worldOrigin.x, oz = _settings.worldOrigin.y;
            var ppc = Mathf.Max(1, _settings.texelsPerCell);
            var texel = 1f / ppc;
            int w = _settings.TextureWidth, h = _settings.TextureHeight;
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (var v in outline)
            {
                var p = ToWorld(v.x, v.y);
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.y); maxZ = Mathf.Max(maxZ, p.y);
            }

            var i0 = Mathf.Max(0, Mathf.FloorToInt((minX - ox) * ppc));
            var i1 = Mathf.Min(w - 1, Mathf.CeilToInt((maxX - ox) * ppc));
            var j0 = Mathf.Max(0, Mathf.FloorToInt((minZ - oz) * ppc));
            var j1 = Mathf.Min(h - 1, Mathf.CeilToInt((maxZ - oz) * ppc));
            for (var j = j0; j <= j1; j++)
            {
                var wz = oz + (j + 0.5f) * texel;
                for (var i = i0; i <= i1; i++)
                {
                    var wx = ox + (i + 0.5f) * texel;
                    var lp = ToLocal(wx, wz);
                    if (!OutlineContains(outline, lp.x, lp.y)) continue;
                    var idx = j * w + i;
                    var c = slice[idx];
                    // Only alpha changes; the texel's light colour is kept.
                    c.a = 1f;
                    slice[idx] = c;
                }
            }
        }

        /// <summary>Ray-cast (even-odd) polygon containment in (x,z).</summary>
        static bool OutlineContains(IReadOnlyList<Vector2> outline, float x, float z)
        {
            var inside = false;
            // Even-odd test: each edge that straddles the horizontal line through z toggles inside
            // when its crossing lies right of x. The straddle check also keeps pj.y - pi.y nonzero
            // in the division.
            for (int i = 0, j = outline.Count - 1; i < outline.Count; j = i++)
            {
                var pi = outline[i];
                var pj = outline[j];
                if ((pi.y > z) != (pj.y > z) &&
                    x < (pj.x - pi.x) * (z - pi.y) / (pj.y - pi.y) + pi.x)
                    inside = !inside;
            }

            return inside;
        }

        static Color AddLight(Color cur, Color light, float f)
        {
            // Adds scaled light per channel and clamps at 1, so bright overlaps saturate. Alpha is
            // carried over.
            return new Color(
                Mathf.Min(1f, cur.r + light.r * f),
                Mathf.Min(1f, cur.g + light.g * f),
                Mathf.Min(1f, cur.b + light.b * f),
                cur.a);
        }

        static bool InsideAnyHole(IReadOnlyList<IReadOnlyList<WallNode>> holes, float x, float z)
        {
            foreach (var hole in holes)
                if (hole.Count >= 3 && RoomGeometry.ContainsPoint(hole, x, z)) return true;
            return false;
        }

        /// <summary>
        /// Includes the closing edge from the last node back to the first. Node positions are used
        /// as they are, so distances are in the room's local units.
        /// </summary>
        static float DistanceToLoop(IReadOnlyList<WallNode> loop, float x, float z)
        {
            var min = float.MaxValue;
            for (var i = 0; i < loop.Count; i++)
            {
                var a = (Vector3)loop[i].Position;
                var b = (Vector3)loop[(i + 1) % loop.Count].Position;
                min = Mathf.Min(min, DistanceToSegment(x, z, a.x, a.z, b.x, b.z));
            }

            return min;
        }

        static float DistanceToSegment(float px, float pz, float ax, float az, float bx, float bz)
        {
            var dx = bx - ax;
            var dz = bz - az;
            var len2 = dx * dx + dz * dz;
            // A zero-length segment projects onto its first point, giving the plain point
            // distance.
            var t = len2 > Mathf.Epsilon ? ((px - ax) * dx + (pz - az) * dz) / len2 : 0f;
            t = Mathf.Clamp01(t);
            var fx = ax + t * dx;
            var fz = az + t * dz;
            var ddx = px - fx;
            var ddz = pz - fz;
            return Mathf.Sqrt(ddx * ddx + ddz * ddz);
        }

        /// <summary>
        /// Null before Build and after Dispose.
        /// </summary>
        public Texture Texture => _texture;

        /// <summary>
        /// World origin plus the reciprocals of cellsX and cellsZ, each floored at 1 before
        /// inverting.
        /// </summary>
        public Vector4 Params => new Vector4(_settings.worldOrigin.x, _settings.worldOrigin.y,
            1f / Mathf.Max(1, _settings.cellsX), 1f / Mathf.Max(1, _settings.cellsZ));

        /// <summary>
        /// Sets the scene-wide floor mapping globals: base height, inverse floor spacing,
        /// slice count and floor bias, plus the normal push.
        /// </summary>
        public static void SetSharedFloorGlobals(int groundY, int floorSpacing, float groundLift,
            int sliceCount, float floorBias, float normalPush)
        {
            // Packs x = groundY + groundLift, y = 1 / spacing (spacing floored at 1), z = slice
            // count and w = floor bias. As shader globals, they apply to every material at once.
            Shader.SetGlobalVector(FloorId, new Vector4(
                groundY + groundLift, 1f / Mathf.Max(1, floorSpacing), sliceCount, floorBias));
            Shader.SetGlobalFloat(NormalPushId, normalPush);
        }

        public void Dispose()
        {
            // Destroys only the GPU texture; the CPU slices stay allocated until the next Build
            // replaces them.
            if (_texture != null) Object.Destroy(_texture);
            _texture = null;
        }
    }
}
