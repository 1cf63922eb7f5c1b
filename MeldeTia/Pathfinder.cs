/*
 * Runs A* between cells of a navigation snapshot, either on the calling thread or on a thread-pool
 * task that reports through a PathRequest. Each entry point takes the graph's snapshot on the
 * calling thread and converts world positions through that same snapshot. Search orders cells in a
 * private min-heap by cost so far plus heuristic and records each cell's predecessor. Reconstruct
 * turns those links into world positions, and a null result means a blocked endpoint or no route.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace MeldeTia
{
    public class Pathfinder
    {
        private readonly INavGraph _graph;

        public Pathfinder(INavGraph graph)
        {
            _graph = graph;
        }


        public List<Vector3> FindPath(Vector3 startWorld, Vector3 goalWorld)
        {
            var snap = _graph.Snapshot();
            return Search(snap, snap.WorldToCell(startWorld), snap.WorldToCell(goalWorld));
        }


        public List<Vector3> FindPath(Vector3Int startCell, Vector3Int goalCell) => Search(_graph.Snapshot(), startCell, goalCell);

        /// <summary>
        /// Taking the snapshot before Task.Run fixes which layout the search sees, and an exception
        /// from the search is stored on the request through Fail instead of being left on the task.
        /// </summary>
        public PathRequest FindPathAsync(Vector3Int startCell, Vector3Int goalCell)
        {
            var snapshot = _graph.Snapshot();
            var req = new PathRequest();
            Task.Run(() =>
            {
                try { req.Complete(Search(snapshot, startCell, goalCell)); }
                catch (Exception e) { req.Fail(e); }
            });
            return req;
        }

        public PathRequest FindPathAsync(Vector3 startWorld, Vector3 goalWorld)
        {
            var snapshot = _graph.Snapshot();
            var start = snapshot.WorldToCell(startWorld);
            var goal = snapshot.WorldToCell(goalWorld);
            var req = new PathRequest();
            Task.Run(() =>
            {
                try { req.Complete(Search(snapshot, start, goal)); }
                catch (Exception e) { req.Fail(e); }
            });
            return req;
        }

        private static List<Vector3> Search(INavSnapshot snapshot, Vector3Int start, Vector3Int goal)
        {
            if (!snapshot.IsWalkable(start) || !snapshot.IsWalkable(goal)) return null;

            // The start never gets a predecessor entry, which is what stops Reconstruct.
            var came = new Dictionary<Vector3Int, Vector3Int>();
            var gScore = new Dictionary<Vector3Int, float> { [start] = 0f };
            var closed = new HashSet<Vector3Int>();
            var open = new MinHeap();
            open.Push(start, snapshot.Heuristic(start, goal));

            var buffer = new List<NavStep>(12);

            while (open.Count > 0)
            {
                // The goal is accepted when it is popped, not when it is pushed, so a cheaper
                // route found later can still win.
                var current = open.Pop();
                if (current == goal) return Reconstruct(snapshot, came, current);
                // The heap has no decrease-key, so a cell may be queued several times; only its
                // first pop expands it.
                if (!closed.Add(current)) continue;

                snapshot.GetNeighbours(current, buffer);
                foreach (var step in buffer)
                {
                    if (closed.Contains(step.Cell)) continue;
                    var tentative = gScore[current] + step.Cost;
                    // Only strictly cheaper routes replace a known one: if a cell is known at 5
                    // and the new route also costs 5, the first predecessor stays.
                    if (gScore.TryGetValue(step.Cell, out var known) && tentative >= known)
                        continue;
                    came[step.Cell] = current;
                    gScore[step.Cell] = tentative;
                    // A current cost of 3, a step cost of 1 and a heuristic of 4 push the cell at
                    // priority 8.
                    open.Push(step.Cell, tentative + snapshot.Heuristic(step.Cell, goal));
                }
            }

            return null;
        }

        private static List<Vector3> Reconstruct(
            INavSnapshot snapshot, Dictionary<Vector3Int, Vector3Int> came, Vector3Int current)
        {
            // When start equals goal, came is empty and the path is that one cell; otherwise the
            // goal-to-start walk is reversed.
            var cells = new List<Vector3Int> { current };
            while (came.TryGetValue(current, out var prev))
            {
                current = prev;
                cells.Add(current);
            }
            cells.Reverse();

            var worlds = new List<Vector3>(cells.Count);
            foreach (var c in cells)
                worlds.Add(snapshot.CellToWorld(c));
            return worlds;
        }


        private class MinHeap
        {
            private readonly List<(float priority, Vector3Int cell)> _items = new();
            public int Count => _items.Count;

            public void Push(Vector3Int cell, float priority)
            {
                _items.Add((priority, cell));
                int i = _items.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (_items[parent].priority <= _items[i].priority) break;
                    (_items[parent], _items[i]) = (_items[i], _items[parent]);
                    i = parent;
                }
            }

            /// <summary>
            /// Needs a non-empty heap, which Search checks through Count. The last item moves to
            /// the root and sinks toward its smaller child.
            /// </summary>
            public Vector3Int Pop()
            {
                var top = _items[0].cell;
                int last = _items.Count - 1;
                _items[0] = _items[last];
                _items.RemoveAt(last);

                int i = 0, n = _items.Count;
                while (true)
                {
                    int l = 2 * i + 1, r = 2 * i + 2, smallest = i;
                    if (l < n && _items[l].priority < _items[smallest].priority) smallest = l;
                    if (r < n && _items[r].priority < _items[smallest].priority) smallest = r;
                    if (smallest == i) break;
                    (_items[i], _items[smallest]) = (_items[smallest], _items[i]);
                    i = smallest;
                }
                return top;
            }
        }
    }
}
