using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    // IShapeDrawer over UnityEngine.GL, for the runtime paths that cannot use Gizmos at all: a camera
    // render and a build. A Gizmo only paints on the scene view and is compiled out of a build.
    //
    // Begin() clears what was recorded; Flush() emits it and has to run inside a rendering pass, because
    // GL only exists there. FillMesh() hands the recorded triangles over as a mesh instead.
    public sealed class GLShapeDrawer : IShapeDrawer
    {
        /// <summary>
        /// 24 segments give each wedge an angle of 15 degrees.
        /// </summary>
        private const int RingSegments = 24;

        private struct Vert
        {
            public Vector3 Position;
            public Color Color;
        }

        private readonly List<Vert> _lines = new List<Vert>();
        private readonly List<Vert> _triangles = new List<Vert>();

        private Color _color = Color.white;
        private Matrix4x4 _matrix = Matrix4x4.identity;

        public Color Color { set => _color = value; }

        public Matrix4x4 Matrix { set => _matrix = value; }

        public void Begin()
        {
            _lines.Clear();
            _triangles.Clear();
        }

        // Triangles first, then lines on top.
        public void Flush()
        {
            if (_triangles.Count > 0)
            {
                // Each colour and vertex pair is sent in the order recorded, so every three
                // vertices form one triangle.
                GL.Begin(GL.TRIANGLES);

                for (int i = 0; i < _triangles.Count; i++)
                {
                    GL.Color(_triangles[i].Color);
                    GL.Vertex(_triangles[i].Position);
                }

                GL.End();
            }

            if (_lines.Count > 0)
            {
                GL.Begin(GL.LINES);

                for (int i = 0; i < _lines.Count; i++)
                {
                    GL.Color(_lines[i].Color);
                    GL.Vertex(_lines[i].Position);
                }

                GL.End();
            }
        }

        public void Line(Vector3 a, Vector3 b)
        {
            _lines.Add(new Vert { Position = _matrix.MultiplyPoint3x4(a), Color = _color });
            _lines.Add(new Vert { Position = _matrix.MultiplyPoint3x4(b), Color = _color });
        }

        public void ThickLine(Vector3 a, Vector3 b, float width)
        {
            Vector3 d = b - a;
            d.y = 0f;
            float length = d.magnitude;

            if (length < Mathf.Epsilon)
            {
                Sphere(a, width * 0.5f);
                return;
            }

            // The perpendicular in x and z, scaled to half the width, so the quad is width wide:
            // length 4 and width 0.5 give a side of 0.25.
            Vector3 side = new Vector3(-d.z, 0f, d.x) / length * (width * 0.5f);
            Vector3 a0 = a - side, a1 = a + side, b0 = b - side, b1 = b + side;

            AddTriangle(a0, b0, b1);
            AddTriangle(a0, b1, a1);
        }

        /// <summary>
        /// A flat disc in the x and z plane made of fan triangles, not a true sphere.
        /// </summary>
        public void Sphere(Vector3 center, float radius)
        {
            // The last step of the loop reaches angle 2π, which closes the ring back on first.
            Vector3 first = center + new Vector3(radius, 0f, 0f);
            Vector3 previous = first;

            for (int i = 1; i <= RingSegments; i++)
            {
                float angle = i / (float)RingSegments * Mathf.PI * 2f;
                Vector3 point = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);

                AddTriangle(center, previous, point);
                previous = point;
            }
        }

        public void WireCube(Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;

            Vector3 a = center + new Vector3(-h.x, -h.y, -h.z);
            Vector3 b = center + new Vector3( h.x, -h.y, -h.z);
            Vector3 c = center + new Vector3( h.x, -h.y,  h.z);
            Vector3 d = center + new Vector3(-h.x, -h.y,  h.z);
            Vector3 e = center + new Vector3(-h.x,  h.y, -h.z);
            Vector3 f = center + new Vector3( h.x,  h.y, -h.z);
            Vector3 g = center + new Vector3( h.x,  h.y,  h.z);
            Vector3 i = center + new Vector3(-h.x,  h.y,  h.z);

            Line(a, b); Line(b, c); Line(c, d); Line(d, a);
            Line(e, f); Line(f, g); Line(g, i); Line(i, e);
            Line(a, e); Line(b, f); Line(c, g); Line(d, i);
        }

        /// <summary>
        /// Kept between calls so FillMesh reuses its lists instead of allocating new ones.
        /// </summary>
        private readonly List<Vector3> _meshVerts = new List<Vector3>();
        private readonly List<Color>   _meshColors = new List<Color>();
        private readonly List<int>     _meshIndices = new List<int>();

        // The recorded triangles as a mesh, for callers that draw with a mesh rather than GL.
        public void FillMesh(Mesh mesh)
        {
            _meshVerts.Clear();
            _meshColors.Clear();
            _meshIndices.Clear();

            for (int i = 0; i < _triangles.Count; i++)
            {
                _meshVerts.Add(_triangles[i].Position);
                _meshColors.Add(_triangles[i].Color);
                // Vertices are never shared; index i is vertex i, three per triangle.
                _meshIndices.Add(i);
            }

            mesh.Clear();
            // An empty recording leaves the mesh cleared.
            if (_meshVerts.Count == 0) return;

            mesh.SetVertices(_meshVerts);
            mesh.SetColors(_meshColors);
            mesh.SetTriangles(_meshIndices, 0);
        }

        // Triangles are recorded in the order the vertices are given, already transformed by the
        // current matrix and tinted with the current colour.
        private void AddTriangle(Vector3 a, Vector3 b, Vector3 c)
        {
            // Points are transformed when recorded, so changing Matrix later does not move shapes
            // already added.
            _triangles.Add(new Vert { Position = _matrix.MultiplyPoint3x4(a), Color = _color });
            _triangles.Add(new Vert { Position = _matrix.MultiplyPoint3x4(b), Color = _color });
            _triangles.Add(new Vert { Position = _matrix.MultiplyPoint3x4(c), Color = _color });
        }
    }
}
