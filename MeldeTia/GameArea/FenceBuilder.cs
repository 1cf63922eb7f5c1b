using System.Collections.Generic;
using MeldeTia.Walls;
using UnityEngine;

namespace MeldeTia.GameArea
{
    /// <summary>
    /// Rebuilds the area's perimeter fence from its owned chunks. First it decides WHICH cells to fence:
    /// <see cref="TraceLoops"/> walks the owned-cell outline into closed corner loops, simplified down to
    /// just the bends (so a straight stretch is one segment, not dozens of per-chunk ones). Then it
    /// decides HOW the fence looks: it reads the style off an existing MeldeTia.Walls.PathWall
    /// template (its wall/pillar meshes, materials, spacing, lateral offset, end pillars) and drives
    /// PathWalls along those loops by setting points/closedLoop/endPillars and calling Rebuild().
    /// Loops beyond the first are drawn by generated clones that copy the template's style.
    /// </summary>
    public class FenceBuilder
    {
        // The clones we generate are named with this prefix (kept separate from PathWalls placed
        // in the scene by hand).
        private const string GeneratedPrefix = "ChunkWall_";

        private Mesh _wallMesh;
        private Mesh _pillarMesh;
        /// <summary>
        /// This default applies only until a style has been captured from a template.
        /// </summary>
        private float _pillarSpacing = 5f;
        private PathWall.Axis _wallLengthAxis;
        private Material _wallMaterial;
        private Material _pillarMaterial;
        private float _wallLateralOffset;
        private bool _pillarEndsEnabled;
        private Transform _wallParent;
        private PathWall _primary;
        private readonly List<PathWall> _extra = new List<PathWall>();

        /// <summary>
        /// Rebuilds the fence. Returns an Entrance with Valid=true, the entrance width and the centre
        /// position of the breach when one was carved (EntranceWidth > 0). Valid=false if there is
        /// nothing to draw or no entrance was carved.
        /// </summary>
        public Entrance Rebuild(GameAreaSystem system)
        {
            var result = new Entrance { Valid = false };
            if (system == null)
            {
                return result;
            }

            var grid = system.Grid;
            if (!grid.IsValid)
            {
                return result;
            }

            ResolveTargets(system);
            // A wall mesh captured on an earlier call still counts, so clones can be styled even
            // when no primary is found now.
            if (_primary == null && _wallMesh == null)
            {
                Debug.LogWarning("FenceBuilder: no PathWall to drive (assign a Wall Template or add a ParamWall).");
                return result;
            }

            // The owned chunks are copied into a set so the neighbour lookups in TraceLoops are
            // hash lookups and duplicate chunks collapse.
            var loops = TraceLoops(new HashSet<Vector2Int>(system.OwnedChunks), grid);
            float baseY = system.DrawHeight;
            float outset = system.WallOutset;

            var carve = ComputeCarve(system, grid, outset);
            var paths = new List<(List<Vector3> pts, bool closedLoop, bool pillarEnds)>();
            int entranceIndex = -1;
            foreach (var loop in loops)
            {
                var ring = LoopToWorld(loop, grid, baseY);
                // A zero outset leaves the ring at the chunk corners.
                if (outset != 0f)
                {
                    ring = OutsetRing(ring, outset);
                }

                // The first loop whose seaward edge spans the entrance becomes an open path with the
                // notch cut out of it; every other loop stays closed.
                if (carve.Valid && entranceIndex < 0 && TryCarveEntrance(ring, carve, out var open))
                {
                    // Only the open entrance path gets end pillars; closed loops have no ends.
                    paths.Add((open, false, true));
                    entranceIndex = paths.Count - 1;
                }
                else
                {
                    paths.Add((ring, true, false));
                }
            }

            // The entrance path goes first so it is drawn by the primary PathWall.
            if (entranceIndex > 0)
            {
                (paths[0], paths[entranceIndex]) = (paths[entranceIndex], paths[0]);
            }

            ApplyPaths(paths);

            if (entranceIndex >= 0)
            {
                result.Valid = true;
                result.Width = system.EntranceWidth;
                // Position uses the same edge x as ComputeCarve, so it sits at the centre of the
                // carved gap.
                result.Position = new Vector3(grid.MaxX + outset, baseY, system.EntranceCenterZ);
            }

            return result;
        }

        // ----- step 1: trace owned cells into closed boundary loops, simplified --------------------

