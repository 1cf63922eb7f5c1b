/*
 * Collects quads and triangles into separate groups keyed by path type index and PathBucket, then
 * merges them into one Unity mesh with one submesh per group. Callers make any number of AddQuad
 * and AddTriangle calls, then call FillMesh. FillMesh rebuilds the mesh and fills a PathSubmesh
 * list whose entries line up with the submesh indices. The groups are never emptied here, so a
 * later FillMesh call includes everything added so far.
 */
using System.Collections.Generic;

using UnityEngine;

using UnityEngine.Rendering;

namespace MeldeTia {

    /// Mesh builder shared by every path chunk.

    /// Geometry accumulates per (typeIndex, bucket) into submeshes so each

    /// style's surface material is one true submesh.

    ///

    /// Winding is corrected per face against its declared normal.

    public sealed class PathMeshAccumulator {

        /// <summary>
        /// Parallel per-vertex lists for one group; the triangle indices in it are local to this
        /// group.
        /// </summary>
        private sealed class Bucket {

            public readonly List<Vector3> Vertices = new List<Vector3>();

            public readonly List<Vector3> Normals = new List<Vector3>();

            public readonly List<Vector2> Uvs = new List<Vector2>();

            public readonly List<Vector4> Layers = new List<Vector4>();

            public readonly List<int> Triangles = new List<int>();

        }

        public const int SurfaceBucketType = 0;
        private readonly Dictionary<int, Bucket> _buckets = new Dictionary<int, Bucket>();

        private Bucket Get(int type, PathBucket bucket) {
            // Packs type and bucket into one key. For example, type 3 with bucket value 1 gives 7,
            // which FillMesh decodes as 7/2 = 3 and 7%2 = 1. This round-trips only for bucket
            // values 0 and 1. Negative types are clamped to 0 and share type 0's groups.
            int key = Mathf.Max(0, type) * 2 + (int)bucket;

            if (!_buckets.TryGetValue(key, out Bucket b)) {
                _buckets[key] = b = new Bucket();
            }

            return b;
        }

        /// Adds a quad ordered a->b->c->d with a single declared normal.

        public void AddQuad(int type, PathBucket bucket, Vector3 a, Vector3 b, Vector3 c, Vector3 d,

                            Vector3 normal, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud,

                            Vector4 layer) {
            // A near-zero normal cannot orient the face, so the whole quad is dropped and nothing
            // is added.
            if (normal.sqrMagnitude < 1e-10f) {

                return;

            }

            normal.Normalize();

            // Only triangle a-b-c is tested, so d is expected to lie in the same plane. For
            // example, a=(0,0,0), b=(1,0,0), c=(1,0,1) gives the cross product (0,-1,0). Against
            // the normal (0,1,0) the dot product is -1, so the winding is flipped to face the
            // normal.
            bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f;

            Bucket bk = Get(type, bucket);

            // The base index is local to the group; FillMesh adds the group's offset later.
            int i = bk.Vertices.Count;

            bk.Vertices.Add(a);
            bk.Vertices.Add(b);
            bk.Vertices.Add(c);
            bk.Vertices.Add(d);

            bk.Normals.Add(normal); bk.Normals.Add(normal); bk.Normals.Add(normal); bk.Normals.Add(normal);

            bk.Uvs.Add(ua);
            bk.Uvs.Add(ub);
            bk.Uvs.Add(uc);
            bk.Uvs.Add(ud);

            bk.Layers.Add(layer); bk.Layers.Add(layer); bk.Layers.Add(layer); bk.Layers.Add(layer);

            // Splits the quad along the a-c diagonal into a-b-c and a-c-d. The flipped branch
            // reverses both triangles.
            if (!flip) {

                bk.Triangles.Add(i); bk.Triangles.Add(i + 1); bk.Triangles.Add(i + 2);

                bk.Triangles.Add(i); bk.Triangles.Add(i + 2); bk.Triangles.Add(i + 3);

            }

            else {

                bk.Triangles.Add(i); bk.Triangles.Add(i + 2); bk.Triangles.Add(i + 1);

                bk.Triangles.Add(i); bk.Triangles.Add(i + 3); bk.Triangles.Add(i + 2);

            }

        }

        /// Adds a triangle ordered a->b->c with a single declared normal.

        public void AddTriangle(int type, PathBucket bucket, Vector3 a, Vector3 b, Vector3 c,

                                Vector3 normal, Vector2 ua, Vector2 ub, Vector2 uc,

                                Vector4 la, Vector4 lb, Vector4 lc) {

            if (normal.sqrMagnitude < 1e-10f) return;

            normal.Normalize();

            bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), normal) < 0f;

            Bucket bk = Get(type, bucket);

            int i = bk.Vertices.Count;

            bk.Vertices.Add(a); bk.Vertices.Add(b); bk.Vertices.Add(c);

            bk.Normals.Add(normal); bk.Normals.Add(normal); bk.Normals.Add(normal);

            bk.Uvs.Add(ua); bk.Uvs.Add(ub); bk.Uvs.Add(uc);

            // Unlike AddQuad, each corner here gets its own layer vector.
            bk.Layers.Add(la); bk.Layers.Add(lb); bk.Layers.Add(lc);

            if (!flip) { bk.Triangles.Add(i); bk.Triangles.Add(i + 1); bk.Triangles.Add(i + 2); }

            else { bk.Triangles.Add(i); bk.Triangles.Add(i + 2); bk.Triangles.Add(i + 1); }

        }

        public void FillMesh(Mesh mesh, List<PathSubmesh> descs) {

            mesh.Clear();

            descs.Clear();

            var keys = new List<int>(_buckets.Keys);

            // Sorting orders the submeshes by type first and then by bucket, so their order does
            // not depend on dictionary order.
            keys.Sort();

            var verts = new List<Vector3>();

            var normals = new List<Vector3>();

            var uvs = new List<Vector2>();

            var layers = new List<Vector4>();

            var subs = new List<int[]>(keys.Count);

            foreach (int k in keys) {

                Bucket b = _buckets[k];

                // Rebases this group's local triangle indices onto its position in the merged
                // vertex list.
                int offset = verts.Count;

                verts.AddRange(b.Vertices);

                normals.AddRange(b.Normals);

                uvs.AddRange(b.Uvs);

                layers.AddRange(b.Layers);

                var tris = new int[b.Triangles.Count];

                for (int i = 0; i < tris.Length; i++) {

                    tris[i] = b.Triangles[i] + offset;
                }
                subs.Add(tris);

                // Each description is added at the same index as its submesh in subs.
                descs.Add(new PathSubmesh { Type = k / 2, Bucket = (PathBucket)(k % 2) });

            }

            // More than 65535 vertices cannot be addressed with 16-bit indices. This must be set
            // before SetTriangles.
            mesh.indexFormat = verts.Count > ushort.MaxValue
                ? IndexFormat.UInt32
                : IndexFormat.UInt16;

            mesh.SetVertices(verts);

            mesh.SetNormals(normals);

            mesh.SetUVs(0, uvs);

            // The layer vectors go into UV channel 1 as full Vector4 values.
            mesh.SetUVs(1, layers);

            // The submesh count must be set before triangles are assigned by submesh index. With
            // no groups it is 0 and the mesh stays empty.
            mesh.subMeshCount = subs.Count;

            for (int s = 0; s < subs.Count; s++) {

                mesh.SetTriangles(subs[s], s);
            }
            mesh.RecalculateBounds();

        }

    }

}
