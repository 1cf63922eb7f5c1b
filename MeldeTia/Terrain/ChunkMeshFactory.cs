using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Builds the unit template mesh that every chunk shares. It is a flat grid over [0,1]x[0,1]
    /// in XZ, with a skirt that hangs skirtDepth below each of its four edges. The bounds are
    /// huge, so the shader can displace vertices freely without the mesh being culled.
    /// </summary>
    public static class ChunkMeshFactory
    {
        public static Mesh BuildNodeTemplate(TerrainConfig config)
        {
            // Quads = nodeResolution - 1, so the vertex grid matches the height texture one to
            // one.
            return Build(config.nodeResolution - 1, config.skirtDepth, "TerrainNode");
        }

        static Mesh Build(int quads, float skirtDepth, string name)
        {
            int verts = quads + 1;
            float step = 1f / quads;
            // The capacity holds the core grid plus four skirts, each as long as an edge.
            var positions = new List<Vector3>(verts * verts + verts * 4);
            var triangles = new List<int>(quads * quads * 6 + quads * 4 * 6);

            // Vertices are laid out row by row, so index = z * verts + x, the same rule as the
            // local Index below.
            for (int z = 0; z < verts; z++)
                for (int x = 0; x < verts; x++)
                    positions.Add(new Vector3(x * step, 0f, z * step));

            for (int z = 0; z < quads; z++)
            {
                for (int x = 0; x < quads; x++)
                {
                    int i00 = z * verts + x;
                    int i10 = i00 + 1;
                    int i01 = i00 + verts;
                    int i11 = i01 + 1;
                    // Both triangles wind i00 -> i01 -> i11 and i00 -> i11 -> i10, which faces +Y
                    // under Unity's clockwise front faces.
                    triangles.Add(i00);
                    triangles.Add(i01);
                    triangles.Add(i11);
                    triangles.Add(i00);
                    triangles.Add(i11);
                    triangles.Add(i10);
                }
            }

            int Index(int x, int z) => z * verts + x;
            // The flags pick the four edges: z=0 forward, z=max reversed, x=max forward, x=0
            // reversed. The walk direction sets which way each skirt faces.
            AddSkirtEdge(positions, triangles, skirtDepth, EdgeIndices(verts, Index, true, false, false));
            AddSkirtEdge(positions, triangles, skirtDepth, EdgeIndices(verts, Index, true, true, true));
            AddSkirtEdge(positions, triangles, skirtDepth, EdgeIndices(verts, Index, false, true, false));
            AddSkirtEdge(positions, triangles, skirtDepth, EdgeIndices(verts, Index, false, false, true));

            var mesh = new Mesh { name = name };
            // Above 65535 vertices 16-bit indices would wrap. For example, 257 verts per side
            // gives 66049 core vertices and needs UInt32.
            mesh.indexFormat = positions.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(positions);
            mesh.SetTriangles(triangles, 0);
            // Heights come only from the shader, so a tight bounds box would wrongly cull
            // displaced geometry.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e9f);
            // false keeps the mesh readable on the CPU.
            mesh.UploadMeshData(false);
            return mesh;
        }

        // Vertex indices along one grid edge. axisX walks along X with Z held fixed (otherwise
        // the reverse). fixedAtMax puts the fixed coordinate on the far side. reverse flips the
        // walk direction so that all skirts face outwards.
        static int[] EdgeIndices(int verts, System.Func<int, int, int> idx, bool axisX, bool fixedAtMax, bool reverse)
        {
            int fixedCoord = fixedAtMax ? verts - 1 : 0;
            var edge = new int[verts];
            for (int i = 0; i < verts; i++)
            {
                int t = reverse ? verts - 1 - i : i;
                edge[i] = axisX ? idx(t, fixedCoord) : idx(fixedCoord, t);
            }
            return edge;
        }

        static void AddSkirtEdge(List<Vector3> positions, List<int> triangles, float skirtDepth, int[] coreEdge)
        {
            // The skirt's bottom vertices are appended here, so bottom i belongs to coreEdge[i] at
            // index start + i.
            int start = positions.Count;
            for (int i = 0; i < coreEdge.Length; i++)
            {
                var p = positions[coreEdge[i]];
                // A fixed y of -skirtDepth is written. The skirt hangs below the displaced surface
                // only if the shader leaves these vertices relative to the edge.
                positions.Add(new Vector3(p.x, -skirtDepth, p.z));
            }
            for (int i = 0; i < coreEdge.Length - 1; i++)
            {
                int top0 = coreEdge[i];
                int top1 = coreEdge[i + 1];
                int bottom0 = start + i;
                int bottom1 = start + i + 1;
                triangles.Add(top0);
                triangles.Add(top1);
                triangles.Add(bottom0);
                triangles.Add(top1);
                triangles.Add(bottom1);
                triangles.Add(bottom0);
            }
        }
    }
}