        private static List<List<Vector2Int>> TraceLoops(HashSet<Vector2Int> owned, AreaGrid grid)
        {
            // Boundary edges are directed with the owned region on their left, so every loop found
            // winds the same way. At a pinch vertex (two cells touching only diagonally) the outgoing
            // edge is chosen by a fixed turn priority (see PickNext).
            var outgoing = new Dictionary<Vector2Int, List<Vector2Int>>();
            void AddEdge(Vector2Int a, Vector2Int b)
            {
                if (!outgoing.TryGetValue(a, out var list))
                {
                    outgoing[a] = list = new List<Vector2Int>();
                }

                list.Add(b);
            }

            foreach (var chunk in owned)
            {
                int i = chunk.x, j = chunk.y;
                // Each side without an owned neighbour adds one unit edge, oriented so the owned
                // cell is on its left; corner (i, j) is the cell's low-x, low-z corner.
                if (!owned.Contains(new Vector2Int(i, j - 1)))
                {
                    AddEdge(new Vector2Int(i, j), new Vector2Int(i + 1, j)); // -z side
                }

                if (!owned.Contains(new Vector2Int(i + 1, j)))
                {
                    AddEdge(new Vector2Int(i + 1, j), new Vector2Int(i + 1, j + 1)); // +x side
                }

                if (!owned.Contains(new Vector2Int(i, j + 1)))
                {
                    AddEdge(new Vector2Int(i + 1, j + 1), new Vector2Int(i, j + 1)); // +z side
                }

                if (!owned.Contains(new Vector2Int(i - 1, j)))
                {
                    AddEdge(new Vector2Int(i, j + 1), new Vector2Int(i, j)); // -x side
                }
            }

            var loops = new List<List<Vector2Int>>();
            while (outgoing.Count > 0)
            {
                Vector2Int start = default, next = default;
                foreach (var kv in outgoing)
                {
                    start = kv.Key;
                    next = kv.Value[0];
                    break;
                }

                var corners = new List<Vector2Int> { start };
                var cur = next;
                // inDir is the direction of the edge just walked, and PickNext ranks the outgoing
                // candidates relative to it, so it must be updated after every step.
                var inDir = next - start;
                // The first edge is consumed before the walk so the loop cannot leave start along
                // the same edge again.
                Consume(outgoing, start, next);
                int guard = 0;
                // Each step removes one edge, so the walk ends when it returns to start; the guard
                // only caps the number of steps.
                while (cur != start && guard++ < 100000)
                {
                    corners.Add(cur);
                    var nx = PickNext(outgoing, cur, inDir);
                    Consume(outgoing, cur, nx);
                    inDir = nx - cur;
                    cur = nx;
                }

                loops.Add(Simplify(corners));
            }

            return loops;
        }

        private static Vector2Int PickNext(
            Dictionary<Vector2Int, List<Vector2Int>> outgoing, Vector2Int cur, Vector2Int inDir)
        {
            var list = outgoing[cur];

            // Turn priority: turn toward (-y, x), straight on, the opposite turn, then U-turn.
            var left = new Vector2Int(-inDir.y, inDir.x);
            var right = new Vector2Int(inDir.y, -inDir.x);
            var order = new[] { left, inDir, right, -inDir };
            foreach (var want in order)
            {
                foreach (var candidate in list)
                {
                    if (candidate - cur == want)
                    {
                        return candidate;
                    }
                }
            }

            // Reached only when no outgoing edge is a unit step in any of the four ranked
            // directions; the first one is taken then.
            return list[0];
        }

        private static void Consume(
            Dictionary<Vector2Int, List<Vector2Int>> outgoing, Vector2Int a, Vector2Int b)
        {
            if (!outgoing.TryGetValue(a, out var list))
            {
                return;
            }

            // List.Remove drops a single occurrence, since a pinch vertex holds two outgoing edges
            // and only the one taken may go.
            list.Remove(b);
            if (list.Count == 0)
            {
                outgoing.Remove(a);
            }
        }

        private static List<Vector2Int> Simplify(List<Vector2Int> loop)
        {
            int count = loop.Count;
            if (count < 3)
            {
                // With fewer than three corners there is no bend to test, so the loop is returned
                // unchanged.
                return loop;
            }

            var simplified = new List<Vector2Int>(count);
            for (int i = 0; i < count; i++)
            {
                // Indices wrap so the first and last corners are also tested against their
                // neighbours across the loop seam.
                var prev = loop[(i - 1 + count) % count];
                var cur = loop[i];
                var next = loop[(i + 1) % count];
                var dirA = cur - prev;
                var dirB = next - cur;
                if (dirA.x * dirB.y - dirA.y * dirB.x != 0) // cross product: 0 = collinear
                {
                    simplified.Add(cur);
                }
            }

            // If too few bends remain, keep the loop as-is.
            return simplified.Count >= 3 ? simplified : loop;
        }

