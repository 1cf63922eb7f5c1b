using System.Collections.Generic;
using MeldeTia.Terrain;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// The road's terrain paint. The footprint is recomputed from the network's splines after every
    /// settled change: one capsule per pair of adjacent centerline samples, widened by curb width and
    /// paint margin. Dead ends on square-end nodes get a square cap instead of a round one.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Path Paint Overlay")]
    [ExecuteAlways]
    public class PathPaintOverlay : MonoBehaviour, ITerrainPaintOverlay
    {
        [Header("References (auto-found if empty)")]
        [SerializeField] PathToolController paths;
        [SerializeField] TerrainController terrain;

        [Tooltip("Seconds the network must be unchanged before the paint is rebuilt — debounces " +
                 "dragging so it doesn't repaint and re-scatter grass every frame.")]
        [SerializeField] float settleSeconds = 0.2f;

        [Header("Amortised refresh (play mode)")]
        [Tooltip("At runtime, repaint a large refresh region this many tiles PER FRAME instead of all at once, " +
                 "so a long road doesn't cause a hitch. 0 = always all at once. (Edit mode is always all at once.)")]
        [SerializeField] int tilesPerFrame = 2;
        [Tooltip("Side length (metres) of each amortised paint tile.")]
        [SerializeField] float paintTileSize = 48f;

        // ── one-time settle / rebuild scheduling ─────────────────────────────────

        int _seenRevision = int.MinValue;
        int _builtRevision = int.MinValue;
        float _settleUntil;
        readonly Queue<Vector4> _pendingTiles = new Queue<Vector4>();

        // ── the footprint: precomputed capsules, queried per texel ───────────────

        Footprint _footprint;
        float _maxReach;

        void OnEnable()
        {
            if (paths == null) paths = FindFirstObjectByType<PathToolController>();
            if (terrain == null) terrain = FindFirstObjectByType<TerrainController>();
            terrain?.RegisterPaintOverlay(this);
            // Forces a rebuild after re-enable, since no built revision can match int.MinValue.
            _seenRevision = _builtRevision = int.MinValue;
        }

        void OnDisable()
        {
            if (terrain != null)
            {
                terrain.UnregisterPaintOverlay(this);
                // The old footprint's area is repainted after unregistering, so the road's paint
                // disappears from the terrain.
                var formerFootprint = _footprint;
                if (formerFootprint != null)
                    terrain.RefreshPaintRegion(formerFootprint.MinX, formerFootprint.MinZ, formerFootprint.MaxX, formerFootprint.MaxZ);
            }
            _footprint = null;
            _pendingTiles.Clear();     // stale tiles from a session that's gone
        }

        void LateUpdate()
        {
            if (paths == null || terrain == null) return;
            // Draining runs before the revision checks so queued tiles keep flowing even while an
            // edit is settling.
            DrainTiles();      // any in-flight amortised refresh finishes, settle or no settle

            var net = paths.Network;
            if (net == null) return;
            // Every new revision restarts the settle timer; the rebuild only happens once the
            // revision holds for settleSeconds.
            if (net.Revision != _seenRevision)
            {
                _seenRevision = net.Revision;
                // Uses real time, so the debounce also runs while game time is paused or scaled.
                _settleUntil = Time.realtimeSinceStartup + Mathf.Max(0f, settleSeconds);
                return;
            }
            if (_builtRevision == _seenRevision || Time.realtimeSinceStartup < _settleUntil) return;

            Rebuild(net);
            _builtRevision = _seenRevision;
        }

        // ── public API ───────────────────────────────────────────────────────────

        /// <summary>Rebuild the footprint and invalidate the changed region immediately.</summary>
        public void RefreshNow()
        {
            if (paths == null || terrain == null) return;
            var net = paths.Network;
            // Nothing has changed since the last paint, so no repaint is needed.
            if (net == null || net.Revision == _builtRevision) return;
            Rebuild(net);
            _seenRevision = _builtRevision = net.Revision;
            _settleUntil = 0f;          // a deliberate command must not inherit an old edit-settle wait
        }

        void Rebuild(PathNetwork net)
        {
            var formerFootprint = _footprint;
            float formerMaxReach = _maxReach;
            var newFootprint = BuildFootprint(net);
            _footprint = newFootprint;

            // Must run before _builtRevision is updated, since it asks for changes after the last
            // built revision.
            if (net.TryGetDirtyBounds(_builtRevision, out float minX, out float minZ, out float maxX, out float maxZ))
            {
                // We know WHERE the edits landed: the bounds of every change since this paint was built,
                // grown by the widest paint reach before or after them.
                float reach = Mathf.Max(_maxReach, formerMaxReach);
                EnqueueRefresh(minX - reach, minZ - reach, maxX + reach, maxZ + reach);
                return;
            }
            // No change log covers it — invalidate the union of the old and new footprints.
            minX = minZ = float.MaxValue; maxX = maxZ = float.MinValue;
            // Covering the old footprint too is what clears paint from removed roads.
            Union(formerFootprint, ref minX, ref minZ, ref maxX, ref maxZ);
            Union(newFootprint, ref minX, ref minZ, ref maxX, ref maxZ);
            // Both footprints null leaves the bounds inverted, so nothing is refreshed.
            if (minX <= maxX) EnqueueRefresh(minX, minZ, maxX, maxZ);
        }

        /// <summary>Queue (play mode) in tiles so a big update spreads over frames instead of hitching;
        /// edit mode repaints it all at once.</summary>
        void EnqueueRefresh(float minX, float minZ, float maxX, float maxZ)
        {
            if (maxX < minX || maxZ < minZ) return;
            if (!Application.isPlaying || tilesPerFrame <= 0 || paintTileSize <= 1f)
            {
                terrain.RefreshPaintRegion(minX, minZ, maxX, maxZ);
                return;
            }
            // E.g. a 100 x 30 m region with 48 m tiles gives 3 x 1 tiles, each 33.3 x 30 m; tiles
            // are spread evenly rather than fixed at 48 m.
            int cols = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / paintTileSize));
            int rows = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / paintTileSize));
            // A region that fits one tile is refreshed at once instead of waiting a frame.
            if (cols * rows <= 1) { terrain.RefreshPaintRegion(minX, minZ, maxX, maxZ); return; }
            float tw = (maxX - minX) / cols, th = (maxZ - minZ) / rows;
            for (int rz = 0; rz < rows; rz++)
                for (int rx = 0; rx < cols; rx++)
                {
                    float x0 = minX + rx * tw, z0 = minZ + rz * th;
                    _pendingTiles.Enqueue(new Vector4(x0, z0, x0 + tw, z0 + th));
                }
        }

        /// <summary>Repaint up to a FIXED number of tiles per frame — a constant amortised cost, so a big
        /// refresh spreads instead of hitching.</summary>
        void DrainTiles()
        {
            // At least one tile per frame, so a queue filled before tilesPerFrame was set to 0
            // still drains.
            int budget = Mathf.Max(1, tilesPerFrame);
            for (int i = 0; i < budget && _pendingTiles.Count > 0; i++)
            {
                var t = _pendingTiles.Dequeue();
                terrain.RefreshPaintRegion(t.x, t.y, t.z, t.w);
            }
        }

        static void Union(Footprint f, ref float minX, ref float minZ, ref float maxX, ref float maxZ)
        {
            if (f == null) return;
            if (f.MinX < minX) minX = f.MinX; if (f.MinZ < minZ) minZ = f.MinZ;
            if (f.MaxX > maxX) maxX = f.MaxX; if (f.MaxZ > maxZ) maxZ = f.MaxZ;
        }

        Footprint BuildFootprint(PathNetwork net)
        {
            // No segments means no footprint; Rebuild then refreshes only the former one.
            if (net.Segments.Count == 0) return null;
            var catalog = paths.Catalog;

            var samples = new List<PathSpline.Sample>();    // reused scratch
            var halfs = new List<float>();
            // One CAPSULE per pair of adjacent samples — a quad bridging consecutive discs — so no texel
            // between two samples can be missed.
            var segs = new List<float>();                   // per capsule: x0 z0 x1 z1 h0 h1 layer flags
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            void Expand(float cx, float cz, float c)
            {
                if (cx - c < minX) minX = cx - c;
                if (cz - c < minZ) minZ = cz - c;
                if (cx + c > maxX) maxX = cx + c;
                if (cz + c > maxZ) maxZ = cz + c;
            }
            // _maxReach is reset per build, so it reflects only the current network.
            _maxReach = 1f;     // a road always paints ≥1 m of reach
            // Per SEGMENT: a dead end on a square-end node gets a square cap instead of a round one.
            foreach (var s in net.Segments)
            {
                var type = catalog != null ? catalog.Get(s.TypeIndex) : null;
                if (type == null || !type.WantsPaint) continue;
                float extra = PathCrossSection.CurbWidth(type) + Mathf.Max(0f, type.paintMargin);
                float ha = 0.5f * PathFootprint.EffectiveWidth(s.A, type) + extra;
                float hb = 0.5f * PathFootprint.EffectiveWidth(s.B, type) + extra;
                // The layer index is stored as a float in the capsule array and cast back on
                // query.
                float layer = Mathf.Max(0, type.paintLayerIndex);
                // Square caps only apply at true dead ends; a square-end node joined to others
                // keeps round joints.
                bool sqA = s.A != null && s.A.SquareEnd && net.Degree(s.A) == 1;
                bool sqB = s.B != null && s.B.SquareEnd && net.Degree(s.B) == 1;
                PathSpline.Centerline(net, s, type, null, samples);
                int n = samples.Count;
                // A single sample has no pair to form a capsule.
                if (n < 2) continue;
                float total = samples[n - 1].Distance;
                halfs.Clear();
                for (int i = 0; i < n; i++)
                {
                    // A zero-length centreline uses u=0, i.e. node A's half-width throughout.
                    float u = total > 1e-4f ? samples[i].Distance / total : 0f;
                    // Smoothstep: u=0.5 gives 0.5, but u=0.25 gives about 0.156, so width changes
                    // slowly near both nodes.
                    float eased = u * u * (3f - 2f * u); // width eases between the two node widths, not a linear blend
                    float hv = Mathf.Lerp(ha, hb, eased);
                    halfs.Add(hv);
                    if (hv > _maxReach) _maxReach = hv;
                }
                for (int i = 0; i < n - 1; i++)
                {
                    var a = samples[i].Position;
                    var b = samples[i + 1].Position;
                    float h0 = halfs[i], h1 = halfs[i + 1];
                    // The larger half-width bounds both ends of the capsule, so Expand covers its
                    // full disc reach.
                    float c = Mathf.Max(h0, h1);
                    float cap = 0f;
                    if (sqA && i == 0) cap += 1f;          // flag bit 1: square cap at the start
                    if (sqB && i == n - 2) cap += 2f;      // flag bit 2: square cap at the end
                    // A square cap's corners lie up to √2 half-widths from its end, on a diagonal road.
                    if (cap > 0f) { c *= 1.41422f; if (c > _maxReach) _maxReach = c; }
                    segs.Add(a.x); segs.Add(a.z); segs.Add(b.x); segs.Add(b.z);
                    segs.Add(h0); segs.Add(h1); segs.Add(layer); segs.Add(cap);
                    Expand(a.x, a.z, c); Expand(b.x, b.z, c);
                }
            }
            if (segs.Count == 0) return null;
            return new Footprint(segs.ToArray(), minX, minZ, maxX, maxZ);
        }

        /// <summary>Point query: whether a texel at this XZ is under the road, and into which layer.
        /// Called per texel per chunk per refresh.</summary>
        public bool TryGetPaint(float worldX, float worldZ, out byte layer, out byte weight)
        {
            var f = _footprint;
            // Any hit paints at full weight; there is no soft edge.
            if (f != null && f.TryGetLayer(worldX, worldZ, out byte hitLayer)) { layer = hitLayer; weight = byte.MaxValue; return true; }
            layer = 0; weight = 0;
            return false;
        }

        /// <summary>
        /// Immutable snapshot of the footprint capsules plus a coarse spatial grid — built once per
        /// network change, then queried per texel as pure math. A capsule lands in every cell its
        /// expanded bounds touch.
        /// </summary>
        sealed class Footprint
        {
            const float CellSize = 12f;
            /// <summary>
            /// Each capsule takes eight floats: x0 z0 x1 z1 h0 h1 layer flags, matching
            /// BuildFootprint.
            /// </summary>
            const int Stride = 8;
            readonly float[] _segs;
            public readonly float MinX, MinZ, MaxX, MaxZ;

            // Coarse UNIFORM grid: only cells touched by some capsule store anything; iteration order
            // within a cell is insertion order, so queries stay deterministic.
            readonly Dictionary<long, List<int>> _grid = new Dictionary<long, List<int>>();

            public Footprint(float[] segs, float minX, float minZ, float maxX, float maxZ)
            {
                _segs = segs; MinX = minX; MinZ = minZ; MaxX = maxX; MaxZ = maxZ;
                for (int i = 0; i < segs.Length; i += Stride)
                {
                    // The wider end radius (√2 of it with a square cap, for its corners) pads the
                    // capsule's box so every cell it could cover is registered.
                    float c = Mathf.Max(segs[i + 4], segs[i + 5]) * (segs[i + 7] > 0f ? 1.41422f : 1f);
                    int cx0 = CellX(Mathf.Min(segs[i], segs[i + 2]) - c), cx1 = CellX(Mathf.Max(segs[i], segs[i + 2]) + c);
                    int cz0 = CellZ(Mathf.Min(segs[i + 1], segs[i + 3]) - c), cz1 = CellZ(Mathf.Max(segs[i + 1], segs[i + 3]) + c);
                    for (int cx = cx0; cx <= cx1; cx++)
                        for (int cz = cz0; cz <= cz1; cz++)
                        {
                            long k = Key(cx, cz);
                            if (!_grid.TryGetValue(k, out var list)) _grid[k] = list = new List<int>();
                            list.Add(i);
                        }
                }
            }

            /// <summary>
            /// Cells are measured from the footprint's own minimum corner, so indices start at 0
            /// and grow.
            /// </summary>
            int CellX(float x) => Mathf.FloorToInt((x - MinX) / CellSize);
            int CellZ(float z) => Mathf.FloorToInt((z - MinZ) / CellSize);
            /// <summary>
            /// Packs the two cell indices into one key; the uint cast keeps a negative z from
            /// sign-extending over the x half.
            /// </summary>
            static long Key(int cx, int cz) { unchecked { return ((long)cx << 32) ^ (uint)cz; } }

            public bool TryGetLayer(float x, float z, out byte layer)
            {
                layer = 0;
                // Points outside the overall bounds can't be under any capsule.
                if (x < MinX || x > MaxX || z < MinZ || z > MaxZ) return false;
                if (_grid.TryGetValue(Key(CellX(x), CellZ(z)), out var cell))
                    for (int i = 0; i < cell.Count; i++)
                    {
                        int o = cell[i];
                        float x0 = _segs[o], z0 = _segs[o + 1], x1 = _segs[o + 2], z1 = _segs[o + 3];
                        float h0 = _segs[o + 4], h1 = _segs[o + 5];
                        int flags = (int)_segs[o + 7];
                        float dx = x1 - x0, dz = z1 - z0;
                        float len2 = dx * dx + dz * dz;
                        // Zero-length capsules are skipped, which avoids dividing by len below.
                        if (len2 < 1e-8f) continue;
                        float len = Mathf.Sqrt(len2);
                        float nx = dx / len, nz = dz / len;
                        float px = x - x0, pz = z - z0;
                        float along = px * nx + pz * nz;
                        // Clamped at zero because float rounding can make this slightly negative
                        // for points on the axis.
                        float perp2 = Mathf.Max(0f, px * px + pz * pz - along * along);
                        bool inside;
                        // Before the start: a square cap (flag 1) extends h0 straight back as a
                        // box, otherwise a round cap of radius h0.
                        if (along <= 0f)         inside = (flags & 1) != 0 ? along >= -h0 && perp2 <= h0 * h0 : along * along + perp2 <= h0 * h0;
                        else if (along >= len)   { float after = along - len; inside = (flags & 2) != 0 ? after <= h1 && perp2 <= h1 * h1 : after * after + perp2 <= h1 * h1; }
                        else                     { float hv = Mathf.Lerp(h0, h1, along / len); inside = perp2 <= hv * hv; }
                        // The first capsule hit wins, so where roads of different layers overlap,
                        // insertion order decides.
                        if (inside) { layer = (byte)Mathf.Clamp((int)_segs[o + 6], 0, byte.MaxValue); return true; }
                    }
                return false;
            }
        }
    }
}
