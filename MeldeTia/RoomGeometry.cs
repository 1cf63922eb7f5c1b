using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Plane geometry of wall-node loops, on the nodes' x and z.
    /// </summary>
    public static class RoomGeometry
    {
        /// <summary>
        /// Even-odd ray cast toward +x, closing edge included. Points exactly on an edge may fall
        /// either way.
        /// </summary>
        public static bool ContainsPoint(IReadOnlyList<WallNode> loop, float x, float z)
        {
            var inside = false;
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                Vector3Int a = loop[i].Position;
                Vector3Int b = loop[j].Position;
                if ((a.z > z) != (b.z > z) && x < (b.x - a.x) * (z - a.z) / (b.z - a.z) + a.x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// Shoelace area in x/z: positive for a counter-clockwise loop seen from above with x to the
        /// right and z up, which is the interior side RoomSystem keeps.
        /// </summary>
        public static float SignedArea(IReadOnlyList<WallNode> loop)
        {
            float twice = 0f;
            for (int i = 0; i < loop.Count; i++)
            {
                Vector3Int a = loop[i].Position;
                Vector3Int b = loop[(i + 1) % loop.Count].Position;
                twice += (float)a.x * b.z - (float)b.x * a.z;
            }

            return twice * 0.5f;
        }

        /// <summary>
        /// The area centroid at the floor of the first node, so walls that dangle into the loop and
        /// are walked both ways do not pull it; a loop without area falls back to the mean of its
        /// nodes.
        /// </summary>
        public static Vector3 Centroid(IReadOnlyList<WallNode> loop)
        {
            if (loop.Count == 0)
            {
                return Vector3.zero;
            }

            float area = SignedArea(loop);
            float cx = 0f, cz = 0f;
            if (Mathf.Abs(area) > 1e-6f)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    Vector3Int a = loop[i].Position;
                    Vector3Int b = loop[(i + 1) % loop.Count].Position;
                    float cross = (float)a.x * b.z - (float)b.x * a.z;
                    cx += (a.x + b.x) * cross;
                    cz += (a.z + b.z) * cross;
                }

                cx /= 6f * area;
                cz /= 6f * area;
            }
            else
            {
                foreach (WallNode node in loop)
                {
                    cx += node.Position.x;
                    cz += node.Position.z;
                }

                cx /= loop.Count;
                cz /= loop.Count;
            }

            return new Vector3(cx, loop[0].Position.y, cz);
        }
    }
}