        private static List<Vector3> LoopToWorld(List<Vector2Int> loop, AreaGrid grid, float baseY)
        {
            var ring = new List<Vector3>(loop.Count);
            foreach (var corner in loop)
            {
                var xz = grid.CornerWorld(corner.x, corner.y);
                ring.Add(new Vector3(xz.x, baseY, xz.y));
            }

            return ring;
        }

        // Every node moves outward along the sum of the outward normals of its two neighbouring
        // edges, so straights move by 'outset' and corners move diagonally.
        private static List<Vector3> OutsetRing(List<Vector3> ring, float outset)
        {
            int count = ring.Count;
            var outsetRing = new List<Vector3>(count);
            for (int i = 0; i < count; i++)
            {
                var prev = ring[(i - 1 + count) % count];
                var cur = ring[i];
                var next = ring[(i + 1) % count];
                var dirIn = (cur - prev).normalized;
                var dirOut = (next - cur).normalized;
                // For a bend with dirIn (1,0,0) and dirOut (0,0,1), the normals are (0,0,-1) and
                // (1,0,0), so the corner moves by (outset, 0, -outset) and both adjoining edges
                // end up 'outset' further out.
                var sum = RightNormal(dirIn) + RightNormal(dirOut);
                outsetRing.Add(cur + sum * outset);
            }

            return outsetRing;
        }

        private static Vector3 RightNormal(Vector3 dir)
        {
            return new Vector3(dir.z, 0f, -dir.x); // outward normal when the region is on the left
        }

        // ----- step 2: add the entrance notch, then rebuild the PathWall fleet ---------------------

        // The breach sits on the seaward edge (maxX + outset), centred on EntranceCenterZ.
        private static CarveTarget ComputeCarve(GameAreaSystem system, AreaGrid grid, float outset)
        {
            var result = new CarveTarget { Valid = false };
            float width = system.EntranceWidth;
            if (width <= 0f)
            {
                return result;
            }

            float half = width * 0.5f;
            result.Valid = true;
            result.EdgeX = grid.MaxX + outset;
            result.ZLow = system.EntranceCenterZ - half;
            result.ZHigh = system.EntranceCenterZ + half;
            return result;
        }

        private static bool TryCarveEntrance(List<Vector3> ring, CarveTarget e, out List<Vector3> open)
        {
            open = null;
            int count = ring.Count;
            for (int i = 0; i < count; i++)
            {
                var a = ring[i];
                var b = ring[(i + 1) % count];
                // An edge qualifies only if both ends lie within 0.05 of EdgeX, it runs toward +z,
                // and it covers [ZLow, ZHigh] within 0.05. With a.z = 2, b.z = 10, width 4 and
                // centre 6, ZLow = 4 and ZHigh = 8, so the edge qualifies.
                if (Mathf.Abs(a.x - e.EdgeX) >= 0.05f || Mathf.Abs(b.x - e.EdgeX) >= 0.05f
                    || b.z <= a.z || a.z - 0.05f > e.ZLow || b.z + 0.05f < e.ZHigh)
                {
                    continue;
                }

                // The open path starts at the notch's upper side, runs the whole ring and ends at the
                // notch's lower side on this same edge.
                var breachHigh = new Vector3(e.EdgeX, a.y, e.ZHigh);
                var breachLow = new Vector3(e.EdgeX, a.y, e.ZLow);
                // The capacity is the ring plus the two breach points.
                open = new List<Vector3>(count + 2) { breachHigh };
                // The walk starts at b and wraps round to a, so every ring node appears exactly
                // once between the two breach points.
                int idx = (i + 1) % count;
                while (true)
                {
                    open.Add(ring[idx]);
                    if (idx == i)
                    {
                        break;
                    }

                    idx = (idx + 1) % count;
                }

                open.Add(breachLow);
                return true;
            }

            return false;
        }

        private void ApplyPaths(List<(List<Vector3> pts, bool closedLoop, bool pillarEnds)> paths)
        {
            int extraUsed = 0;
            for (int i = 0; i < paths.Count; i++)
            {
                // Only path 0 goes to the primary; with no primary, every path is drawn by a
                // clone.
                bool isPrimary = _primary != null && i == 0;
                var wall = isPrimary ? _primary : GetExtra(extraUsed++);
                if (wall == null)
                {
                    continue; // clone destroyed since it was collected
                }

                wall.gameObject.SetActive(true);
                if (isPrimary)
                {
                    // The primary keeps its own style; its points and flags are replaced.
                    wall.closedLoop = paths[i].closedLoop;
                    wall.endPillars = paths[i].pillarEnds;
                    wall.points = ToLocal(wall.transform, paths[i].pts);
                    wall.Rebuild();
                }
                else
                {
                    // Style is copied on every call because a freshly created clone starts with
                    // none.
                    CopyStyleTo(wall);
                    wall.closedLoop = paths[i].closedLoop;
                    wall.endPillars = paths[i].pillarEnds;
                    // Points are converted into the wall's local space because they are computed
                    // in world space.
                    wall.points = ToLocal(wall.transform, paths[i].pts);
                    wall.Rebuild();
                }
            }

            // No loops at all (e.g. no chunks owned): hide whatever is left.
            if (_primary != null && paths.Count == 0)
            {
                _primary.gameObject.SetActive(false);
            }

            // Clones not needed this time are hidden rather than destroyed so a later rebuild can
            // reuse them.
            for (int i = extraUsed; i < _extra.Count; i++)
            {
                if (_extra[i] != null)
                {
                    _extra[i].gameObject.SetActive(false);
                }
            }
        }

