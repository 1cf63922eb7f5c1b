/*
 * Builds one floor mesh for a single level from painted floor cells. Each painted cell on that
 * level becomes an upward-facing unit quad, and cells are grouped into buckets keyed by the style
 * built from their catalog entry and colour. The buckets are then joined into one vertex stream
 * with one submesh per bucket, in first-seen order. The returned list lines up with the submesh
 * indices, so a caller can assign materials by index. The mesh is cleared and fully rewritten on
 * every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Builds the painted-floor mesh and returns the submesh palette.
    /// </summary>
    public static class FloorPaintMeshBuilder
    {
        /// <summary>
        /// Fills <paramref name="mesh"/> with one submesh per distinct painted floor style and returns the palette.
        /// Returns an empty list when nothing is painted.
        /// </summary>
        public static List<WallSurfaceStyle> Build(SurfacePaintSystem surfaces, SurfaceStyleCatalog catalog,
            int clipY, float lift, float floorOffset, float tileSize, Mesh mesh)
        {
            var buckets = new Dictionary<WallSurfaceStyle, Bucket>();
            var order = new List<WallSurfaceStyle>();

            // Keeps the UV division finite when tileSize is zero or negative. With tileSize 2, a
            // corner at x = 3.5 gets u = 1.75.
            float safeTileSize = Mathf.Max(tileSize, Mathf.Epsilon);
            // All quads share one height, for example clipY 3, floorOffset 0.1 and lift 0.01 give
            // y = 3.11.
            float y = clipY + floorOffset + lift;

            if (surfaces != null && catalog != null)
            {
                foreach (KeyValuePair<Vector3Int, SurfacePaintSystem.PaintedFloor> kv in surfaces.FloorCells)
                {
                    Vector3Int cell = kv.Key;
                    // Only cells on the requested level are emitted; painted cells on other levels
                    // are skipped.
                    if (cell.y != clipY)
                    {
                        continue;
                    }

                    SurfaceStyleDef def = catalog != null ? catalog.Get(kv.Value.StyleIndex) : null;
                    // A missing style entry falls back to a white texture, a flat normal map,
                    // metallic 0, smoothness 0.5 and unit tiling with no offset.
                    Texture texture = def != null && def.Texture != null ? def.Texture : Texture2D.whiteTexture;
                    Texture normal = def != null && def.NormalMap != null ? def.NormalMap : Texture2D.normalTexture;
                    float metallic = def != null ? def.Metallic : 0f;
                    float smoothness = def != null ? def.Smoothness : 0.5f;
                    Vector4 baseMapST = def != null ? def.BaseMapST : new Vector4(1f, 1f, 0f, 0f);
                    var style = new WallSurfaceStyle(null, texture, normal, kv.Value.Color, metallic, smoothness,
                        baseMapST);
                    // Cells share a bucket only when their constructed styles compare equal as
                    // dictionary keys.
                    Bucket bucket = GetBucket(buckets, order, style);

                    AppendCell(bucket, cell.x, cell.z, y, safeTileSize);
                }
            }

            mesh.Clear();
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var submeshTriangles = new List<int[]>(order.Count);
            foreach (WallSurfaceStyle style in order)
            {
                Bucket bucket = buckets[style];
                // Bucket triangle indices are local to that bucket, so they are shifted by the
                // vertices already appended. If the first bucket holds two cells (8 vertices), the
                // second bucket's index 0 becomes 8.
                int offset = vertices.Count;
                vertices.AddRange(bucket.Vertices);
                normals.AddRange(bucket.Normals);
                uvs.AddRange(bucket.Uvs);

                var indices = new int[bucket.Triangles.Count];
                for (int i = 0; i < indices.Length; i++)
                {
                    indices[i] = bucket.Triangles[i] + offset;
                }

                submeshTriangles.Add(indices);
            }

            // 16-bit indices reach only 65535 vertices. Each cell adds 4, so 16384 or more cells
            // on one level switch the mesh to 32-bit indices.
            mesh.indexFormat = vertices.Count > ushort.MaxValue
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            // The submesh count is set before the triangles, so every index passed to SetTriangles
            // is within range.
            mesh.subMeshCount = order.Count;
            for (int i = 0; i < order.Count; i++)
            {
                mesh.SetTriangles(submeshTriangles[i], i);
            }

            mesh.RecalculateBounds();
            return order;
        }

        private static void AppendCell(Bucket bucket, int cx, int cz, float y, float tileSize)
        {
            // Cells are centred on their integer coordinates and span half a unit each way.
            Vector3 v0 = new Vector3(cx - 0.5f, y, cz - 0.5f);
            Vector3 v1 = new Vector3(cx + 0.5f, y, cz - 0.5f);
            Vector3 v2 = new Vector3(cx + 0.5f, y, cz + 0.5f);
            Vector3 v3 = new Vector3(cx - 0.5f, y, cz + 0.5f);

            // UVs are world position divided by tileSize; BaseMapST remains the material tiling scale.
            AddQuad(bucket, v0, v1, v2, v3,
                new Vector2(v0.x / tileSize, v0.z / tileSize),
                new Vector2(v1.x / tileSize, v1.z / tileSize),
                new Vector2(v2.x / tileSize, v2.z / tileSize),
                new Vector2(v3.x / tileSize, v3.z / tileSize),
                Vector3.up);
        }

        private static void AddQuad(Bucket bucket, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
            Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud, Vector3 desiredNormal)
        {
            // For these floor corners, Cross(b - a, c - a) is (0, -1, 0), and its dot with up is
            // -1. Floor cells are therefore always written in the order a, d, c, b, so their
            // triangles face up.
            bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), desiredNormal) < 0f;

            int start = bucket.Vertices.Count;
            if (flip)
            {
                bucket.Vertices.Add(a);
                bucket.Vertices.Add(d);
                bucket.Vertices.Add(c);
                bucket.Vertices.Add(b);
                bucket.Uvs.Add(ua);
                bucket.Uvs.Add(ud);
                bucket.Uvs.Add(uc);
                bucket.Uvs.Add(ub);
            }
            else
            {
                bucket.Vertices.Add(a);
                bucket.Vertices.Add(b);
                bucket.Vertices.Add(c);
                bucket.Vertices.Add(d);
                bucket.Uvs.Add(ua);
                bucket.Uvs.Add(ub);
                bucket.Uvs.Add(uc);
                bucket.Uvs.Add(ud);
            }

            for (int i = 0; i < 4; i++)
            {
                bucket.Normals.Add(desiredNormal);
            }

            // Two triangles fan out from the first corner: (0, 1, 2) and (0, 2, 3).
            bucket.Triangles.Add(start);
            bucket.Triangles.Add(start + 1);
            bucket.Triangles.Add(start + 2);
            bucket.Triangles.Add(start);
            bucket.Triangles.Add(start + 2);
            bucket.Triangles.Add(start + 3);
        }

        private static Bucket GetBucket(Dictionary<WallSurfaceStyle, Bucket> buckets, List<WallSurfaceStyle> order,
            WallSurfaceStyle style)
        {
            if (!buckets.TryGetValue(style, out Bucket bucket))
            {
                bucket = new Bucket();
                buckets.Add(style, bucket);
                // The order list records styles as they first appear, which fixes the submesh
                // index of each style.
                order.Add(style);
            }

            return bucket;
        }

        /// <summary>
        /// Holds per-style geometry whose triangle indices count from zero within the bucket.
        /// </summary>
        private class Bucket
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Triangles = new List<int>();
        }
    }
}
