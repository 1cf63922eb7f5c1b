using UnityEngine;

namespace MeldeTia
{
    // IShapeDrawer over UnityEngine.Gizmos, for OnDrawGizmos. A matrix set through the interface goes
    // through Gizmos.matrix, so it composes with whatever the caller has done to Gizmos itself.
    public sealed class GizmoShapeDrawer : IShapeDrawer
    {
        public Color Color { set => Gizmos.color = value; }

        public Matrix4x4 Matrix
        {
            set
            {
                Gizmos.matrix = value;
            }
        }

        public void Line(Vector3 a, Vector3 b) => Gizmos.DrawLine(a, b);

        public void ThickLine(Vector3 a, Vector3 b, float width)
        {
            Vector3 d = b - a;
            // Height is dropped, so the cube lies flat even when the ends differ in y.
            d.y = 0f;
            float length = d.magnitude;

            if (length < Mathf.Epsilon)
            {
                // A zero-length span draws as a dot with diameter equal to the width.
                Gizmos.DrawSphere(a, width * 0.5f);
                return;
            }

            // Gizmos has no thick line: a flat cube on the segment, oriented along it.
            Matrix4x4 matrix = Gizmos.matrix;
            Quaternion rotation = Quaternion.LookRotation(d / length, Vector3.up);
            Gizmos.matrix = matrix * Matrix4x4.TRS((a + b) * 0.5f, rotation, Vector3.one);
            // 0.02 is the slab's fixed thickness; its z length spans the segment in the rotated
            // frame.
            Gizmos.DrawCube(Vector3.zero, new Vector3(width, 0.02f, length));
            Gizmos.matrix = matrix;
        }

        public void Sphere(Vector3 center, float radius) => Gizmos.DrawSphere(center, radius);

        public void WireCube(Vector3 center, Vector3 size) => Gizmos.DrawWireCube(center, size);
    }
}
