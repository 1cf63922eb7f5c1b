using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// An opening cut in a floor slab: its outline in building-local x and z (stored in Vector2.y)
    /// on one floor. The outline does not change once cut, so the centroid is worked out once.
    /// </summary>
    public class FloorHole
    {
        readonly List<Vector2> _outline;

        public FloorHole(List<Vector2> outline, int floorY)
        {
            _outline = outline;
            FloorY = floorY;
            Centroid = CentroidOf(outline);
        }

        public IReadOnlyList<Vector2> Outline => _outline;

        public int FloorY { get; }

        /// <summary>
        /// Area centroid in x and z; the mean of the points when the outline has no area.
        /// </summary>
        public Vector2 Centroid { get; }

        static Vector2 CentroidOf(List<Vector2> outline)
        {
            if (outline == null || outline.Count == 0)
            {
                return Vector2.zero;
            }

            float twiceArea = 0f;
            Vector2 sum = Vector2.zero;
            for (int i = 0; i < outline.Count; i++)
            {
                Vector2 a = outline[i];
                Vector2 b = outline[(i + 1) % outline.Count];
                float cross = a.x * b.y - b.x * a.y;
                twiceArea += cross;
                sum += (a + b) * cross;
            }

            if (Mathf.Abs(twiceArea) > 1e-6f)
            {
                return sum / (3f * twiceArea);
            }

            Vector2 mean = Vector2.zero;
            foreach (Vector2 point in outline)
            {
                mean += point;
            }

            return mean / outline.Count;
        }
    }
}
