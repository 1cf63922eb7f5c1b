using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    // Every room shares one graph of wall nodes and wall spans. Rooms are tiny queries over that
    // graph, so a shared wall is not copied or duplicated.
    public class WallSystem
    {
        /// <summary>
        /// Below this fraction of a segment's length from either end, a crossing or a joint counts
        /// as touching the end, not the middle: a 10-unit wall ignores anything within 0.01 of its
        /// ends.
        /// </summary>
        private const float SegmentEndEpsilon = 0.001f;
        /// <summary>
        /// A cross product below this treats the two walls as parallel, so collinear overlaps are
        /// never reported as crossings.
        /// </summary>
        private const float ParallelEpsilon = 1e-05f;

        /// <summary>
        /// Shared empty list handed to listeners when a wall has no successor, so they never see
        /// null.
        /// </summary>
        private static readonly List<WallNodeConnection> NoReplacements = new List<WallNodeConnection>();

        private readonly List<WallNode> _nodes = new List<WallNode>();
        private readonly List<WallNodeConnection> _connections = new List<WallNodeConnection>();

        public IReadOnlyList<WallNode> Nodes => _nodes;
        public IReadOnlyList<WallNodeConnection> Connections => _connections;

        // Bumps whenever the graph's shape changes: a node or wall is added or removed.
        public int Version { get; private set; }

        // Bumps on moves too, for the consumers that draw.
        public int GeometryRevision { get; private set; }

        // A wall was broken into pieces or merged: a node was dropped on it, a crossing cut it, or a
        // joint was merged or dissolved. The listener gets the old wall and the walls that took its place.
        public event Action<WallNodeConnection, IReadOnlyList<WallNodeConnection>> ConnectionsReplaced;

        // A wall vanishing outright (delete, or node deletion) is *not* this, and silence there is the point.
        private void NotifyReplaced(WallNodeConnection old, IReadOnlyList<WallNodeConnection> replacements)
        {
            // Nothing is announced for a wall that does not exist.
            if (old == null) return;

            ConnectionsReplaced?.Invoke(old, replacements ?? NoReplacements);
        }

        /// <summary>
        /// Any change in nodes or walls also changes what is drawn, so both counters move together.
        /// </summary>
        private void MarkTopologyChanged()
        {
            Version++;
            GeometryRevision++;
        }

        public void MoveNode(WallNode node, Vector3Int position)
        {
            if (node == null) return;

            node.MoveTo(position);
            // A move keeps the graph's shape, so only the drawing counter moves and Version stays
            // put.
            GeometryRevision++;
        }

        public WallNodeConnection GetConnection(WallNode a, WallNode b)
        {
            return FindConnection(a, b);
        }

        // Is there a span dy levels up between the same two joints? The joints above are looked up at the
        // two joints' positions shifted by dy, with a small tolerance.
        public bool HasConnectionAbove(WallNodeConnection connection, int dy)
        {
            // Only y is shifted, so the upper span must sit exactly above in x and z, within the
            // 0.1 tolerance.
            Vector3Int up = new Vector3Int(0, dy, 0);
            WallNode upperA = FindNearestNode(connection.NodeA.Position + up, 0.1f);
            WallNode upperB = FindNearestNode(connection.NodeB.Position + up, 0.1f);

            return upperA != null && upperB != null && FindConnection(upperA, upperB) != null;
        }

        public WallNode AddNode(Vector3Int position)
        {
            WallNode node = new WallNode(position);
            _nodes.Add(node);
            MarkTopologyChanged();
            return node;
        }

        // Planing a wall means reaching for an existing joint before making a new one. Without this,
        // every stroke minted a node on top of the last one's, and a loop never closed.
        public WallNode GetOrCreateNode(Vector3Int position, float snapDistance)
        {
            // A node inside snapDistance is reused; AddNode runs only when none is found.
            return FindNearestNode(position, snapDistance) ?? AddNode(position);
        }

        // Dropping a node ON a wall cuts that wall in two. Only a newly made node cuts; snapping onto an
        // existing joint changes nothing.
        public WallNode PlaceNode(Vector3Int position, float snapDistance, float splitDistance)
        {
            int before = _nodes.Count;
            WallNode node = GetOrCreateNode(position, snapDistance);

            // A grown node count is the only sign that GetOrCreateNode made a new node rather than
            // snapping.
            if (_nodes.Count > before) SplitConnectionsAt(node, splitDistance);

            return node;
        }

        // Any wall inside maxDistance of the node is one it has landed in the middle of. A wall that
        // already ends at the node, or at its position, has nothing here to split.
        public int SplitConnectionsAt(WallNode node, float maxDistance)
        {
            if (node == null) return 0;

            // Hits are gathered first because SplitConnection edits _connections, which cannot
            // change while it is being enumerated.
            List<WallNodeConnection> hit = new List<WallNodeConnection>();

            foreach (WallNodeConnection wall in _connections)
            {
                if (wall.NodeA == node || wall.NodeB == node) continue;
                // A different node on the same cell as a wall end would otherwise split that wall
                // into a zero-length piece.
                if (wall.NodeA.Position == node.Position || wall.NodeB.Position == node.Position) continue;

                if (DistanceToSegment(node.Position, wall.NodeA.Position, wall.NodeB.Position) > maxDistance) continue;

                hit.Add(wall);
            }

            // Returns how many walls were cut, 0 when none were.
            foreach (WallNodeConnection wall in hit) SplitConnection(wall, node);

            return hit.Count;
        }

        // Joins two nodes; an existing wall between them is returned as it is.
        public WallNodeConnection Connect(WallNode a, WallNode b)
        {
            // Null ends and a self-loop yield null, so callers must tolerate a null wall.
            if (a == null || b == null || a == b) return null;

            WallNodeConnection existing = FindConnection(a, b);
            // No duplicate wall is ever added between the same pair, whichever order the two ends
            // are given.
            if (existing != null) return existing;

            WallNodeConnection connection = new WallNodeConnection(a, b);
            _connections.Add(connection);
            MarkTopologyChanged();
            return connection;
        }

        // Two strokes that cross would otherwise never share a corner. This joins a to b through every
        // wall it crosses and every joint lying on the line, in order along it.
        public List<WallNodeConnection> ConnectThrough(WallNode a, WallNode b, float onSegmentDistance)
        {
            List<WallNodeConnection> result = new List<WallNodeConnection>();
            if (a == null || b == null || a == b) return result;

            List<(WallNode node, float t)> waypoints = new List<(WallNode, float)>();
            HashSet<WallNode> seen = new HashSet<WallNode>();

            // Crossings go first, so the joints they create are already in seen and are not added
            // again in the scan below.
            SplitCrossings(a, b, onSegmentDistance, waypoints, seen);

            foreach (WallNode node in _nodes)
            {
                if (node == a || node == b || seen.Contains(node)) continue;

                if (!ProjectOntoSegment(node.Position, a.Position, b.Position, out float t, out float distance)) continue;
                // Joints at or next to either end are skipped; a and b are the ends already.
                if (t <= SegmentEndEpsilon || t >= 1f - SegmentEndEpsilon) continue;
                if (distance > onSegmentDistance) continue;

                waypoints.Add((node, t));
                seen.Add(node);
            }

            // Sorting by t along a to b makes each piece run from one waypoint to the next, never
            // jumping back.
            waypoints.Sort((x, y) => x.t.CompareTo(y.t));

            WallNode previous = a;

            foreach ((WallNode node, float _) in waypoints)
            {
                AddIfNotNull(result, Connect(previous, node));
                previous = node;
            }

            // With no waypoints this is the plain a to b wall.
            AddIfNotNull(result, Connect(previous, b));
            return result;
        }

        // Only a wall on the same level as the new one, and not already ending at either of its nodes, is
        // crossed. The crossing point is rounded to the grid and becomes a joint that splits the wall.
        private void SplitCrossings(WallNode a, WallNode b, float snapDistance,
            List<(WallNode node, float t)> waypoints, HashSet<WallNode> seen)
        {
            Vector3 start = a.Position;
            Vector3 end = b.Position;
            int level = a.Position.y;
            // Iterates over a copy because splitting removes and adds walls; the Contains check
            // skips walls already split earlier in this loop.
            IReadOnlyList<WallNodeConnection> existing = new List<WallNodeConnection>(_connections);

            foreach (WallNodeConnection wall in existing)
            {
                if (!_connections.Contains(wall)) continue;
                if (wall.NodeA == a || wall.NodeA == b || wall.NodeB == a || wall.NodeB == b) continue;
                // Walls on other levels are skipped, so the flat crossing test is only used where
                // both walls share the height.
                if (wall.NodeA.Position.y != level || wall.NodeB.Position.y != level) continue;

                if (!TrySegmentIntersection(start, end, wall.NodeA.Position, wall.NodeB.Position, out Vector3 point))
                    continue;

                // Rounding to the grid keeps the joint on integer cells; with snapDistance it may
                // land on an existing joint instead.
                Vector3Int cell = new Vector3Int(Mathf.RoundToInt(point.x), level, Mathf.RoundToInt(point.z));
                WallNode node = GetOrCreateNode(cell, snapDistance);

                // If the rounded joint is one of the wall's own ends, the wall already ends there
                // and is left whole.
                if (node != wall.NodeA && node != wall.NodeB) SplitConnection(wall, node);
                if (node == a || node == b || !seen.Add(node)) continue;

                ProjectOntoSegment(node.Position, a.Position, b.Position, out float t, out _);
                // Rounding may push t slightly outside 0..1, so it is clamped for sorting.
                waypoints.Add((node, Mathf.Clamp01(t)));
            }
        }

        private void SplitConnection(WallNodeConnection connection, WallNode node)
        {
            // The old wall is removed before the pieces are made, so Connect does not find it and
            // return it again.
            _connections.Remove(connection);

            List<WallNodeConnection> replacements = new List<WallNodeConnection>(2);
            AddIfNotNull(replacements, Connect(connection.NodeA, node));
            AddIfNotNull(replacements, Connect(node, connection.NodeB));

            NotifyReplaced(connection, replacements);
        }

        private static void AddIfNotNull(List<WallNodeConnection> list, WallNodeConnection connection)
        {
            if (connection != null) list.Add(connection);
        }

        // The ends themselves are excluded because those are the very endpoints the two walls share,
        // which is a join, not a crossing. Both walls being on a level means the intersection can be
        // worked in the horizontal plane.
        private static bool TrySegmentIntersection(Vector3 p0, Vector3 p1, Vector3 q0, Vector3 q1, out Vector3 point)
        {
            point = Vector3.zero;

            Vector3 r = p1 - p0;
            Vector3 s = q1 - q0;

            // 2D cross product of the directions in x and z; y is ignored.
            float rxs = r.x * s.z - r.z * s.x;
            if (Mathf.Abs(rxs) < ParallelEpsilon) return false;

            Vector3 qp = q0 - p0;
            float t = (qp.x * s.z - qp.z * s.x) / rxs;
            float u = (qp.x * r.z - qp.z * r.x) / rxs;

            // Both parameters must fall strictly inside their segments, so meeting at or near an
            // end is never a crossing.
            if (t <= SegmentEndEpsilon || t >= 1f - SegmentEndEpsilon) return false;
            if (u <= SegmentEndEpsilon || u >= 1f - SegmentEndEpsilon) return false;

            point = p0 + r * t;
            return true;
        }

        // After a new joint or a move, every wall at the node is routed again through the crossings and
        // joints that now lie on it. Only the walls at the node are looked at.
        public void ResolveCrossingsAround(WallNode node, float distance)
        {
            if (node == null || !_nodes.Contains(node)) return;

            // Peers are gathered first because ConnectThrough edits _connections.
            List<WallNode> peers = new List<WallNode>();

            foreach (WallNodeConnection connection in _connections)
            {
                if (connection.NodeA == node) peers.Add(connection.NodeB);
                else if (connection.NodeB == node) peers.Add(connection.NodeA);
            }

            foreach (WallNode peer in peers)
            {
                WallNodeConnection span = FindConnection(node, peer);
                // A previous peer's rerouting may already have removed or replaced this wall.
                if (span == null) continue;

                _connections.Remove(span);

                IReadOnlyList<WallNodeConnection> pieces = ConnectThrough(node, peer, distance);
                NotifyReplaced(span, pieces);
            }
        }

        public void RemoveConnection(WallNodeConnection connection)
        {
            if (connection == null) return;

            _connections.Remove(connection);
            // Ends left with no walls are removed with it, so deleting a wall leaves no stray
            // joints.
            RemoveIfOrphan(connection.NodeA);
            RemoveIfOrphan(connection.NodeB);
            MarkTopologyChanged();
        }

        public void RemoveNode(WallNode node)
        {
            if (node == null) return;

            // Walls at the node vanish silently, without ConnectionsReplaced.
            _connections.RemoveAll(c => c.NodeA == node || c.NodeB == node);
            _nodes.Remove(node);
            MarkTopologyChanged();
        }

        public void Clear()
        {
            _connections.Clear();
            _nodes.Clear();
            MarkTopologyChanged();
        }

        // A node with exactly two walls running straight through it is merged away: the two walls
        // become one span, and listeners are told which wall replaced them.
        public bool DissolveIfRedundant(WallNode node)
        {
            if (node == null || !_nodes.Contains(node)) return false;

            // Only a joint with exactly two arms is one.
            WallNodeConnection first = null;
            WallNodeConnection second = null;

            foreach (WallNodeConnection connection in _connections)
            {
                if (connection.NodeA != node && connection.NodeB != node) continue;

                if (first == null) first = connection;
                else if (second == null) second = connection;
                else return false;
            }

            // A dead end, a lone node or a node with three or more arms is never dissolved.
            if (first == null || second == null) return false;

            WallNode through = first.NodeA == node ? first.NodeB : first.NodeA;
            WallNode other = second.NodeA == node ? second.NodeB : second.NodeA;

            // Two walls to the same peer would merge into a self-loop.
            if (through == other) return false;
            if (!IsStraightThrough(through.Position, node.Position, other.Position)) return false;

            _connections.Remove(first);
            _connections.Remove(second);

            // An existing wall between the two peers is reused rather than doubled.
            WallNodeConnection merged = FindConnection(through, other) ?? Connect(through, other);
            _nodes.Remove(node);
            MarkTopologyChanged();

            IReadOnlyList<WallNodeConnection> replacement = merged != null
                ? new List<WallNodeConnection> { merged }
                : NoReplacements;

            // Listeners hear once for each of the two old walls, both pointing to the same merged
            // wall.
            NotifyReplaced(first, replacement);
            NotifyReplaced(second, replacement);
            return true;
        }

        // Dissolves the node itself, then each of the nodes it was joined to.
        public void DissolveAround(WallNode node)
        {
            if (node == null) return;

            // Peers are gathered first; dissolving the node removes the walls that name them.
            List<WallNode> peers = new List<WallNode>();

            foreach (WallNodeConnection connection in _connections)
            {
                if (connection.NodeA == node) peers.Add(connection.NodeB);
                else if (connection.NodeB == node) peers.Add(connection.NodeA);
            }

            DissolveIfRedundant(node);

            // A peer may no longer be in the graph; DissolveIfRedundant then returns false.
            foreach (WallNode peer in peers) DissolveIfRedundant(peer);
        }

        public int DissolveRedundantNodes()
        {
            int removed = 0;

            // Iterates a copy because dissolving removes nodes from _nodes.
            foreach (WallNode node in new List<WallNode>(_nodes))
            {
                if (DissolveIfRedundant(node)) removed++;
            }

            return removed;
        }

        // All three points on one level, on one line, and the wall keeps going the same way through
        // the node rather than doubling back.
        private static bool IsStraightThrough(Vector3Int p, Vector3Int node, Vector3Int q)
        {
            if (p.y != node.y || q.y != node.y) return false;

            // long keeps the cross and dot products from overflowing int on large coordinates.
            long ux = node.x - p.x;
            long uz = node.z - p.z;
            long vx = q.x - node.x;
            long vz = q.z - node.z;

            // A non-zero cross product means a bend at the node.
            if (ux * vz - uz * vx != 0L) return false;

            // A positive dot product means the same direction; a wall that doubles back gives a
            // negative one.
            return ux * vx + uz * vz > 0L;
        }

        // Two nodes sit on the same cell when one is dragged onto the other, and without merging them
        // the joint is left holding two coincident endpoints. The dragged node wins; everything
        // attached to the other one is handed over to it, and any wall that thereby ends up joining
        // a node to itself is dropped.
        public WallNode ResolveOverlap(WallNode node)
        {
            if (node == null || !_nodes.Contains(node)) return node;

            WallNode existing = FindNodeAt(node.Position, node);

            // Loops because more than one other node may sit on the same cell.
            while (existing != null)
            {
                MergeInto(existing, node);
                existing = FindNodeAt(node.Position, node);
            }

            return node;
        }

        private WallNode FindNodeAt(Vector3Int cell, WallNode exclude)
        {
            foreach (WallNode candidate in _nodes)
            {
                if (candidate != exclude && candidate.Position == cell) return candidate;
            }

            return null;
        }

        private void MergeInto(WallNode from, WallNode into)
        {
            foreach (WallNodeConnection connection in _connections.FindAll(c => c.NodeA == from || c.NodeB == from))
            {
                _connections.Remove(connection);

                WallNode peer = connection.NodeA == from ? connection.NodeB : connection.NodeA;
                // A peer that is into itself makes Connect return null, so that wall is dropped;
                // an existing wall to the peer is reused.
                WallNodeConnection merged = Connect(into, peer);

                NotifyReplaced(connection, merged != null ? new List<WallNodeConnection> { merged } : NoReplacements);
            }

            _nodes.Remove(from);
            MarkTopologyChanged();
        }

        public WallNode FindNearestNode(Vector3Int position, float maxDistance)
        {
            WallNode best = null;
            float bestDistance = maxDistance;

            foreach (WallNode node in _nodes)
            {
                float distance = Vector3.Distance(position, node.Position);
                // Uses <=, so on a tie the later node in the list wins; nothing beyond maxDistance
                // is returned.
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = node;
                }
            }

            return best;
        }

        public WallNodeConnection FindNearestConnection(Vector3Int position, float maxDistance)
        {
            return FindNearestConnection((Vector3)position, maxDistance);
        }

        public WallNodeConnection FindNearestConnection(Vector3 position, float maxDistance)
        {
            WallNodeConnection best = null;
            float bestDistance = maxDistance;

            foreach (WallNodeConnection connection in _connections)
            {
                float distance = DistanceToSegment(position, connection.NodeA.Position, connection.NodeB.Position);
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = connection;
                }
            }

            return best;
        }

        // Every wall reachable from start through shared joints.
        public List<WallNodeConnection> GetConnectedComponent(WallNodeConnection start)
        {
            List<WallNodeConnection> component = new List<WallNodeConnection>();
            if (start == null) return component;

            HashSet<WallNodeConnection> visitedConnections = new HashSet<WallNodeConnection> { start };
            // Both ends start visited, so neither is queued twice.
            HashSet<WallNode> visitedNodes = new HashSet<WallNode> { start.NodeA, start.NodeB };
            Queue<WallNode> queue = new Queue<WallNode>();

            queue.Enqueue(start.NodeA);
            queue.Enqueue(start.NodeB);
            component.Add(start);

            while (queue.Count > 0)
            {
                WallNode node = queue.Dequeue();

                // Each dequeued node scans every wall, so the cost grows with nodes times walls.
                foreach (WallNodeConnection connection in _connections)
                {
                    if (visitedConnections.Contains(connection)) continue;
                    if (connection.NodeA != node && connection.NodeB != node) continue;

                    visitedConnections.Add(connection);
                    component.Add(connection);

                    WallNode other = connection.NodeA == node ? connection.NodeB : connection.NodeA;
                    if (visitedNodes.Add(other)) queue.Enqueue(other);
                }
            }

            return component;
        }

        public Vector3Int SnapToNode(Vector3Int position, float snapDistance)
        {
            WallNode nearest = FindNearestNode(position, snapDistance);
            return nearest != null ? nearest.Position : position;
        }

        // Segments are drawn flat on the floor. Walls on the current floor take wallColor and all others
        // inactiveColor; nodes show only on the current floor.
        public void Draw(IShapeDrawer draw, Color nodeColor, Color wallColor,
            float nodeRadius, float wallThickness, int currentFloorY, Color inactiveColor)
        {
            foreach (WallNodeConnection connection in _connections)
            {
                // A wall's floor is read from NodeA alone.
                bool current = connection.NodeA.Position.y == currentFloorY;

                draw.Color = current ? wallColor : inactiveColor;
                draw.ThickLine(connection.NodeA.Position, connection.NodeB.Position, wallThickness);
            }

            draw.Color = nodeColor;

            foreach (WallNode node in _nodes)
            {
                if (node.Position.y != currentFloorY) continue;
                draw.Sphere(node.Position, nodeRadius);
            }
        }

        public static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float sqr = ab.sqrMagnitude;
            // A zero-length segment is measured as a point.
            if (sqr < Mathf.Epsilon) return Vector3.Distance(point, a);

            // t is clamped, so a point beyond an end is measured to that end.
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / sqr);

            return Vector3.Distance(point, a + ab * t);
        }

        // The unclamped parameter, and whether it says anything: a zero-length segment gives false.
        // The distance is measured to the clamped point on the segment.
        private static bool ProjectOntoSegment(Vector3 p, Vector3 a, Vector3 b, out float t, out float distance)
        {
            Vector3 ab = b - a;
            float sqr = ab.sqrMagnitude;

            if (sqr < Mathf.Epsilon)
            {
                t = 0f;
                distance = Vector3.Distance(p, a);
                return false;
            }

            t = Vector3.Dot(p - a, ab) / sqr;
            // The clamped t only sets the distance; the returned t stays unclamped, so callers can
            // tell a point past an end.
            distance = Vector3.Distance(p, a + ab * Mathf.Clamp01(t));
            return true;
        }

        private WallNodeConnection FindConnection(WallNode a, WallNode b)
        {
            foreach (WallNodeConnection connection in _connections)
            {
                if ((connection.NodeA == a && connection.NodeB == b) ||
                    (connection.NodeA == b && connection.NodeB == a)) return connection;
            }

            return null;
        }

        private void RemoveIfOrphan(WallNode node)
        {
            foreach (WallNodeConnection connection in _connections)
            {
                // Any remaining wall at the node keeps it.
                if (connection.NodeA == node || connection.NodeB == node) return;
            }

            _nodes.Remove(node);
        }
    }
}
