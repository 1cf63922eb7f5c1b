/*
 * Keeps a list of wall openings and finds the ones that lie on a given wall connection. CollectFor
 * filters openings by height, direction, position along the wall and horizontal distance from it,
 * and RemoveOnConnection reuses it to delete every opening on a wall. Revision rises only when the
 * list changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    public class OpeningSystem
    {
        readonly List<WallOpening> _openings = new List<WallOpening>();

        public IReadOnlyList<WallOpening> Openings => _openings;

        public int Revision { get; private set; }

        public void Add(WallOpening opening)
        {
            if (opening == null)
            {
                return;
            }

            _openings.Add(opening);
            Revision++;
        }

        public void Remove(WallOpening opening)
        {
            if (opening != null && _openings.Remove(opening))
            {
                Revision++;
            }
        }

        public void Clear()
        {
            if (_openings.Count == 0)
            {
                return;
            }

            _openings.Clear();
            Revision++;
        }

        public void RemoveOnConnection(WallNodeConnection connection, float lineTolerance)
        {
            if (connection == null || _openings.Count == 0)
            {
                return;
            }

            // Matches are gathered first because removing from _openings while CollectFor
            // enumerates it would throw; each Remove bumps Revision.
            var hits = new List<WallOpening>();
            CollectFor(connection, lineTolerance, hits);
            foreach (var hit in hits)
            {
                Remove(hit);
            }
        }

        /// Openings on the same floor level as the connection, inside [0, length] along it,
        /// within lineTolerance of it horizontally; directed openings must run parallel to it.
        public void CollectFor(WallNodeConnection connection, float lineTolerance, List<WallOpening> result)
        {
            result.Clear();
            if (connection == null || _openings.Count == 0)
            {
                return;
            }

            var from = (Vector3)connection.NodeA.Position;
            var axis = connection.NodeB.Position - from;
            var length = axis.magnitude;
            // A zero-length wall has no direction to project onto, so it matches nothing.
            if (length < Mathf.Epsilon)
            {
                return;
            }

            var dir = axis / length;
            foreach (var opening in _openings)
            {
                var offset = opening.Center - from;
                // The opening must sit at the wall's base height, which here is NodeA's y.
                if (Mathf.Abs(offset.y) > Mathf.Epsilon)
                {
                    continue;
                }

                // A zero Direction matches any wall. Otherwise the two directions must agree
                // within about 2.6 degrees, pointing either way, because the absolute value of the
                // dot product is used.
                if (opening.Direction.sqrMagnitude > Mathf.Epsilon &&
                    Mathf.Abs(Vector3.Dot(dir, opening.Direction.normalized)) < 0.999f)
                {
                    continue;
                }

                // Example: for the wall (0,0,0)-(4,0,0), an opening at (1.5,0,0.1) and a tolerance
                // of 0.2, along is 1.5, which lies within [0,4]. The horizontal perpendicular is
                // 0.1, so the opening is collected.
                var along = Vector3.Dot(offset, dir);
                if (along < 0f || along > length)
                {
                    continue;
                }

                var perpendicular = offset - dir * along;
                perpendicular.y = 0f;
                if (perpendicular.magnitude > lineTolerance)
                {
                    continue;
                }

                result.Add(opening);
            }
        }

        public WallOpening FindNearest(Vector3 point, float maxDistance)
        {
            WallOpening best = null;
            var bestDistance = maxDistance;
            foreach (var opening in _openings)
            {
                var d = opening.Center - point;
                // Distance is measured in the horizontal plane only, and the inclusive bound lets
                // a later opening win a tie.
                d.y = 0f;
                var distance = d.magnitude;
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = opening;
                }
            }

            return best;
        }
    }
}
