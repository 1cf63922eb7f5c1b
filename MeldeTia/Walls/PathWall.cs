using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Walls
{
    /// <summary>
    /// Builds a wall that follows a point path: pillar meshes at the corners and at an even spacing,
    /// with a wall mesh stretched to fill each gap between pillars. The spacing auto-adjusts per
    /// segment so pillars always land at both segment ends.
    ///
    /// Usage: put this on an object, assign a wall mesh and a pillar mesh, fill <see cref="points"/>
    /// with the path corners in the component's local space, and pillars/wall geometry appear
    /// automatically.
    ///
    /// The wall mesh is scaled along the wall-length axis you pick to fit each gap, so the
    /// wall becomes one continuous mesh (its internal grip markers stretch with it instead of
    /// repeating). The geometry is baked into a single Mesh with two submeshes: submesh 0 = wall
    /// (gets <see cref="wallMaterial"/>), submesh 1 = pillars (<see cref="pillarMaterial"/>).
    ///
    /// Whichever asset mesh you assign, it gets re-anchored so the part you want sits on the path:
    /// pillars are centered on XZ, and the wall starts at zero along its length axis and is centered
    /// across its run. <see cref="wallLateralOffset"/> shifts the wall sideways from the path if its
    /// source model is off-centre.
    ///
    /// Requires Read/Write enabled on both source meshes.
    /// Runs in edit mode; use Rebuild from the context menu to regenerate.
    /// </summary>
    [ExecuteAlways, RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class PathWall : MonoBehaviour
    {
        public enum Axis
        {
            X,
            Y,
            Z
        }

        [Header("Path (local space)")]
        [Tooltip("Path corner points, in this object's local space.")]
        public List<Vector3> points = new List<Vector3>();

        [Header("Meshes")]
        [Tooltip("Mesh for the wall span (stretched to fill each gap). Enable Read/Write on its import settings.")]
        public Mesh wallMesh;
        [Tooltip("Mesh for the pillar (placed at each corner/end and at even spacing). Enable Read/Write on its import settings.")]
        public Mesh pillarMesh;
        [Tooltip("Local axis the wall mesh runs along. This is the axis that gets stretched to fill each gap.")]
        public Axis wallLengthAxis;

        [Header("Layout")]
        [Tooltip("Target spacing between pillars (metres). Actual spacing is adjusted per segment so pillars land evenly, always including both segment ends.")]
        public float pillarSpacing = 4f;
        [Tooltip("Place pillars at the two path endpoints. Disable to leave the run's ends open (walls still reach the ends). Ignored for a closed loop.")]
        public bool endPillars = true;
        [Tooltip("Connect the last point back to the first to form a closed perimeter.")]
        public bool closedLoop;
        [Tooltip("Sideways shift of the wall span from the path centreline (metres). Use to align an off-centre wall in the source model.")]
        public float wallLateralOffset;

        [Header("Materials")]
        [Tooltip("Material for the wall submesh. Falls back to the pillar material if unset.")]
        public Material wallMaterial;
        [Tooltip("Material for the pillar submesh. Falls back to the wall material if unset.")]
        public Material pillarMaterial;

        [SerializeField, HideInInspector]
        private Mesh _generated;

        /// <summary>The instance that made <see cref="_generated"/>: a duplicate carries the reference over, and makes its own.</summary>
        [SerializeField, HideInInspector]
        private int _generatedBy;

        private struct Geom
        {
            public Vector3[] verts;
            public Vector3[] normals;
            public Vector2[] uvs;
            public int[] tris;
            public float length; // extent along the chosen length axis
        }

        private struct PillarInst
        {
            public Vector3 pos;
            public Vector3 dir;
        }

        private struct SpanInst
        {
            public Vector3 start;
            public Vector3 dir;
            public float len;
        }

        private void OnEnable()
        {
            Rebuild();
        }

        private void OnDestroy()
        {
            // The generated mesh is DontSave, so nothing else frees it; a copy that never made its
            // own leaves the original's alone.
            if (_generated != null && _generatedBy == GetInstanceID()) DestroyImmediate(_generated);
        }

        private void OnValidate()
        {
            // Keeps spacing positive so the span count divide in BuildLayout stays finite.
            if (pillarSpacing < 0.05f)
            {
                pillarSpacing = 0.05f;
            }

            if (isActiveAndEnabled)
            {
                Rebuild();
            }
        }

        [ContextMenu("Rebuild")]
        public void Rebuild()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            MeshRenderer renderer = GetComponent<MeshRenderer>();
            if (filter == null || renderer == null)
            {
                return;
            }

            EnsureMesh();
            // The cached mesh is reused and cleared, not recreated, so every rebuild, including
            // the early exits, leaves an empty mesh rather than stale geometry.
            _generated.Clear();

            if (wallMesh == null || pillarMesh == null || points == null || points.Count < 2)
            {
                filter.sharedMesh = _generated;
                return;
            }

            Vector3 lengthAxis = AxisVec(wallLengthAxis);
            // The vertical axis cannot be parallel to the length axis or the cross product below
            // would be zero, so a Y length axis borrows forward as its "up".
            Vector3 verticalAxis = wallLengthAxis == Axis.Y ? Vector3.forward : Vector3.up;
            // This triple is the source mesh's frame; AddInstance maps each component onto the
            // path's forward, world up and right.
            Vector3 sideAxis = Vector3.Cross(lengthAxis, verticalAxis);

            // Normalization moves vertices in the arrays returned by the mesh accessors, not in
            // the source asset.
            Geom wall = NormalizeWall(Extract(wallMesh), lengthAxis, sideAxis);
            Geom pillar = NormalizePillar(Extract(pillarMesh));
            if (wall.length <= 0.0001f)
            {
                Debug.LogWarning("PathWall: wall submesh has zero size along the chosen length axis. Check wallLengthAxis.", this);
                filter.sharedMesh = _generated;
                return;
            }

            BuildLayout(out List<PillarInst> pillars, out List<SpanInst> spans);

            var wallVerts = new List<Vector3>();
            var wallNorms = new List<Vector3>();
            var wallUvs = new List<Vector2>();
            var wallTris = new List<int>();
            var pillarVerts = new List<Vector3>();
            var pillarNorms = new List<Vector3>();
            var pillarUvs = new List<Vector2>();
            var pillarTris = new List<int>();

            foreach (var span in spans)
            {
                // The stretch factor is span length over source length, e.g. a 5 m span with a 2 m
                // wall mesh gives 2.5.
                AddInstance(wall, span.start, span.dir, span.len / wall.length, wallLateralOffset,
                    lengthAxis, verticalAxis, sideAxis, wallVerts, wallNorms, wallUvs, wallTris);
            }

            // Pillars stand upright as authored: a Y length axis is the wall's alone, and a pillar
            // turns its Z along the path instead.
            Vector3 pillarLength = wallLengthAxis == Axis.Y ? Vector3.forward : lengthAxis;
            foreach (var inst in pillars)
            {
                // Accumulated directions can cancel to zero, e.g. a segment doubling straight
                // back; then the first span's direction is used, or world forward if there are no
                // spans.
                Vector3 fwd = inst.dir.sqrMagnitude > 1e-6f ? inst.dir.normalized : (spans.Count > 0 ? spans[0].dir : Vector3.forward);
                AddInstance(pillar, inst.pos, fwd, 1f, 0f, pillarLength, Vector3.up, Vector3.Cross(pillarLength, Vector3.up),
                    pillarVerts, pillarNorms, pillarUvs, pillarTris);
            }

            int wallCount = wallVerts.Count;
            var allVerts = new List<Vector3>(wallVerts.Count + pillarVerts.Count);
            var allNorms = new List<Vector3>(allVerts.Capacity);
            var allUvs = new List<Vector2>(allVerts.Capacity);
            allVerts.AddRange(wallVerts);
            allVerts.AddRange(pillarVerts);
            allNorms.AddRange(wallNorms);
            allNorms.AddRange(pillarNorms);
            allUvs.AddRange(wallUvs);
            allUvs.AddRange(pillarUvs);
            // Pillar indices are offset past the wall vertices because both submeshes share one
            // vertex buffer, with walls first.
            for (int i = 0; i < pillarTris.Count; i++)
            {
                pillarTris[i] += wallCount;
            }

            // 16-bit indices address at most 65535 vertices; larger results switch to 32-bit
            // indices.
            _generated.indexFormat = allVerts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            _generated.SetVertices(allVerts);
            _generated.SetNormals(allNorms);
            _generated.SetUVs(0, allUvs);
            // The submesh count must be set before SetTriangles can address submesh 1.
            _generated.subMeshCount = 2;
            _generated.SetTriangles(wallTris, 0);
            _generated.SetTriangles(pillarTris, 1);
            _generated.RecalculateBounds();
            _generated.RecalculateTangents();

            filter.sharedMesh = _generated;
            // Each material falls back to the other so both submesh slots get one when only one is
            // assigned.
            Material wallMat = wallMaterial != null ? wallMaterial : pillarMaterial;
            Material pillarMat = pillarMaterial != null ? pillarMaterial : wallMaterial;
            renderer.sharedMaterials = new Material[] { wallMat, pillarMat };
        }

        private void EnsureMesh()
        {
            if (_generated == null || _generatedBy != GetInstanceID())
            {
                _generatedBy = GetInstanceID();
                _generated = new Mesh { name = "PathWall (generated)" };
                // DontSave keeps the generated mesh out of the scene file; OnEnable rebuilds it
                // each load.
                _generated.hideFlags = HideFlags.DontSave;
            }
        }

        private void BuildLayout(out List<PillarInst> pillars, out List<SpanInst> spans)
        {
            pillars = new List<PillarInst>();
            spans = new List<SpanInst>();

            int count = points.Count;
            int segs = closedLoop ? count : count - 1;
            float target = Mathf.Max(0.05f, pillarSpacing);

            for (int s = 0; s < segs; s++)
            {
                Vector3 a = points[s];
                // The modulo wraps to the first point only when closedLoop adds the extra segment;
                // for open runs s + 1 never reaches count.
                Vector3 b = points[(s + 1) % count];
                Vector3 diff = b - a;
                float segLen = diff.magnitude;
                // A segment shorter than this (duplicate points) adds no pillars or spans and
                // would otherwise divide by a near-zero length.
                if (segLen < 0.0001f)
                {
                    continue;
                }

                Vector3 dir = diff / segLen;
                // Rounding picks the span count nearest the target spacing. Example: a 10 m
                // segment with 4 m target gives round(2.5) = 2 spans of 5 m; a 1 m segment still
                // gets 1 span of 1 m.
                int spanCount = Mathf.Max(1, Mathf.RoundToInt(segLen / target));
                float actualSpacing = segLen / spanCount; // differs slightly from target so pillars hit both endpoints

                for (int k = 0; k <= spanCount; k++)
                {
                    // Points 0..spanCount inclusive put pillars at both segment ends; neighbouring
                    // segments share an end, which AddOrAccumPillar merges.
                    AddOrAccumPillar(pillars, a + dir * (actualSpacing * k), dir);
                }

                for (int k = 0; k < spanCount; k++)
                {
                    spans.Add(new SpanInst { start = a + dir * (actualSpacing * k), dir = dir, len = actualSpacing });
                }
            }

            // End pillars are removed after the layout so the end spans still reach the path
            // endpoints.
            if (!closedLoop && !endPillars && count >= 2)
            {
                RemovePillarAt(pillars, points[0]);
                RemovePillarAt(pillars, points[count - 1]);
            }
        }

        private static void RemovePillarAt(List<PillarInst> pillars, Vector3 pos)
        {
            for (int i = 0; i < pillars.Count; i++)
            {
                // 1e-4 on the squared distance is a 1 cm tolerance; only the first match is
                // removed, since merging leaves at most one per position.
                if ((pillars[i].pos - pos).sqrMagnitude < 1e-4f)
                {
                    pillars.RemoveAt(i);
                    return;
                }
            }
        }

        // Interior corners are shared between two segments; sum their directions so the pillar
        // faces the average direction instead of being added twice.
        private static void AddOrAccumPillar(List<PillarInst> pillars, Vector3 pos, Vector3 dir)
        {
            for (int i = 0; i < pillars.Count; i++)
            {
                // Positions within 1 cm (squared 1e-4) count as the same corner. The search is
                // linear, so layout cost grows with the square of the pillar count.
                if ((pillars[i].pos - pos).sqrMagnitude < 1e-4f)
                {
                    PillarInst inst = pillars[i];
                    inst.dir += dir;
                    pillars[i] = inst;
                    return;
                }
            }
            pillars.Add(new PillarInst { pos = pos, dir = dir });
        }

        private static Vector3 AxisVec(Axis a)
        {
            switch (a)
            {
                case Axis.X:
                    return Vector3.right;
                case Axis.Y:
                    return Vector3.up;
                default:
                    return Vector3.forward;
            }
        }

        private static Geom Extract(Mesh m)
        {
            var verts = m.vertices;
            var norms = m.normals;
            var uvs = m.uv;
            // Missing or mismatched normals default to up and missing UVs to zero so the
            // per-vertex loops in AddInstance can index every array.
            if (norms == null || norms.Length != verts.Length)
            {
                norms = new Vector3[verts.Length];
                for (int i = 0; i < norms.Length; i++)
                {
                    norms[i] = Vector3.up;
                }
            }
            if (uvs == null || uvs.Length != verts.Length)
            {
                uvs = new Vector2[verts.Length];
            }

            var tris = new List<int>(m.triangles.Length);
            // All source submeshes are merged because the output gives each mesh only one submesh.
            for (int s = 0; s < m.subMeshCount; s++)
            {
                tris.AddRange(m.GetTriangles(s));
            }

            return new Geom { verts = verts, normals = norms, uvs = uvs, tris = tris.ToArray() };
        }

        // Normalize the wall source mesh so that the geometry this generator stretches along the
        // length axis starts at 0, and the side axis is centered on the path.
        private static Geom NormalizeWall(Geom g, Vector3 lengthAxis, Vector3 sideAxis)
        {
            float minLen = float.MaxValue, maxLen = float.MinValue;
            float minSide = float.MaxValue, maxSide = float.MinValue;
            for (int i = 0; i < g.verts.Length; i++)
            {
                float l = Vector3.Dot(g.verts[i], lengthAxis);
                float s = Vector3.Dot(g.verts[i], sideAxis);
                if (l < minLen) minLen = l;
                if (l > maxLen) maxLen = l;
                if (s < minSide) minSide = s;
                if (s > maxSide) maxSide = s;
            }

            float sideCenter = (minSide + maxSide) * 0.5f;
            for (int i = 0; i < g.verts.Length; i++)
            {
                // After this shift, length runs from 0 to g.length and the side extent is centred
                // on zero, so a span starts exactly at its pillar point.
                g.verts[i] -= lengthAxis * minLen + sideAxis * sideCenter;
            }

            // An empty mesh leaves min at MaxValue and max at MinValue, so this is negative and
            // Rebuild's length check rejects it.
            g.length = maxLen - minLen;
            return g;
        }

        // Center the pillar mesh on XZ so it sits on its point; its height is left as authored.
        private static Geom NormalizePillar(Geom g)
        {
            // With no vertices there are no bounds to centre on; the empty geometry is returned as
            // is.
            if (g.verts.Length == 0)
            {
                g.length = 0f;
                return g;
            }

            var b = new Bounds(g.verts[0], Vector3.zero);
            for (int i = 1; i < g.verts.Length; i++)
            {
                b.Encapsulate(g.verts[i]);
            }
            Vector3 center = b.center;

            for (int i = 0; i < g.verts.Length; i++)
            {
                var v = g.verts[i];
                v.x -= center.x;
                v.z -= center.z;
                g.verts[i] = v;
            }

            return g;
        }

        private static void AddInstance(Geom g, Vector3 start, Vector3 forward, float scaleLen, float lateralOffset,
            Vector3 lengthAxis, Vector3 verticalAxis, Vector3 sideAxis,
            List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris)
        {
            Vector3 fwd = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            Vector3 up = Vector3.up;
            // Right is forward × up, matching sideAxis = length × vertical in the source frame, so
            // the source mesh's handedness is kept and triangles don't flip.
            Vector3 right = Vector3.Cross(fwd, up);
            Vector3 pivot = start + right * lateralOffset;

            int baseIdx = verts.Count;
            // A scale of zero would divide by zero here; that case falls back to 1, which leaves
            // normals unscaled.
            float invScale = scaleLen != 0f ? 1f / scaleLen : 1f;

            for (int i = 0; i < g.verts.Length; i++)
            {
                Vector3 v = g.verts[i];
                float l = Vector3.Dot(v, lengthAxis);
                float vert = Vector3.Dot(v, verticalAxis);
                float s = Vector3.Dot(v, sideAxis);
                verts.Add(pivot + fwd * (l * scaleLen) + up * vert + right * s);

                Vector3 n = g.normals[i];
                // Dividing the length component by the stretch factor is the inverse-transpose
                // rule for a non-uniform scale, so stretched faces keep correct shading; the
                // normalize afterwards restores unit length.
                float nl = Vector3.Dot(n, lengthAxis) * invScale;
                float nv = Vector3.Dot(n, verticalAxis);
                float ns = Vector3.Dot(n, sideAxis);
                norms.Add((fwd * nl + up * nv + right * ns).normalized);

                uvs.Add(g.uvs[i]);
            }

            for (int i = 0; i < g.tris.Length; i++)
            {
                tris.Add(baseIdx + g.tris[i]);
            }
        }
    }
}
