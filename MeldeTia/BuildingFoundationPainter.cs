using System.Collections.Generic;
using MeldeTia.Terrain;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Paints a soft terrain pad under building footprints so the building sits on a
    /// clean ground tile instead of floating above a blender of grass and sand.
    ///
    /// The footprint is the union of every placed building's ground-floor wall lines,
    /// dilated by a margin, optionally rasterised per room polygon. Hit-testing uses a
    /// spatial hash so a few hundred segments stay cheap in the per-vertex layer pass.
    ///
    /// The recompute lives in LateUpdate (not in an event hook) because placement can
    /// run before this component's OnEnable, so an event subscription made there
    /// would miss the very first building.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Building Foundation Painter")]
    public class BuildingFoundationPainter : MonoBehaviour, ITerrainPaintOverlay
    {
        /// <summary>Building system whose layout drives the footprint.</summary>
        [Header("References (auto-found if empty)")]
        [SerializeField] private BuildToolController building;
        [SerializeField] private TerrainController terrain;

        /// <summary>Active terrain layer index painted under the footprint (0-based, non-empty slots).</summary>
        [Header("Paint")]
        [Tooltip("Active terrain layer index painted under the building footprint (0-based, non-empty slots).")]
        [SerializeField] private int layerIndex = 1;

        /// <summary>How far the painted pad extends beyond the walls / room edges, in metres.</summary>
        [Tooltip("How far the painted pad extends beyond the walls / room edges, in metres.")]
        [SerializeField] private float margin = 1f;

        /// <summary>Half-width of the painted strip centred on a wall, before the margin, in metres.</summary>
        [Tooltip("Half-width of the painted strip centred on a wall, before the margin, in metres.")]
        [SerializeField] private float wallHalfWidth = 0.4f;

        /// <summary>
        /// Per-building change signature from the last recompute; a building whose signature is
        /// unchanged is skipped without recomputing its bounds.
        /// </summary>
        private readonly Dictionary<Building, int> _sig = new Dictionary<Building, int>();
        /// <summary>
        /// Last painted world box per building, kept so the area it used to cover can be repainted
        /// after it moves, shrinks or is removed.
        /// </summary>
        private readonly Dictionary<Building, Vector4> _bounds = new Dictionary<Building, Vector4>();
        /// <summary>
        /// Reused each frame so removed buildings are not deleted from _sig while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Building> _removedScratch = new List<Building>();
        private Footprint _footprint;

        private void OnEnable()
        {
            if (building == null) building = FindFirstObjectByType<BuildToolController>();
            if (terrain == null) terrain = FindFirstObjectByType<TerrainController>();

            terrain?.RegisterPaintOverlay(this);
            // Clearing both maps makes every current building look new on the next LateUpdate, so
            // the footprint is rebuilt after re-enabling.
            _sig.Clear();
            _bounds.Clear();
        }

        private void OnDisable()
        {
            if (terrain != null)
            {
                terrain.UnregisterPaintOverlay(this);
                // Copied to a local before the refresh so the region painted last is the one
                // cleared, even though _footprint is nulled right after.
                var fp = _footprint;
                if (fp != null)
                    terrain.RefreshPaintRegion(fp.MinX, fp.MinZ, fp.MaxX, fp.MaxZ);
            }
            _footprint = null;
        }

        private void LateUpdate()
        {
            if (building == null || terrain == null)
                return;

            // Mid-placement the wall list is changing every pointer event and the ghost
            // doesn't yet establish the footprint - skip until the build commits.
            if (building.IsPlacingBuilding)
                return;

            var buildings = building.Buildings;

            // Starts inverted (min above max); if nothing with bounds changed, the
            // min-not-above-max test below skips the refresh.
            float minX = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxZ = float.MinValue;
            bool changed = false;

            _removedScratch.Clear();
            foreach (var kv in _sig)
            {
                // Reference identity, not Equals, decides whether a tracked building still exists.
                if (!Contains(buildings, kv.Key)) _removedScratch.Add(kv.Key);
            }
            foreach (var b in _removedScratch)
            {
                // The old box of a removed building joins the dirty region so its pad gets painted
                // over.
                if (_bounds.TryGetValue(b, out var old)) Accumulate(old, ref minX, ref minZ, ref maxX, ref maxZ);
                _sig.Remove(b);
                _bounds.Remove(b);
                changed = true;
            }

            for (var i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                var sig = SignatureFor(b);
                if (_sig.TryGetValue(b, out var prev) && prev == sig)
                    continue;

                var now = WorldBounds(b);
                // Both the previous and the new box are dirtied, covering the area a building left
                // and the area it now occupies.
                if (_bounds.TryGetValue(b, out var before))
                    Accumulate(before, ref minX, ref minZ, ref maxX, ref maxZ);
                Accumulate(now, ref minX, ref minZ, ref maxX, ref maxZ);
                _sig[b] = sig;
                _bounds[b] = now;
                changed = true;
            }

            if (!changed)
                return;

            // The footprint is rebuilt from all buildings, not just the changed ones, because it
            // is one shared structure; only the refreshed region is limited.
            _footprint = BuildFootprint();

            if (minX <= maxX)
                terrain.RefreshPaintRegion(minX, minZ, maxX, maxZ);
        }

        /// <summary>
        /// A change in wall geometry revision, room revision, origin or yaw changes the hash. Hash
        /// collisions can hide a change, leaving stale paint until the next edit.
        /// </summary>
        private static int SignatureFor(Building b)
        {
            var walls = b.Walls;
            var rooms = b.Rooms;
            int sig = 17;
            sig = sig * 31 + (walls != null ? walls.GeometryRevision : 0);
            sig = sig * 31 + (rooms != null ? rooms.Revision : 0);
            sig = sig * 31 + b.Origin.GetHashCode();
            sig = sig * 31 + b.Yaw.GetHashCode();
            return sig;
        }

        /// <summary>
        /// World-space AABB of a building's footprint with the wall half-width and
        /// margin folded in, or an inverted box (minX > maxX) when there are no walls.
        /// </summary>
        private Vector4 WorldBounds(Building b)
        {
            float x0 = float.MaxValue, z0 = float.MaxValue;
            float x1 = float.MinValue, z1 = float.MinValue;

            var connections = b.Walls != null ? b.Walls.Connections : null;
            if (connections != null)
            {
                for (var i = 0; i < connections.Count; i++)
                {
                    var a = b.LocalToWorld(connections[i].NodeA.Position);
                    var c = b.LocalToWorld(connections[i].NodeB.Position);
                    x0 = Mathf.Min(x0, a.x, c.x);
                    x1 = Mathf.Max(x1, a.x, c.x);
                    z0 = Mathf.Min(z0, a.z, c.z);
                    z1 = Mathf.Max(z1, a.z, c.z);
                }
            }

            // No walls: returns (0,0,-1,-1), which Accumulate ignores because z is below x.
            if (x0 > x1)
                return new Vector4(0f, 0f, -1f, -1f);

            // The pad extends wallHalfWidth + margin past the wall lines, e.g. 0.4 + 1 = 1.4 m
            // with the defaults.
            var reach = wallHalfWidth + margin;
            return new Vector4(x0 - reach, z0 - reach, x1 + reach, z1 + reach);
        }

        private static void Accumulate(Vector4 box, ref float minX, ref float minZ, ref float maxX, ref float maxZ)
        {
            // Inverted boxes (buildings without walls) add nothing to the region.
            if (box.z < box.x) return;
            if (box.x < minX) minX = box.x;
            if (box.y < minZ) minZ = box.y;
            if (box.z > maxX) maxX = box.z;
            if (box.w > maxZ) maxZ = box.w;
        }

        private static bool Contains(IReadOnlyList<Building> buildings, Building b)
        {
            for (var i = 0; i < buildings.Count; i++) if (ReferenceEquals(buildings[i], b)) return true;
            return false;
        }

        /// <summary>
        /// Unions ground-floor wall lines and (where present) ground-floor room
        /// polygons across every building into one spatial-hashed footprint. Only the
        /// rendered floor's level (CurrentLevel, re-rooted at CurrentFloorY) counts -
        /// upper floors are not the ground and must not paint a lot below.
        /// </summary>
        private Footprint BuildFootprint()
        {
            // Ground level in local node heights: rendered floor height minus level times spacing,
            // e.g. 9 - 3 * 3 = 0. Node heights are compared with exact float equality below.
            var floorY = building.CurrentFloorY - building.CurrentLevel * building.FloorSpacing;
            var buildings = building.Buildings;
            var segs = new List<float>();
            List<float[]> polys = null;
            float minX = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxZ = float.MinValue;

            for (var i = 0; i < buildings.Count; i++)
            {
                var b = buildings[i];
                var walls = b.Walls.Connections;
                for (var j = 0; j < walls.Count; j++)
                {
                    var conn = walls[j];
                    var la = conn.NodeA.Position;
                    var lb = conn.NodeB.Position;
                    // A wall counts only when its NodeA lies on the ground level; NodeB's height
                    // is not checked.
                    if (la.y != floorY)
                        continue;

                    Vector3 wa = b.LocalToWorld(la);
                    Vector3 wb = b.LocalToWorld(lb);
                    segs.Add(wa.x); segs.Add(wa.z);
                    segs.Add(wb.x); segs.Add(wb.z);
                    minX = Mathf.Min(minX, wa.x, wb.x);
                    maxX = Mathf.Max(maxX, wa.x, wb.x);
                    minZ = Mathf.Min(minZ, wa.z, wb.z);
                    maxZ = Mathf.Max(maxZ, wa.z, wb.z);
                }

                var rms = b.Rooms != null ? b.Rooms.Rooms : null;
                if (rms == null)
                    continue;
                for (var r = 0; r < rms.Count; r++)
                {
                    var loop = rms[r].Loop;
                    // Fewer than three points encloses no area. The floor is judged from the first
                    // loop point only.
                    if (loop.Count < 3 || loop[0].Position.y != floorY)
                        continue;

                    var flat = new float[loop.Count * 2];
                    for (var n = 0; n < loop.Count; n++)
                    {
                        Vector3 wp = b.LocalToWorld(loop[n].Position);
                        flat[n * 2] = wp.x;
                        flat[n * 2 + 1] = wp.z;
                    }
                    (polys ?? (polys = new List<float[]>())).Add(flat);
                }
            }

            // Room polygons alone never produce a footprint; at least one ground-floor wall is
            // required.
            if (segs.Count == 0)
                return null;

            var reach = wallHalfWidth + margin;
            // Negative layer indices are clamped to 0; values above 255 wrap when cast to byte.
            return new Footprint(segs.ToArray(), polys?.ToArray(), reach, (byte)Mathf.Max(0, layerIndex),
                minX - reach, minZ - reach, maxX + reach, maxZ + reach);
        }

        /// <inheritdoc/>
        public bool TryGetPaint(float worldX, float worldZ, out byte layer, out byte weight)
        {
            // Read into a local once, so a single query uses one footprint even if LateUpdate
            // swaps it.
            var fp = _footprint;
            if (fp != null && fp.Contains(worldX, worldZ))
            {
                layer = fp.Layer;
                // Inside the pad the weight is always full; there is no falloff toward the edge.
                weight = byte.MaxValue;
                return true;
            }

            layer = 0;
            weight = 0;
            return false;
        }

        /// <summary>
        /// Immutable query structure: wall strips as segments in spatial-hash bins, room
        /// polygons in their own bins. Buildings only change on rare edits, so the O(n)
        /// construction is amortised by the LateUpdate signature gate.
        /// </summary>
        private sealed class Footprint
        {
            private readonly float[] _segs;              // x0,z0,x1,z1 per segment
            private readonly float[][] _polys;           // flat x,z pairs per room
            private readonly float _reach;
            private readonly float _binSize;
            private readonly Dictionary<long, List<int>> _segBins = new Dictionary<long, List<int>>();
            private readonly Dictionary<long, List<int>> _polyBins = new Dictionary<long, List<int>>();

            public readonly byte Layer;
            public readonly float MinX, MinZ, MaxX, MaxZ;

            public Footprint(float[] segs, float[][] polys, float reach, byte layer,
                float minX, float minZ, float maxX, float maxZ)
            {
                _segs = segs;
                _polys = polys;
                _reach = reach;
                Layer = layer;
                MinX = minX; MinZ = minZ; MaxX = maxX; MaxZ = maxZ;

                // Expand the bin size with the strip reach so each entry spans fewer bins.
                _binSize = Mathf.Max(4f, reach * 2f);
                // Entries are stored by their start offset into _segs, a multiple of 4, not by
                // segment number.
                for (var s = 0; s + 3 < segs.Length; s += 4)
                {
                    // Each segment box is grown by reach so every bin a point within reach could
                    // fall in lists that segment.
                    AddToBins(_segBins, s,
                        Mathf.Min(segs[s], segs[s + 2]) - reach, Mathf.Min(segs[s + 1], segs[s + 3]) - reach,
                        Mathf.Max(segs[s], segs[s + 2]) + reach, Mathf.Max(segs[s + 1], segs[s + 3]) + reach);
                }
                if (polys != null)
                {
                    for (var p = 0; p < polys.Length; p++)
                    {
                        var pm = polys[p];
                        float pminX = float.MaxValue, pminZ = float.MaxValue;
                        float pmaxX = float.MinValue, pmaxZ = float.MinValue;
                        for (var n = 0; n < pm.Length; n += 2)
                        {
                            pminX = Mathf.Min(pminX, pm[n]); pmaxX = Mathf.Max(pmaxX, pm[n]);
                            pminZ = Mathf.Min(pminZ, pm[n + 1]); pmaxZ = Mathf.Max(pmaxZ, pm[n + 1]);
                        }
                        // Room polygons are not grown by reach; they only cover their own
                        // interior.
                        AddToBins(_polyBins, p, pminX, pminZ, pmaxX, pmaxZ);
                    }
                }
            }

            private void AddToBins(Dictionary<long, List<int>> bins, int index,
                float minX, float minZ, float maxX, float maxZ)
            {
                var x0 = Mathf.FloorToInt(minX / _binSize);
                var x1 = Mathf.FloorToInt(maxX / _binSize);
                var z0 = Mathf.FloorToInt(minZ / _binSize);
                var z1 = Mathf.FloorToInt(maxZ / _binSize);
                for (var bz = z0; bz <= z1; bz++)
                for (var bx = x0; bx <= x1; bx++)
                {
                    // The bin X goes in the high 32 bits and the bin Z in the low 32, cast through
                    // uint so negative Z does not sign-extend over X.
                    var key = ((long)bx << 32) ^ (uint)bz;
                    if (!bins.TryGetValue(key, out var list))
                        bins[key] = list = new List<int>();
                    list.Add(index);
                }
            }

            public bool Contains(float x, float z)
            {
                // Quick rejection against the overall footprint box before any bin lookup.
                if (x < MinX || x > MaxX || z < MinZ || z > MaxZ)
                    return false;

                // Only the point's own bin is checked; this relies on entries being binned over
                // their whole reach-expanded box.
                var key = ((long)Mathf.FloorToInt(x / _binSize) << 32) ^ (uint)Mathf.FloorToInt(z / _binSize);

                if (_segBins.TryGetValue(key, out var segList))
                {
                    foreach (var s in segList)
                    {
                        if (DistanceToSegment(x, z, _segs[s], _segs[s + 1], _segs[s + 2], _segs[s + 3]) <= _reach)
                            return true;
                    }
                }

                if (_polyBins.TryGetValue(key, out var polyList))
                {
                    foreach (var p in polyList)
                    {
                        if (PolyContains(_polys[p], x, z))
                            return true;
                    }
                }

                return false;
            }

            private static float DistanceToSegment(float px, float pz, float ax, float az, float bx, float bz)
            {
                float dx = bx - ax, dz = bz - az;
                float lenSq = dx * dx + dz * dz;
                // Degenerate segments, shorter than about 0.001 m, fall back to distance from the
                // start point.
                float t = lenSq > 1e-6f ? Mathf.Clamp01(((px - ax) * dx + (pz - az) * dz) / lenSq) : 0f;
                float cx = ax + dx * t - px, cz = az + dz * t - pz;
                return Mathf.Sqrt(cx * cx + cz * cz);
            }

            private static bool PolyContains(float[] poly, float x, float z)
            {
                bool inside = false;
                var count = poly.Length / 2;
                for (int i = 0, j = count - 1; i < count; j = i++)
                {
                    float xi = poly[i * 2], zi = poly[i * 2 + 1];
                    float xj = poly[j * 2], zj = poly[j * 2 + 1];
                    // Even-odd ray crossing. The first test guarantees zj != zi, so the division
                    // is safe.
                    if ((zi > z) != (zj > z) && x < (xj - xi) * (z - zi) / (zj - zi) + xi)
                        inside = !inside;
                }
                return inside;
            }
        }
    }
}
