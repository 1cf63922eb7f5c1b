/*
 * Turns the wall graph into room regions and keeps each region's identity and kind across edits.
 * Rebuild traces faces with DetectLoops and TraceFace, pairs each new loop with a previous Room in
 * MatchRegions, and then AssignContainment attaches holes and picks the initial kind of each new
 * region. _regions holds every region; _rooms and _courtyards are split from it by
 * RebuildRoomsList and are current only after that runs. Classifications exports centre, floor and
 * kind records, which ApplyClassifications later matches back by distance, while ResolvePending
 * settles the backlog one region at a time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    // The session's Rooms. Rebuild rediscovers loops from the wall adjacency, reconciles them
    // against the existing records by overlap, and publishes Rooms or Courtyards - so a detected
    // region either is or is not one of the two, with no third state. A new enclosed region
    // enters as pending until the user classifies it; regions the rebuild merely moves keep
    // their kind. Names never change.
    public class RoomSystem
    {
        /// <summary>
        /// Traced faces whose signed area is not above this are dropped, so zero-area walks and
        /// faces wound the other way never become regions.
        /// </summary>
        private const float AreaEpsilon = 0.01f;

        /// <summary>
        /// Every detected region in trace order, whatever its kind.
        /// </summary>
        private readonly List<Room> _regions = new List<Room>();
        private readonly List<Room> _rooms = new List<Room>();
        private readonly List<Room> _courtyards = new List<Room>();

        public IReadOnlyList<Room> Rooms => _rooms;
        public IReadOnlyList<Room> Courtyards => _courtyards;
        /// <summary>
        /// Rebuild always increments this, while ApplyClassifications and ResolvePending do so only
        /// when they get past their early returns.
        /// </summary>
        public int Revision { get; private set; }

        // True when the point lies in an interior room of the floor; a courtyard hit wins.
        public bool IsInsideInterior(float x, float z, int floorY)
        {
            // Courtyards are tested first, so a point in a courtyard nested in an interior room
            // counts as outside even though the room's polygon also contains it; Loop[0]'s y is
            // taken as the region's floor.
            foreach (Room courtyard in _courtyards)
            {
                if (courtyard.Loop.Count >= 3 && courtyard.Loop[0].Position.y == floorY
                    && RoomGeometry.ContainsPoint(courtyard.Loop, x, z))
                    return false;
            }

            foreach (Room room in _rooms)
            {
                if (room.Loop.Count >= 3 && room.Loop[0].Position.y == floorY
                    && RoomGeometry.ContainsPoint(room.Loop, x, z))
                    return true;
            }

            return false;
        }

        public Room PendingClassification
        {
            get
            {
                // The first unclassified region in _regions order, so the backlog is resolved in
                // trace order.
                foreach (Room region in _regions)
                {
                    if (!region.Classified) return region;
                }

                return null;
            }
        }

        public void ApplyClassifications(IReadOnlyList<RoomClassification> saved)
        {
            // Null or empty input leaves every kind and Revision as they were.
            if (saved == null || saved.Count == 0) return;

            foreach (Room region in _regions)
            {
                int floorY = region.Loop[0].Position.y;
                Vector3 center = region.Center;
                int bestIndex = -1;
                // Starts at the tolerance, so only saved centres within 0.75 units on the XZ plane
                // can match.
                float bestDistance = 0.75f; // 75 cm matching tolerance.

                for (int i = 0; i < saved.Count; i++)
                {
                    if (saved[i].FloorY != floorY) continue;

                    float distance = Vector2.Distance(saved[i].Center, new Vector2(center.x, center.z));
                    // With <= a later entry at an equal distance replaces an earlier one. Example:
                    // saved centres 0.3 and 0.6 away pick the first, and one 0.8 away matches
                    // nothing, so the region keeps its kind. Several regions can match the same
                    // saved entry.
                    if (distance <= bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }

                if (bestIndex >= 0) region.Classify(saved[bestIndex].Kind);
            }

            RebuildRoomsList();
            Revision++;
        }


        /// <summary>
        /// One record per region, produced lazily, so enumerating after a Rebuild reflects the new
        /// regions.
        /// </summary>
        public IEnumerable<RoomClassification> Classifications()
        {
            foreach (Room region in _regions)
                yield return new RoomClassification(new Vector2(region.Center.x, region.Center.z),
                    region.Loop[0].Position.y, region.Kind);
        }

        public void ResolvePending(RoomKind kind)
        {
            Room pending = PendingClassification;
            // With nothing pending this is a no-op and Revision stays unchanged.
            if (pending == null) return;

            pending.Classify(kind);
            RebuildRoomsList();
            Revision++;
        }

        public void Rebuild(WallSystem walls)
        {
            List<List<WallNode>> loops = DetectLoops(walls);
            // matches[i] is the previous Room paired with loops[i], or null.
            Room[] matches = MatchRegions(loops, _regions);

            var next = new List<Room>(loops.Count);
            var created = new HashSet<Room>();

            for (int i = 0; i < loops.Count; i++)
            {
                Room matched = matches[i];

                if (matched != null)
                {
                    // A matched region keeps its object, name and kind and only takes the new
                    // loop.
                    matched.UpdateLoop(loops[i]);
                    next.Add(matched);
                    continue;
                }

                // Unmatched loops get a fresh name and are recorded in created, so that only
                // AssignContainment sets their first kind.
                var fresh = new Room(RoomNameGenerator.Next(), loops[i]);
                created.Add(fresh);
                next.Add(fresh);
            }

            // Previous regions without a matching loop are dropped here.
            _regions.Clear();
            _regions.AddRange(next);

            AssignContainment(_regions, created);
            RebuildRoomsList();
            Revision++;
        }

        // A region strictly inside another is its hole, its kind is its own, and a new enclosed
        // region nobody has judged yet joins the backlog.
        private static void AssignContainment(List<Room> regions, HashSet<Room> created)
        {
            // Holes are reset on every pass, so a region that no longer surrounds another loses
            // stale holes.
            foreach (Room region in regions)
                region.SetHoles(null);

            int count = regions.Count;
            if (count == 0) return;

            var areas = new float[count];
            for (int i = 0; i < count; i++)
                areas[i] = Mathf.Abs(RoomGeometry.SignedArea(regions[i].Loop));

            // Every directed boundary edge present among the surviving regions, to test cover.
            var directed = new HashSet<(WallNode, WallNode)>();
            foreach (Room region in regions)
            {
                IReadOnlyList<WallNode> loop = region.Loop;

                for (int j = 0; j < loop.Count; j++)
                    directed.Add((loop[j], loop[(j + 1) % loop.Count]));
            }

            Dictionary<Room, List<IReadOnlyList<WallNode>>> holes = null;

            for (int inner = 0; inner < count; inner++)
            {
                int parent = -1;
                float bestArea = float.MaxValue;

                // The parent is the smallest same-floor region whose polygon holds the inner
                // region's centroid. Example: with containing regions of area 20 and 100 around
                // one of area 4, the 20 wins, so a hole attaches only to its nearest enclosure.
                for (int outer = 0; outer < count; outer++)
                {
                    // Requiring a strictly larger area excludes the region itself and equal-sized
                    // regions, so no two regions can be each other's parent.
                    if (outer == inner || areas[outer] <= areas[inner]) continue;
                    if (regions[outer].Loop[0].Position.y != regions[inner].Loop[0].Position.y) continue;

                    if (areas[outer] < bestArea && Contains(regions[outer].Loop, regions[inner].Loop))
                    {
                        bestArea = areas[outer];
                        parent = outer;
                    }
                }

                if (parent < 0)
                {
                    // Only new regions are decided here; carried top-level regions keep their
                    // kind.
                    if (created.Contains(regions[inner]))
                    {
                        // A new top-level region asks the user only when it is fully enclosed;
                        // otherwise it becomes an interior right away.
                        if (IsEnclosed(regions[inner], directed)) regions[inner].MarkPending();
                        else regions[inner].Classify(RoomKind.Interior);
                    }

                    continue;
                }

                // A new nested region always joins the backlog, whether or not it is enclosed.
                if (created.Contains(regions[inner])) regions[inner].MarkPending();

                // Each parent collects the loops of all its direct children.
                holes ??= new Dictionary<Room, List<IReadOnlyList<WallNode>>>();
                if (!holes.TryGetValue(regions[parent], out List<IReadOnlyList<WallNode>> list))
                    holes.Add(regions[parent], list = new List<IReadOnlyList<WallNode>>());
                list.Add(regions[inner].Loop);
            }

            if (holes == null) return;

            foreach (KeyValuePair<Room, List<IReadOnlyList<WallNode>>> entry in holes)
                entry.Key.SetHoles(entry.Value);
        }

        private void RebuildRoomsList()
        {
            _rooms.Clear();
            _courtyards.Clear();

            foreach (Room region in _regions)
            {
                // Any Kind other than Interior is published as a courtyard.
                if (region.Kind == RoomKind.Interior) _rooms.Add(region);
                else _courtyards.Add(region);
            }
        }

        private static bool Contains(IReadOnlyList<WallNode> outer, IReadOnlyList<WallNode> inner)
        {
            // Tests only the inner loop's centroid, so this is a point-in-polygon check rather
            // than full polygon inclusion.
            Vector3 point = RoomGeometry.Centroid(inner);
            return RoomGeometry.ContainsPoint(outer, point.x, point.z);
        }

        // True when every boundary edge of the region is also walked the other way round by a
        // neighbouring region.
        private static bool IsEnclosed(Room region, HashSet<(WallNode, WallNode)> directed)
        {
            IReadOnlyList<WallNode> loop = region.Loop;

            for (int i = 0; i < loop.Count; i++)
            {
                WallNode from = loop[i];
                WallNode to = loop[(i + 1) % loop.Count];

                // The reverse edge belongs to the face across the wall. When it is absent, that
                // side is a face DetectLoops dropped, such as the outside of the plan. A lone
                // square room therefore is not enclosed and becomes an interior at once.
                if (!directed.Contains((to, from))) return false;
            }

            return true;
        }

        // Greedy matching by overlap, largest overlap first. A region created by this rebuild
        // has no counterpart and stays null.
        private static Room[] MatchRegions(List<List<WallNode>> loops, List<Room> carried)
        {
            var matches = new Room[loops.Count];
            // With no previous regions every loop stays unmatched and counts as new.
            if (carried.Count == 0) return matches;

            var pairs = new List<(int loop, int carried, int overlap, int sizeDiff)>();

            for (int l = 0; l < loops.Count; l++)
            {
                // The set removes repeated nodes from a loop that revisits a node.
                var nodes = new HashSet<WallNode>(loops[l]);

                for (int c = 0; c < carried.Count; c++)
                {
                    int overlap = 0;
                    foreach (WallNode node in nodes)
                    {
                        if (carried[c].Contains(node)) overlap++;
                    }

                    if (overlap == 0) continue;

                    // A pair is kept only when one node set fully contains the other. Example: old
                    // room {A,B,C,D} against new loop {A,B,C,D,E} after a wall split gives overlap
                    // 4 = min(4,5) with sizeDiff 1, while a loop sharing only A and B is rejected.
                    if (overlap != Mathf.Min(carried[c].NodeCount, nodes.Count)) continue;

                    pairs.Add((l, c, overlap, Mathf.Abs(carried[c].NodeCount - nodes.Count)));
                }
            }

            // Largest overlap first, then the smallest difference in node count.
            pairs.Sort((a, b) => a.overlap != b.overlap
                ? b.overlap.CompareTo(a.overlap)
                : a.sizeDiff.CompareTo(b.sizeDiff));

            var loopTaken = new bool[loops.Count];
            var carriedTaken = new bool[carried.Count];

            // Greedy and one-to-one: each loop and each previous region is used at most once.
            foreach ((int loop, int carriedIndex, _, _) in pairs)
            {
                if (loopTaken[loop] || carriedTaken[carriedIndex]) continue;

                matches[loop] = carried[carriedIndex];
                loopTaken[loop] = true;
                carriedTaken[carriedIndex] = true;
            }

            return matches;
        }

        // Only the current level.
        public void Draw(IShapeDrawer draw, Color color, float markerRadius, int currentFloorY)
        {
            draw.Color = color;
            // Only interior rooms get a marker; courtyards are not drawn.
            foreach (Room room in _rooms)
            {
                IReadOnlyList<WallNode> loop = room.Loop;
                if (loop[0].Position.y != currentFloorY) continue;
                draw.Sphere(room.Center, markerRadius);
            }
        }

        // Walks every face of the wall graph with the standard planar-subdivision rule and keeps
        // the counter-clockwise ones - on a Y-up grid that is the interior side of each wall.
        private static List<List<WallNode>> DetectLoops(WallSystem walls)
        {
            var loops = new List<List<WallNode>>();

            var adjacency = new Dictionary<WallNode, List<WallNode>>();
            // Every node gets a list, isolated ones included, and both endpoints of each
            // connection must appear in walls.Nodes or the indexer below throws.
            foreach (WallNode node in walls.Nodes)
                adjacency[node] = new List<WallNode>();

            foreach (WallNodeConnection connection in walls.Connections)
            {
                adjacency[connection.NodeA].Add(connection.NodeB);
                adjacency[connection.NodeB].Add(connection.NodeA);
            }

            foreach (KeyValuePair<WallNode, List<WallNode>> entry in adjacency)
            {
                Vector3 origin = entry.Key.Position;
                // Neighbours sorted by the angle from +X in the XZ plane, from -π up to π.
                entry.Value.Sort((a, b) => Angle(origin, a.Position).CompareTo(Angle(origin, b.Position)));
            }

            var visited = new HashSet<(WallNode, WallNode)>();

            // Each wall gives two directed half-edges, and visited makes sure each is walked once.
            foreach (WallNodeConnection connection in walls.Connections)
            {
                TraceFace(connection.NodeA, connection.NodeB, adjacency, visited, loops);
                TraceFace(connection.NodeB, connection.NodeA, adjacency, visited, loops);
            }

            return loops;
        }

        private static void TraceFace(
            WallNode from, WallNode to,
            Dictionary<WallNode, List<WallNode>> adjacency,
            HashSet<(WallNode, WallNode)> visited,
            List<List<WallNode>> loops)
        {
            if (visited.Contains((from, to))) return;

            var loop = new List<WallNode>();
            WallNode current = from;
            WallNode next = to;

            while (!visited.Contains((current, next)))
            {
                visited.Add((current, next));
                loop.Add(current);

                List<WallNode> around = adjacency[next];
                int index = around.IndexOf(current);
                // Takes the neighbour just before the arrival node in angular order. Example: with
                // around = [S, E, N, W], arriving from N continues to E, and arriving from S wraps
                // to W.
                WallNode after = around[(index - 1 + around.Count) % around.Count];

                current = next;
                next = after;
            }

            // Walks shorter than 3 nodes are dropped; a lone wall A-B traces only [A, B].
            if (loop.Count < 3) return;

            if (RoomGeometry.SignedArea(loop) > AreaEpsilon) loops.Add(loop);
        }

        private static float Angle(Vector3 origin, Vector3 target)
        {
            return Mathf.Atan2(target.z - origin.z, target.x - origin.x);
        }
    }
}
