using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// The walkway navigation the guests route on: the nodes and segments of the scene's path network,
    /// a route being the shortest chain of segments between the nodes nearest its two ends. Nodes
    /// marked non-navigable are left out, so guests neither go to them nor pass through them. A route
    /// ends at the point asked for: the leg from the last node to a goal off the nodes, and from a start
    /// off the walkways to the first node, goes through the scene's <see cref="WorldNavigation"/>
    /// pathfinder, so it keeps to the walls and goes in and out by a door.
    /// </summary>
    public class PathNavService : MonoBehaviour
    {
        [Tooltip("The path tool whose network the guests walk. Auto-found if empty.")]
        [SerializeField] private PathToolController paths;

        [Tooltip("The pathfinder that walks the legs off the walkways. Auto-found if empty.")]
        [SerializeField] private WorldNavigation navigation;

        /// <summary>The enabled service, or null.</summary>
        public static PathNavService Active { get; private set; }

        private PathNetwork Network => paths != null ? paths.Network : null;

        /// <summary>True once there is a node to route from.</summary>
        public bool Ready => Network != null && Network.Nodes.Count > 0;

        /// <summary>Changes whenever the network does, so routes can be asked again.</summary>
        public int Version => Network != null ? Network.Revision : 0;

        private void Awake()
        {
            if (paths == null) paths = FindFirstObjectByType<PathToolController>();
            if (navigation == null) navigation = FindFirstObjectByType<WorldNavigation>();
        }

        private void OnEnable() => Active = this;

        private void OnDisable()
        {
            if (Active == this) Active = null;
        }

        public bool TryNearestNode(Vector3 point, out Vector3 node)
        {
            PathNode nearest = Nearest(point);
            node = nearest != null ? nearest.Position : default;
            return nearest != null;
        }

        /// <summary>A node joined by segments to the node nearest <paramref name="from"/>, itself included.</summary>
        public bool TryRandomReachableNode(Vector3 from, System.Random rng, out Vector3 node)
        {
            node = default;
            PathNode start = Nearest(from);
            if (start == null) return false;
            var reachable = new List<PathNode>(Distances(start).Keys);
            node = reachable[rng.Next(reachable.Count)].Position;
            return true;
        }

        /// <summary>
        /// The node positions along the shortest chain of segments from the node nearest
        /// <paramref name="from"/> to the node nearest <paramref name="to"/>, then on to
        /// <paramref name="to"/> itself where it is not that node, and led in from
        /// <paramref name="from"/> where it is off the walkways; no points when the two nodes are
        /// not joined or the pathfinder cannot walk a leg.
        /// </summary>
        public PathRequest RequestRoute(Vector3 from, Vector3 to)
        {
            var route = new List<Vector3>();
            PathNode start = Nearest(from), goal = Nearest(to);
            if (start != null && goal != null)
            {
                Dictionary<PathNode, PathNode> previous = new Dictionary<PathNode, PathNode>();
                if (Distances(start, previous).ContainsKey(goal))
                {
                    for (PathNode n = goal; n != null; n = previous.TryGetValue(n, out PathNode p) ? p : null)
                        route.Insert(0, n.Position);
                    bool offWalkway = navigation == null || !navigation.OnPath(Mathf.FloorToInt(from.x), Mathf.FloorToInt(from.z));
                    List<Vector3> head = offWalkway ? Leg(from, start.Position) : new List<Vector3>();
                    List<Vector3> tail = to.Equals(goal.Position) ? new List<Vector3>() : Leg(to, goal.Position);
                    if (head == null || tail == null)
                    {
                        route.Clear();
                    }
                    else
                    {
                        tail.Reverse();
                        route.InsertRange(0, head);
                        route.AddRange(tail);
                    }
                }
            }

            var request = new PathRequest();
            request.Complete(route);
            return request;
        }

        /// <summary>
        /// The ground cells the pathfinder walks from <paramref name="point"/> to the cell of
        /// <paramref name="node"/>, beginning at the point itself and leaving the node's cell out;
        /// null when it finds no way. The search starts at the point, so a point shut in by walls
        /// fails at once rather than after the whole area. Without a pathfinder the leg is straight.
        /// </summary>
        private List<Vector3> Leg(Vector3 point, Vector3 node)
        {
            if (navigation == null) return new List<Vector3> { point };
            navigation.RebuildIfDirty();
            int ground = navigation.Graph.GroundLevel;
            List<Vector3> leg = navigation.Pathfinder.FindPath(
                navigation.CellOf(point.x, ground, point.z), navigation.CellOf(node.x, ground, node.z));
            if (leg == null) return null;
            if (leg.Count > 1) leg.RemoveAt(leg.Count - 1);
            leg[0] = point;
            return leg;
        }

        private PathNode Nearest(Vector3 point) => Network?.FindNearestNode(point, float.MaxValue, n => !n.NonNavigable);

        /// <summary>Dijkstra over the segments by their length on the ground.</summary>
        private Dictionary<PathNode, float> Distances(PathNode start, Dictionary<PathNode, PathNode> previous = null)
        {
            var distance = new Dictionary<PathNode, float> { [start] = 0f };
            var open = new List<PathNode> { start };
            var done = new HashSet<PathNode>();
            while (open.Count > 0)
            {
                open.Sort((a, b) => distance[a].CompareTo(distance[b]));
                PathNode current = open[0];
                open.RemoveAt(0);
                if (!done.Add(current)) continue;
                foreach (PathSegment segment in Network.Segments)
                {
                    PathNode next = segment.Other(current);
                    if (next == null || next.NonNavigable || done.Contains(next)) continue;
                    Vector3 step = next.Position - current.Position;
                    float d = distance[current] + new Vector2(step.x, step.z).magnitude;
                    if (distance.TryGetValue(next, out float known) && known <= d) continue;
                    distance[next] = d;
                    if (previous != null) previous[next] = current;
                    open.Add(next);
                }
            }

            return distance;
        }
    }
}