        private static List<Vector3> ToLocal(Transform wall, List<Vector3> world)
        {
            var local = new List<Vector3>(world.Count);
            foreach (var p in world)
            {
                local.Add(wall.InverseTransformPoint(p));
            }

            return local;
        }

        private PathWall GetExtra(int index)
        {
            while (_extra.Count <= index)
            {
                // The prefix lets a later ResolveTargets pick this object up as a reusable clone
                // rather than hide it.
                var clone = new GameObject(GeneratedPrefix + _extra.Count).transform;
                clone.SetParent(_wallParent, false);
                _extra.Add(clone.gameObject.AddComponent<PathWall>());
            }

            return _extra[index];
        }

        // Finds the wall parent, picks the primary PathWall and its style, collects the generated
        // clones for reuse and deactivates every other PathWall under the parent.
        private void ResolveTargets(GameAreaSystem system)
        {
            var template = system != null ? system.WallTemplate : null;
            if (_wallParent == null)
            {
                if (template != null && template.transform.parent != null)
                {
                    _wallParent = template.transform.parent;
                }
                else
                {
                    // The parent is looked up by name and created if it is absent, so _wallParent
                    // is never null after this point.
                    var existing = GameObject.Find("ParamountWalls");
                    _wallParent = existing != null ? existing.transform : new GameObject("ParamountWalls").transform;
                }
            }

            // Inactive children are included so clones hidden by an earlier rebuild are found
            // again.
            var all = _wallParent.GetComponentsInChildren<PathWall>(true);

            _primary = template;
            if (_primary == null)
            {
                // No explicit template: fall back to the first non-generated PathWall under the parent.
                foreach (var pw in all)
                {
                    if (pw != null && !pw.name.StartsWith(GeneratedPrefix))
                    {
                        _primary = pw;
                        break;
                    }
                }
            }

            // Style is captured only from a wall that has a mesh; otherwise the previously
            // captured values stay in place.
            if (_primary != null && _primary.wallMesh != null)
            {
                CaptureStyleFrom(_primary);
            }

            // The clone list is rebuilt on every call, so clones destroyed in the meantime drop
            // out.
            _extra.Clear();
            foreach (var pw in all)
            {
                if (pw == null || pw == _primary)
                {
                    continue;
                }

                if (pw.name.StartsWith(GeneratedPrefix))
                {
                    _extra.Add(pw);
                }
                else
                {
                    // Hand-placed PathWalls other than the primary are hidden so they do not
                    // overlap the generated fence.
                    pw.gameObject.SetActive(false);
                }
            }
        }

        private void CaptureStyleFrom(PathWall pw)
        {
            _wallMesh = pw.wallMesh;
            _pillarMesh = pw.pillarMesh;
            _wallLengthAxis = pw.wallLengthAxis;
            _wallMaterial = pw.wallMaterial;
            _pillarMaterial = pw.pillarMaterial;
            _pillarSpacing = pw.pillarSpacing;
            _wallLateralOffset = pw.wallLateralOffset;
            _pillarEndsEnabled = pw.endPillars;
        }

        private void CopyStyleTo(PathWall wall)
        {
            wall.wallMesh = _wallMesh;
            wall.pillarMesh = _pillarMesh;
            wall.wallLengthAxis = _wallLengthAxis;
            wall.wallMaterial = _wallMaterial;
            wall.pillarMaterial = _pillarMaterial;
            wall.pillarSpacing = _pillarSpacing;
            wall.wallLateralOffset = _wallLateralOffset;
            wall.endPillars = _pillarEndsEnabled;
        }

        private struct CarveTarget
        {
            public bool Valid;
            public float EdgeX;
            public float ZLow;
            public float ZHigh;
        }

        public struct Entrance
        {
            public bool Valid;
            public Vector3 Position;
            public float Width;
        }
    }
}
