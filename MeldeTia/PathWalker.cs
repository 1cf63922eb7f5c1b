using System.Collections.Generic;
using UnityEngine;
using MeldeTia.Terrain;

namespace MeldeTia
{
    /// <summary>
    /// Walks a character along a list of WORLD-SPACE points across the whole terrain — the analog of
    /// PathFollower, but for XZ route points rather than per-level grid waypoints. Speed, turning and arrival
    /// radius are plain public fields set by the owner per use.
    /// </summary>
    public sealed class PathWalker
    {
        public float MoveSpeed = 3.2f;
        public float TurnSpeed = 480f;
        public float ArriveRadius = 0.2f;

        /// Metres ABOVE the sampled terrain surface for the character's feet (the pivot offset).
        public float SurfaceOffset;
        List<Vector3> _points;
        int _index;

        public bool IsMoving { get { return _points != null && _index < _points.Count; } }

        /// <summary>Begin (or replace) traversal of WORLD-SPACE points. The first point is where the character
        /// already stands, so traversal starts at the second to avoid a zero-length step.</summary>
        public void SetRoute(List<Vector3> points)
        {
            // The caller's list is kept by reference, so editing it later changes the route being
            // walked.
            _points = points;
            // A single point or empty list leaves the index at the count, so IsMoving is false at
            // once.
            _index = (points != null && points.Count > 1) ? 1 : (points != null ? points.Count : 0);
        }

        public void Stop()
        {
            _points = null;
            _index = 0;
        }

        /// <summary>Advance along the route. Returns true the frame it arrives at the end.</summary>
        public bool Tick(Transform t)
        {
            if (!IsMoving) { Drape(t); return false; }

            Vector3 target = _points[_index];
            Vector3 pos = t.position;
            Vector3 flat = new Vector3(target.x - pos.x, 0f, target.z - pos.z);
            float dist = flat.magnitude;

            if (dist <= ArriveRadius)
            {
                _index++;
                Drape(t);
                // True only on the frame the final point is passed.
                return !IsMoving;
            }

            Vector3 dir = flat / dist;
            float step = Mathf.Min(MoveSpeed * Time.deltaTime, dist);   // never overshoot the waypoint
            Vector3 next = pos + dir * step;
            next.y = SurfaceY(next.x, next.z);
            t.position = next;

            Quaternion targetRot = Quaternion.LookRotation(dir, Vector3.up);
            t.rotation = Quaternion.RotateTowards(t.rotation, targetRot, TurnSpeed * Time.deltaTime);
            return false;
        }

        /// <summary>Snap the character onto the terrain surface with no horizontal movement.</summary>
        void Drape(Transform t)
        {
            Vector3 pos = t.position;
            pos.y = SurfaceY(pos.x, pos.z);
            t.position = pos;
        }

        /// <summary>
        /// Terrain height at (x, z) plus the pivot offset — the single place the character reads the terrain
        /// surface while walking.
        /// </summary>
        float SurfaceY(float x, float z)
        {
            // Height falls back to 0 when no terrain is active, so the character sits at the
            // offset above world zero.
            float ground = TerrainController.Active != null ? TerrainController.Active.SampleHeight(x, z) : 0f;
            return ground + SurfaceOffset;
        }
    }
}
