using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Drives a character along a WorldNavigation route on ANY building level, sampling that level's own
    /// walkable surface at the character's (x, z) every frame.
    ///
    /// Where the level reports no surface (NaN), the character keeps its current height.
    /// </summary>
    public sealed class PathFollower
    {
        public float MoveSpeed = 4f;
        public float TurnSpeed = 540f;
        public float ArriveRadius = 0.15f;

        /// <summary>
        /// Y smoothing rate (per second): how fast the character's height eases toward the sampled surface
        /// height.
        /// </summary>
        public float HeightLerp = 12f;

        readonly WorldNavigation _nav;
        readonly List<Vector3> _smoothed = new List<Vector3>();
        int _index;
        /// <summary>
        /// Level that StickToGround samples; it is updated only when a waypoint is reached.
        /// </summary>
        int _level;

        public PathFollower(WorldNavigation navigation) { _nav = navigation; }

        public int Level { get { return _level; } set { _level = value; } }

        /// <summary>true when it still has waypoints to walk — false once the route is empty or finished</summary>
        public bool IsMoving { get { return _index < _smoothed.Count; } }

        /// <summary>
        /// When true, a shortcut is taken only where navigation also reports the same walkable surface along
        /// the line (SameSurfaceLine); grid line of sight gates it in every case.
        /// </summary>
        public bool PathAware;

        /// <summary>
        /// Set the route to follow, replacing any current one. The path is string-pulled into this
        /// follower's own list, never rewritten in place.
        /// </summary>
        public void SetPath(List<Vector3> raw)
        {
            if (raw == null || raw.Count == 0) { Stop(); return; }
            Smooth(raw, _smoothed);
            // With a single point the index is 0, so that point is walked to.
            _index = _smoothed.Count > 1 ? 1 : 0;   // index 0 is where the character already stands
        }

        public void Stop()
        {
            _smoothed.Clear();
            _index = 0;
        }

        /// <summary>
        /// Move the character forward along the route. Returns true the frame it arrives at the end.
        /// </summary>
        public bool Tick(Transform t)
        {
            if (_index >= _smoothed.Count)
            {
                StickToGround(t);   // no route: just hug the floor below the character's own level
                return false;
            }

            Vector3 waypoint = _smoothed[_index];
            // Movement toward a waypoint samples that waypoint's level, so crossing onto a new
            // level starts before arrival.
            int level = LevelOf(waypoint);

            Vector3 pos = t.position;
            Vector3 flatDelta = new Vector3(waypoint.x - pos.x, 0f, waypoint.z - pos.z);   // XZ only — height is sampled, not steered
            float flatDist = flatDelta.magnitude;

            if (flatDist <= ArriveRadius)
            {
                // The level is committed on arrival, so idle grounding later uses the level just
                // reached.
                _level = level;
                _index++;
                StickToGround(t);
                // True only on the frame the last waypoint is consumed; afterwards IsMoving is
                // false and Tick returns false.
                return _index >= _smoothed.Count;
            }

            Vector3 dir = flatDelta / flatDist;
            // Clamping to the distance keeps the character from passing the waypoint and turning
            // back.
            float step = Mathf.Min(MoveSpeed * Time.deltaTime, flatDist);   // never overshoot the waypoint
            Vector3 next = pos + dir * step;
            next.y = SurfaceY(next.x, next.z, level, pos.y);
            t.position = next;

            Quaternion target = Quaternion.LookRotation(dir, Vector3.up);
            t.rotation = Quaternion.RotateTowards(t.rotation, target, TurnSpeed * Time.deltaTime);
            return false;
        }

        /// <summary>Ease the character toward the current level's surface without horizontal movement.</summary>
        void StickToGround(Transform t)
        {
            Vector3 pos = t.position;
            pos.y = SurfaceY(pos.x, pos.z, _level, pos.y);
            t.position = pos;
        }

        /// <summary>
        /// Drop redundant intermediate waypoints while line-of-sight on the shared grid still holds
        /// (string-pulling). Stops at any level change, so a changeover point between levels is always kept.
        /// Writes into `outp` (cleared first).
        /// </summary>
        void Smooth(List<Vector3> raw, List<Vector3> outp)
        {
            outp.Clear();
            if (raw.Count == 0) return;
            outp.Add(raw[0]);

            int anchor = 0;
            // Each pass appends exactly one point, so the final raw point is always in the output.
            while (anchor < raw.Count - 1)
            {
                int anchorLevel = LevelOf(raw[anchor]);
                int far = anchor + 1;
                // A level change to the next point skips probing, so the changeover point is kept.
                if (LevelOf(raw[far]) == anchorLevel)
                {
                    Vector3Int from = Cell(raw[anchor]);
                    for (int probe = anchor + 2; probe < raw.Count && LevelOf(raw[probe]) == anchorLevel; probe++)
                    {
                        Vector3Int to = Cell(raw[probe]);
                        // The first failed probe ends the scan, so far is the last point reachable
                        // in one straight line.
                        if (!_nav.LineOfSight(from, to)) break;
                        if (PathAware && !_nav.SameSurfaceLine(from, to)) break;
                        far = probe;
                    }
                }
                anchor = far;
                outp.Add(raw[anchor]);
            }
        }

        /// <summary>
        /// Height for the character at (x,z) on the given level, eased from currentY; currentY when there is
        /// no navigation or the level has no surface there.
        /// </summary>
        float SurfaceY(float x, float z, int level, float currentY)
        {
            float target = _nav != null ? _nav.ResolveSurfaceY(x, z, level) : currentY;
            if (float.IsNaN(target)) return currentY;   // no surface here: hold Y
            if (Mathf.Abs(target - currentY) < 0.001f) return target;   // already there: no lerp churn
            // Frame-rate independent easing: at HeightLerp 12 and 1/60 s, about 18% of the gap is
            // closed per frame.
            return Mathf.Lerp(currentY, target, 1f - Mathf.Exp(-HeightLerp * Time.deltaTime));
        }

        /// <summary>
        /// Waypoint Y holds the level index, not a height in metres.
        /// </summary>
        static int LevelOf(Vector3 waypoint) { return Mathf.RoundToInt(waypoint.y); }

        static Vector3Int Cell(Vector3 waypoint)
        {
            // X and z are floored to grid cells; y is rounded to the level.
            return new Vector3Int(Mathf.FloorToInt(waypoint.x), Mathf.RoundToInt(waypoint.y), Mathf.FloorToInt(waypoint.z));
        }
    }
}
