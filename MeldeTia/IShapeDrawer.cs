using UnityEngine;

namespace MeldeTia
{
    // Room loops, walls and outlines are the one way the designer recognises a room, and a Gizmo draws
    // only on the scene view: it never reaches a camera, and it does not exist in a build at all. One
    // primitive set, two recipients.
    //
    // Coordinates are the caller's space; anything the caller has done with Gizmos.matrix or a matrix
    // property is the caller's business, and on the runtime path the implementation brings its own.
    public interface IShapeDrawer
    {
        // Gizmos takes the colour at draw time and GL at any time between Begin and Flush; the callers
        // set it immediately before each primitive, which satisfies both.
        Color Color { set; }

        // The transform applied to every vertex from here on. Indispensable with GL, which has no
        // model matrix.
        Matrix4x4 Matrix { set; }

        /// <summary>
        /// A hairline on both paths.
        /// </summary>
        void Line(Vector3 a, Vector3 b);

        // Gizmos.DrawLine is a hairline at every editor zoom, so a thick line is a flat cube oriented
        // along the segment on the Gizmos path and two triangles on the runtime path.
        void ThickLine(Vector3 a, Vector3 b, float width);

        /// <summary>
        /// Drawn as a flat disc on the GL path.
        /// </summary>
        void Sphere(Vector3 center, float radius);

        void WireCube(Vector3 center, Vector3 size);
    }
}
