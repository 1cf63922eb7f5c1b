using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// The path graph, in world space: nodes (vertices) joined by segments (edges). Worldwide — not per
    /// block. Owns every mutation plus the change counter that builders watch (<see cref="Revision"/>).
    /// </summary>
    public class PathNetwork
    {
        readonly List<PathNode> _nodes = new List<PathNode>();
        readonly List<PathSegment> _segments = new List<PathSegment>();

        public IReadOnlyList<PathNode> Nodes => _nodes;
        public IReadOnlyList<PathSegment> Segments => _segments;

        /// <summary>Bumped on every change so the mesh builder / socket layout knows to rebuild.
        /// Coarse — see <see cref="TryGetDirtyBounds"/> for the partial-rebuild fast path.</summary>
        public int Revision { get; private set; }

        int _bulk;

        /// <summary>Begin a batch of mutations — no per-edit change record while any batch is open. Batches
        /// nest; closing the outermost one calls <see cref="NotifyChanged"/> once.</summary>
        public void BeginBulk() => _bulk++;
        public void EndBulk()
        {
            // Guards against an unmatched EndBulk driving the counter negative; only the
            // transition to zero notifies.
            if (_bulk > 0 && --_bulk == 0) NotifyChanged();
        }

        readonly List<DirtyRect> _dirty = new List<DirtyRect>();
        const int MaxDirty = 256;

        void Bump(float minX, float minZ, float maxX, float maxZ)
        {
            Revision++;
            // Inside a batch only the revision moves; EndBulk then calls NotifyChanged, which
            // clears the log so consumers do a full rebuild.
            if (_bulk > 0) return;
            _dirty.Add(new DirtyRect { Rev = Revision, MinX = minX, MinZ = minZ, MaxX = maxX, MaxZ = maxZ });
            // Dropping the oldest rect makes TryGetDirtyBounds refuse any revision before the
            // dropped one, forcing the coarse path instead of a partial repaint.
            if (_dirty.Count > MaxDirty) _dirty.RemoveAt(0);
        }

        void Bump(Vector3 a, Vector3 b)
        => Bump(Mathf.Min(a.x, b.x), Mathf.Min(a.z, b.z), Mathf.Max(a.x, b.x), Mathf.Max(a.z, b.z));

        void Bump(Vector3 p) => Bump(p.x, p.z, p.x, p.z);

        /// <summary>Union the XZ bounds of every change since <paramref name="sinceRevision"/> — the region a
        /// consumer (the road overlay) must repaint.
        /// False when the log can't cover that revision (overflow or too old): the coarse dirty signal
        /// applies instead.</summary>
        public bool TryGetDirtyBounds(int sinceRevision, out float minX, out float minZ,
            out float maxX, out float maxZ)
        {
            minX = minZ = float.MaxValue;
            maxX = maxZ = float.MinValue;
            // The log holds only revisions after its oldest entry's predecessor; if the first kept
            // entry is newer than the one right after the caller's revision, some change in between
            // may have been dropped, so the bounds can't be trusted.
            if (_dirty.Count == 0 || _dirty[0].Rev > sinceRevision + 1) return false;   // covered-or-not check
            bool any = false;
            for (int i = 0; i < _dirty.Count; i++)
            {
                // Entries at or before the caller's revision were already painted; only later ones
                // widen the region.
                if (_dirty[i].Rev <= sinceRevision) continue;
                var r = _dirty[i];
                if (r.MinX < minX) minX = r.MinX;
                if (r.MinZ < minZ) minZ = r.MinZ;
                if (r.MaxX > maxX) maxX = r.MaxX;
                if (r.MaxZ > maxZ) maxZ = r.MaxZ;
                any = true;
            }
            // False also when every logged entry is already covered, e.g. after a NotifyChanged
            // that bumped the revision without a rect.
            return any;
        }

        /// <summary>Mark a single node's (and therefore every curve touching it) bounds dirty so the road
        /// renderer can rebuild just that region instead of the whole network.</summary>
        public void MarkNodeDirty(PathNode node) => MarkNodeDirty(node, node != null ? node.Position : default);

        /// <summary>Bump for a MOVED node: the AABB here spans the node's position, the extra point
        /// <paramref name="alsoCover"/> (e.g. its old position), and every incident curve's control points.</summary>
        public void MarkNodeDirty(PathNode node, Vector3 alsoCover)
        {
            // Without a node there is nothing to bound, so the whole network is treated as
            // changed.
            if (node == null) { NotifyChanged(); return; }
            float minX = Mathf.Min(node.Position.x, alsoCover.x);
            float minZ = Mathf.Min(node.Position.z, alsoCover.z);
            float maxX = Mathf.Max(node.Position.x, alsoCover.x);
            float maxZ = Mathf.Max(node.Position.z, alsoCover.z);
            foreach (var s in _segments)
                if (s.Touches(node)) IncludeCurve(s, ref minX, ref minZ, ref maxX, ref maxZ);
            Bump(minX, minZ, maxX, maxZ);
        }

        /// <summary>XZ bounds covering the control points of EVERY curve touching <paramref name="node"/>.
        /// False when no segment touches it.</summary>
        public bool GetIncidentCurveBounds(PathNode node, out float minX, out float minZ,
            out float maxX, out float maxZ)
        {
            minX = minZ = float.MaxValue;
            maxX = maxZ = float.MinValue;
            if (node == null) return false;
            bool any = false;
            foreach (var s in _segments)
            {
                if (!s.Touches(node)) continue;
                IncludeCurve(s, ref minX, ref minZ, ref maxX, ref maxZ);
                any = true;
            }
            return any;
        }

        /// <summary>Mark an XZ box dirty directly — for consumers whose footprint isn't tied to a node.
        /// Empty boxes are ignored.</summary>
        public void MarkRegionDirty(float minX, float minZ, float maxX, float maxZ)
        {
            if (maxX >= minX && maxZ >= minZ) Bump(minX, minZ, maxX, maxZ);
        }

        void IncludeCurve(PathSegment s, ref float minX, ref float minZ, ref float maxX, ref float maxZ)
        {
            if (s == null || s.A == null || s.B == null) return;
            PathSpline.Bezier(this, s, out Vector3 p0, out Vector3 p1, out Vector3 p2, out Vector3 p3);
            Include(p0, ref minX, ref minZ, ref maxX, ref maxZ);
            Include(p1, ref minX, ref minZ, ref maxX, ref maxZ);
            Include(p2, ref minX, ref minZ, ref maxX, ref maxZ);
            Include(p3, ref minX, ref minZ, ref maxX, ref maxZ);
        }

        static void Include(Vector3 p, ref float minX, ref float minZ, ref float maxX, ref float maxZ)
        {
            if (p.x < minX) minX = p.x; if (p.z < minZ) minZ = p.z;
            if (p.x > maxX) maxX = p.x; if (p.z > maxZ) maxZ = p.z;
        }

        /// <summary>Record a change covering the segment's curve — the control-point hull of its
        /// <see cref="PathSpline.Bezier"/>, which contains the whole curve.</summary>
        void BumpCurve(PathSegment s)
        {
            if (s == null || s.A == null || s.B == null) return;
            // Seeding from endpoint A is redundant with the Bezier's first control point but keeps
            // the bounds valid if IncludeCurve bails out.
            float minX = s.A.Position.x, minZ = s.A.Position.z, maxX = minX, maxZ = minZ;
            IncludeCurve(s, ref minX, ref minZ, ref maxX, ref maxZ);
            Bump(minX, minZ, maxX, maxZ);
        }

        /// <summary>Notify that a node's position, tangent or width changed WITHOUT adding or removing a node
        /// or segment — the mesh and socket layout depend on those values, so anything mutating them in place
        /// must call this. Drops the dirty log, so consumers fall back to a full rebuild.</summary>
        public void NotifyChanged() { _dirty.Clear(); Revision++; }

        public PathNode AddNode(Vector3 position)
        {
            var node = new PathNode(position);
            _nodes.Add(node);
            Bump(position);
            return node;
        }

        public void RemoveNode(PathNode node)
        {
            // Remove returns false for a node not in this network, so foreign or already-removed
            // nodes cause no change.
            if (node == null || !_nodes.Remove(node)) return;
            // Bounds start at the node itself so a node with no segments still records a
            // point-sized change.
            float minX = node.Position.x, minZ = node.Position.z, maxX = minX, maxZ = minZ;
            // Cascade-remove its segments (they have no meaning with an endpoint gone).
            for (int i = _segments.Count - 1; i >= 0; i--)
            {
                if (!_segments[i].Touches(node)) continue;
                IncludeCurve(_segments[i], ref minX, ref minZ, ref maxX, ref maxZ);
                _segments.RemoveAt(i);
            }
            Bump(minX, minZ, maxX, maxZ);
        }

        /// <summary>
        /// Create a segment between two nodes. Returns null (does nothing) if either node is missing, both
        /// are the same node, or the connection already exists — at most one edge per node pair.
        /// </summary>
        public PathSegment AddSegment(PathNode a, PathNode b, int typeIndex, bool straight)
        {
            if (a == null || b == null || ReferenceEquals(a, b)) return null;
            // Enforces at most one segment per unordered node pair.
            if (FindSegment(a, b) != null) return null;
            var seg = new PathSegment(a, b, typeIndex, straight);
            _segments.Add(seg);
            BumpCurve(seg);
            return seg;
        }

        /// <summary>The segment joining exactly these two nodes (either order), or null.</summary>
        public PathSegment FindSegment(PathNode a, PathNode b)
        {
            if (a == null || b == null) return null;
            foreach (var s in _segments)
                if ((s.A == a && s.B == b) || (s.A == b && s.B == a)) return s;
            return null;
        }

        /// <summary>
        /// Remove a node that joins exactly two segments and connect its two neighbours with one segment
        /// carrying the first segment's type and straightness. Returns the new segment, or null if the node
        /// isn't on exactly two segments with distinct far ends (nothing changed), or if the merged edge
        /// already exists (the node is removed all the same).
        /// </summary>
        public PathSegment DissolveNode(PathNode node)
        {
            if (node == null) return null;
            PathSegment s1 = null, s2 = null;
            foreach (var s in _segments)
            {
                if (!s.Touches(node)) continue;
                if (s1 == null) s1 = s;
                else if (s2 == null) s2 = s;
                else return null;                       // junction: more than two segments
            }
            if (s1 == null || s2 == null) return null;  // dead end

            PathNode a = s1.Other(node), b = s2.Other(node);
            // Both segments reaching the same far node would merge into a self-loop, which
            // AddSegment rejects, so bail out before removing anything.
            if (a == null || b == null || ReferenceEquals(a, b)) return null;

            int typeIndex = s1.TypeIndex;
            bool straight = s1.Straight;
            // The type and straightness are read first because RemoveNode discards s1.
            RemoveNode(node);                           // cascade-removes s1 and s2
            return AddSegment(a, b, typeIndex, straight);   // null if the merge edge already exists
        }

        public void RemoveSegment(PathSegment segment)
        {
            if (segment == null || !_segments.Remove(segment)) return;
            // Bounds use the segment's endpoints, which still exist since pruning happens after.
            BumpCurve(segment);
            // Endpoints left without segments are removed, but no dirty rect is recorded for them.
            PruneIfOrphan(segment.A);
            PruneIfOrphan(segment.B);
        }

        // A node with no remaining segments is meaningless (and its socket column would have nothing to
        // follow) — remove it.
        void PruneIfOrphan(PathNode node)
        {
            if (node == null) return;
            foreach (var s in _segments) if (s.Touches(node)) return;
            // Removing a node here adds no revision bump of its own; the bump from RemoveSegment
            // covers it.
            _nodes.Remove(node);
        }

        /// <summary>
        /// Split one segment at a point: a new node at the position and two segments replacing the old one
        /// (1 segment in → 2 out). Returns the new node, or null if the segment is unknown.
        /// </summary>
        public PathNode SplitSegmentAt(PathSegment segment, Vector3 position)
        {
            if (segment == null || !_segments.Contains(segment)) return null;
            // The old curve is recorded before removal so the region it used to cover gets
            // repainted.
            BumpCurve(segment);
            PathNode mid = AddNode(position);
            PathNode a = segment.A, b = segment.B;
            _segments.Remove(segment);
            // Each half inherits the parent's type and straightness.
            var first = new PathSegment(a, mid, segment.TypeIndex, segment.Straight);
            var second = new PathSegment(mid, b, segment.TypeIndex, segment.Straight);
            _segments.Add(first);
            _segments.Add(second);
            BumpCurve(first);
            BumpCurve(second);
            return mid;
        }

        // ── Queries ──────────────────────────────────────────────────────────────

        /// <summary>Fill <paramref name="result"/> with the segments touching <paramref name="node"/>.</summary>
        public void SegmentsAt(PathNode node, List<PathSegment> result)
        {
            result.Clear();
            if (node == null) return;
            foreach (var s in _segments) if (s.Touches(node)) result.Add(s);
        }

        public int Degree(PathNode node)
        {
            int count = 0;
            foreach (var s in _segments) if (s.Touches(node)) count++;
            return count;
        }

        public PathNode FindNearestNode(Vector3 point, float maxDistance)
            => FindNearestNode(point, maxDistance, null);

        /// <summary>Nearest node in XZ within <paramref name="maxDistance"/>, optionally accepting a filter.</summary>
        public PathNode FindNearestNode(Vector3 point, float maxDistance, System.Predicate<PathNode> accept)
        {
            PathNode best = null;
            // Compares squared distances to avoid square roots; ties go to the later node because
            // of <=.
            float bestD2 = maxDistance * maxDistance;
            for (int i = 0; i < _nodes.Count; i++)
            {
                if (accept != null && !accept(_nodes[i])) continue;
                float dx = _nodes[i].Position.x - point.x;
                float dz = _nodes[i].Position.z - point.z;
                float d2 = dx * dx + dz * dz;
                // Distance is measured in XZ only, so height differences never affect picking.
                if (d2 <= bestD2) { bestD2 = d2; best = _nodes[i]; }
            }
            return best;
        }

        /// <summary>The segment whose chord is closest to <paramref name="point"/> in XZ, within
        /// <paramref name="maxDistance"/>; <paramref name="closest"/> gets the projected point (for
        /// inserting a vertex into the middle of a road).</summary>
        public PathSegment FindNearestSegment(Vector3 point, float maxDistance, out Vector3 closest)
        {
            PathSegment best = null;
            float bestD2 = maxDistance * maxDistance;
            closest = point;
            for (int i = 0; i < _segments.Count; i++)
            {
                // Uses the straight chord between endpoints, not the baked curve, so a strongly
                // curved segment can be missed.
                var a = _segments[i].A.Position;
                var b = _segments[i].B.Position;
                var p = ClosestOnSegmentXZ(a, b, point);
                float dx = p.x - point.x, dz = p.z - point.z;
                float d2 = dx * dx + dz * dz;
                if (d2 <= bestD2) { bestD2 = d2; best = _segments[i]; closest = p; }
            }
            return best;
        }

        static Vector3 ClosestOnSegmentXZ(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float lengthSq = ab.x * ab.x + ab.z * ab.z;
            // A degenerate chord (endpoints within about 0.001 m in XZ) collapses to its start
            // point, avoiding division by near zero.
            if (lengthSq < 1e-6f) return a;
            // Projection parameter along the chord; e.g. a=(0,0), b=(10,0), p=(4,3) gives t=0.4
            // and the point (4,0).
            float t = ((p.x - a.x) * ab.x + (p.z - a.z) * ab.z) / lengthSq;
            t = Mathf.Clamp01(t);
            return a + ab * t;
        }

        public void Clear()
        {
            // An already-empty network is left alone so Revision doesn't change and consumers
            // don't rebuild.
            if (_nodes.Count == 0 && _segments.Count == 0) return;
            _nodes.Clear();
            _segments.Clear();
            // Clearing can't be bounded cheaply, so the log is dropped and consumers repaint
            // everything.
            NotifyChanged();
        }

        struct DirtyRect { public int Rev; public float MinX, MinZ, MaxX, MaxZ; }
    }
}
