using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia
{
    /// <summary>
    /// Renders the painted instances of the <see cref="FoliageSystem"/>: real 3D meshes within <c>detailDistance</c> of the
    /// camera, imposter billboards beyond it, with the billboards fading in through the overlap band. This class only draws;
    /// placement lives in the system.
    ///
    /// Near meshes are culled on the CPU per instance (XZ distance, then frustum against a bounding sphere) and drawn with
    /// RenderMeshInstanced, one call per model part and 1023-instance chunk. The far belt is one RenderMeshPrimitives call per
    /// painted type, reading its per-instance records from a structured buffer.
    ///
    /// Per-instance edits / adds / removes update the affected slots in place (EditRevision / AddRevision / RemoveRevision);
    /// only when <c>Revision</c> changes does this do a full <see cref="Rebuild"/>.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(120)]
    public class FoliageRenderer : MonoBehaviour
    {
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ImpostersId = Shader.PropertyToID("_Imposters");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int CutoffId = Shader.PropertyToID("_Cutoff");
        static readonly int FadeStartId = Shader.PropertyToID("_FadeStart");
        static readonly int FadeEndId = Shader.PropertyToID("_FadeEnd");
        static readonly int AerialColorId = Shader.PropertyToID("_AerialColor");
        static readonly int AerialStartId = Shader.PropertyToID("_AerialStart");
        static readonly int AerialRangeId = Shader.PropertyToID("_AerialRange");
        static readonly int AerialStrengthId = Shader.PropertyToID("_AerialStrength");

        const int RingSegments = 48;

        /// <summary>
        /// One part of a model (each part — trunk / branches / leaves / a grass card — has its own mesh + submesh + material),
        /// plus the transforms of its visible instances for the current camera.
        /// </summary>
        class ModelPart
        {
            public Mesh Mesh;
            public int Submesh;
            public Material Material;
            public Matrix4x4 Local;                       // LOD0 renderer's localToWorld relative to the model root
            public ShadowCastingMode Shadows;
            public int DrawCount;
            public Matrix4x4[] Draw = new Matrix4x4[16];
        }

        class Model
        {
            public ModelPart[] Parts;                     // the LOD0 meshes, one entry per submesh
            public Vector3 BaseScale;                     // prefab root localScale; per-instance scale multiplies it
            public Vector3 CenterLocal;                   // union of part.Local * part.Mesh.bounds.center, in model space
            public float RadiusLocal;                     // unified bounding-sphere radius in model space
            public bool Valid;                            // model successfully built (at least one part)
            public readonly List<Matrix4x4> Ri = new();
            public readonly List<Vector4> Spheres = new();   // world-space bounding spheres, one per instance
            public readonly List<Vector3> Bases = new();     // world-space base positions (distance-cull anchor)
            public readonly List<FoliageInstance> Owners = new();
        }

        /// <summary>One painted type's far-belt state: baked imposter, the GPU buffer of per-instance records, and the
        /// bounds covering every record.</summary>
        class TypeRender
        {
            public FoliageImposterBaker.Imposter Imposter;
            public bool ImposterReady;
            public MaterialPropertyBlock Mpb;
            public GraphicsBuffer Buffer;
            public int Capacity;                          // instance-buffer slots
            public int Count;                             // records resident on the GPU
            public Bounds Bounds;                         // world-space AABB of the records
            public bool HasBounds;                        // lazily built from the first record
            public readonly List<ImposterGpu> Far = new();      // CPU-side records, parallel to Owners
            public readonly List<FoliageInstance> Owners = new();
        }

        struct ImposterGpu                                // must match the shader's layout
        {
            public Vector3 position;
            public float height;
            public float halfWidth;
            public float tint;
        }

        struct Slot
        {
            public int Catalog;
            public int Near;                              // index into its model's arrays
            public int Far;
        }

        [SerializeField] FoliageToolController controller;

        [Tooltip("Tint of the placement ghost / selection marker.")]
        [SerializeField] Color ghostColor = new(0.4f, 1.0f, 0.5f, 0.45f);
        [SerializeField] Color brushColor = new(0.4f, 1.0f, 0.5f, 0.9f);

        [Tooltip("Foliage within this XZ distance of the camera renders as full 3D meshes; beyond it, as billboards.")]
        [SerializeField] float detailDistance = 60f;
        [Tooltip("Overlap band below detailDistance where the billboard fades in behind the still-present mesh, so the swap doesn't pop.")]
        [SerializeField] float fadeBand = 12f;
        [Tooltip("Alpha cutoff for the billboard silhouette.")]
        [Range(0f, 1f)]
        [SerializeField] float imposterCutoff = 0.4f;
        [Tooltip("Baked billboard texture resolution (height in pixels; width follows the model's aspect).")]
        [SerializeField] int imposterResolution = 256;
        [Header("Distance imposters")]
        [Tooltip("Billboard shader; falls back to Shader.Find(\"MeldeTia/FoliageImposter\").")]
        [SerializeField] Shader imposterShader;
        [Tooltip("Widen distant billboards by this factor so neighbouring tree cards overlap and a far forest reads as " +
                 "fuller, continuous canopy instead of separated cards. 1 = the model's true width.")]
        [Range(1f, 1.6f)]
        [SerializeField] float imposterFullness = 1.15f;
        [Tooltip("Aerial perspective: distant billboards lose saturation and shift toward this colour so a far forest reads " +
                 "as a solid mass of depth, not bright individual cards. Match it to your sky/fog.")]
        [SerializeField] Color aerialColor = new(0.55f, 0.62f, 0.7f);
        [Tooltip("Peak aerial-tint blend at full distance (0 = off).")]
        [Range(0f, 1f)]
        [SerializeField] float aerialStrength = 0.35f;
        [Tooltip("Distance (m) where the aerial tint starts — keep it well beyond detailDistance so the mesh↔billboard " +
                 "handoff stays colour-matched.")]
        [SerializeField] float aerialStart = 120f;
        [Tooltip("Distance (m) over which the aerial tint ramps from nothing to full strength.")]
        [SerializeField] float aerialRange = 400f;

        int _lastRevision = -1;
        int _lastAddRevision;
        int _lastRemoveRevision;
        int _lastEditRevision;
        bool _builtOnce;
        // True while an imposter is being baked, so the bake's own rendering doesn't trigger the foliage draws.
        bool _baking;
        Bounds _cullBounds;                                 // scratch, reused per instance
        readonly Dictionary<FoliageInstance, Slot> _slots = new();
        readonly Dictionary<int, Model> _models = new();
        readonly Dictionary<Material, Material> _instancedMaterials = new();
        readonly Dictionary<int, GameObject> _builtFor = new();   // catalogIndex -> prefab the render data was built from
        readonly Plane[] _frustum = new Plane[6];

        FoliageImposterBaker _baker;
        readonly Dictionary<int, TypeRender> _types = new();
        readonly Dictionary<int, Vector3> _baseScale = new();     // first-seen prefab.transform.localScale per catalogue type
        readonly Dictionary<Color, Material> _litMaterials = new();
        Material _imposterMaterial;
        Mesh _quad;
        Mesh _rockMesh;
        Material _ghostMaterial;
        GameObject _ghost;
        int _ghostType = -1;
        LineRenderer _ring;
        GameObject _marker;

        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
            // Resetting both forces a Rebuild on the next Update, since render state may be stale
            // after the component was disabled.
            _builtOnce = false;
            _lastRevision = -1;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            // The buffers are native memory; the Rebuild that OnEnable forces makes them again.
            foreach (TypeRender tr in _types.Values) { tr.Buffer?.Release(); tr.Buffer = null; }
        }

        void Update()
        {
            if (controller == null) return;
            FoliageSystem s = controller.System;

            // A Revision change or the first frame after OnEnable forces a full rebuild, and the
            // add/remove/dirty lists are then cleared, so those changes are not applied a second
            // time incrementally.
            if (s.Revision != _lastRevision || !_builtOnce)
            {
                Rebuild(s);
                _lastRevision = s.Revision;
                _lastAddRevision = s.AddRevision;
                _lastRemoveRevision = s.RemoveRevision;
                _lastEditRevision = s.EditRevision;
                s.ClearAdded(); s.ClearRemoved(); s.ClearDirty();
                _builtOnce = true;
            }
            else
            {
                // Removals run before adds so swap-with-last compaction never moves a freshly
                // appended record whose tail upload is still pending.
                if (s.RemoveRevision != _lastRemoveRevision)
                {
                    ApplyRemovals(s);
                    _lastRemoveRevision = s.RemoveRevision;
                }
                if (s.AddRevision != _lastAddRevision)
                {
                    ApplyAdds(s);
                    _lastAddRevision = s.AddRevision;
                }
                if (s.EditRevision != _lastEditRevision)
                {
                    ApplyEdits(s);
                    _lastEditRevision = s.EditRevision;
                }
            }

            UpdateGhost();
            UpdateBrushRing();
            UpdateMarker();
        }

        /// <summary>
        /// Draws the near meshes and the imposters for every camera except preview and reflection cameras, and not while an
        /// imposter is baking.
        /// </summary>
        void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (_baking || camera == null) return;
            if (camera.cameraType == CameraType.Preview || camera.cameraType == CameraType.Reflection) return;
            DrawNearMeshes(camera);
            DrawImposters(camera);
        }

        /// <summary>
        /// Full re-pack of every model's and type's arrays from <paramref name="system"/>, then a full upload of each type's
        /// record buffer.
        /// </summary>
        void Rebuild(FoliageSystem system)
        {
            foreach (Model m in _models.Values)
            {
                m.Ri.Clear(); m.Spheres.Clear(); m.Bases.Clear(); m.Owners.Clear();
            }
            foreach (TypeRender tr in _types.Values)
            {
                tr.Far.Clear(); tr.Owners.Clear(); tr.HasBounds = false;
            }
            _slots.Clear();

            IReadOnlyList<FoliageInstance> items = system.Items;
            for (int k = 0; k < items.Count; k++)
            {
                FoliageInstance inst = items[k];
                FoliageDef def = Def(inst.CatalogIndex);
                if (def == null) continue;
                EnsureFresh(inst.CatalogIndex, def);

                int ni = AppendNear(inst, def);
                int fi = AppendFar(inst, def);
                if (ni >= 0 || fi >= 0) _slots[inst] = new Slot { Catalog = inst.CatalogIndex, Near = ni, Far = fi };
            }

            foreach (TypeRender tr in _types.Values) UploadType(tr);
        }

        // --- incremental updates (fed by FoliageSystem's transient change lists) -------------------------------------

        void ApplyRemovals(FoliageSystem system)
        {
            IReadOnlyList<FoliageInstance> removed = system.RemovedInstances;
            for (int k = 0; k < removed.Count; k++) RemoveInstance(removed[k]);
            system.ClearRemoved();
        }

        /// <summary>
        /// Swap-with-last compaction across every parallel array: removed instance out, the last one moved in, its slot
        /// redirected (the Near index into its model's arrays and the Far index into its type's record list). Only the single
        /// changed Far record is re-uploaded.
        /// </summary>
        void RemoveInstance(FoliageInstance inst)
        {
            if (inst == null || !_slots.TryGetValue(inst, out Slot slot)) return;
            _slots.Remove(inst);

            // Near and Far are compacted independently, since an instance may have a mesh slot, a
            // billboard record or both, at different indices.
            if (slot.Near >= 0 && _models.TryGetValue(slot.Catalog, out Model m) && slot.Near < m.Ri.Count)
            {
                int last = m.Ri.Count - 1;
                if (slot.Near != last)
                {
                    // Ri, Bases, Spheres and Owners stay parallel: any reorder here must be
                    // applied to all four, as below.
                    m.Ri[slot.Near] = m.Ri[last];
                    m.Bases[slot.Near] = m.Bases[last];
                    m.Spheres[slot.Near] = m.Spheres[last];
                    FoliageInstance moved = m.Owners[last];
                    m.Owners[slot.Near] = moved;
                    // The moved instance's slot must be redirected, or a later remove or edit of
                    // it would touch the wrong index.
                    if (_slots.TryGetValue(moved, out Slot ms)) { ms.Near = slot.Near; _slots[moved] = ms; }
                }
                m.Ri.RemoveAt(last); m.Bases.RemoveAt(last); m.Spheres.RemoveAt(last); m.Owners.RemoveAt(last);
            }

            if (slot.Far >= 0 && _types.TryGetValue(slot.Catalog, out TypeRender tr) && slot.Far < tr.Far.Count)
            {
                int last = tr.Far.Count - 1;
                if (slot.Far != last)
                {
                    tr.Far[slot.Far] = tr.Far[last];
                    FoliageInstance moved = tr.Owners[last];
                    tr.Owners[slot.Far] = moved;
                    if (_slots.TryGetValue(moved, out Slot fs)) { fs.Far = slot.Far; _slots[moved] = fs; }
                    // Only the hole slot is re-uploaded; the last slot's GPU copy is simply left
                    // outside the drawn range once Count shrinks below it.
                    if (tr.Buffer != null && slot.Far < tr.Count) tr.Buffer.SetData(tr.Far, slot.Far, slot.Far, 1);
                }
                tr.Far.RemoveAt(last); tr.Owners.RemoveAt(last);
                // Count follows the record list.
                tr.Count = tr.Far.Count;
            }
        }

        /// <summary>AddRevision step: append the newly placed instances — one new near slot and one new far record each —
        /// then upload only the new tail of each type's buffer.</summary>
        void ApplyAdds(FoliageSystem system)
        {
            IReadOnlyList<FoliageInstance> added = system.AddedInstances;
            for (int k = 0; k < added.Count; k++)
            {
                FoliageInstance inst = added[k];
                FoliageDef def = Def(inst.CatalogIndex);
                if (def == null) continue;
                EnsureFresh(inst.CatalogIndex, def);

                int ni = AppendNear(inst, def);
                int fi = AppendFar(inst, def);
                if (ni >= 0 || fi >= 0) _slots[inst] = new Slot { Catalog = inst.CatalogIndex, Near = ni, Far = fi };
            }
            foreach (TypeRender tr in _types.Values) UploadTypeAppend(tr);
            system.ClearAdded();
        }

        /// <summary>EditRevision step: recompute the changed instance's near matrix in place and, for a far instance,
        /// update its GPU record and grow the per-type bounds to include the new extents.</summary>
        void ApplyEdits(FoliageSystem system)
        {
            IReadOnlyList<FoliageInstance> dirty = system.DirtyInstances;
            for (int k = 0; k < dirty.Count; k++) UpdateInstance(dirty[k]);
            system.ClearDirty();
        }

        void UpdateInstance(FoliageInstance inst)
        {
            if (inst == null || !_slots.TryGetValue(inst, out Slot slot)) return;
            FoliageDef def = Def(slot.Catalog);
            if (def == null) return;

            // Valid and ImposterReady are re-checked because a slot may still point into data that
            // failed to build.
            if (slot.Near >= 0 && _models.TryGetValue(slot.Catalog, out Model m) && m.Valid && slot.Near < m.Ri.Count)
            {
                ComputeNear(inst, def, m, out Matrix4x4 ri, out Vector4 sphere);
                m.Ri[slot.Near] = ri;
                m.Bases[slot.Near] = inst.Position;
                m.Spheres[slot.Near] = sphere;
            }

            if (slot.Far >= 0 && _types.TryGetValue(slot.Catalog, out TypeRender tr) && tr.ImposterReady && slot.Far < tr.Far.Count)
            {
                ImposterGpu g = ComputeFar(inst, tr);
                tr.Far[slot.Far] = g;
                // Bounds only ever grow; an edit moving an instance inward or a removal never
                // shrinks them, so they may stay larger than the records.
                EncapsulateBounds(tr, inst.Position, g.height, g.halfWidth);
                if (tr.Buffer != null && slot.Far < tr.Count) tr.Buffer.SetData(tr.Far, slot.Far, slot.Far, 1);
            }
        }

        // --- per-type/per-model lifecycle ---------------------------------------------------------------------------

        /// <summary>
        /// When a type's catalogue prefab differs from the one its render data was built from, drops its model, base scale,
        /// far buffer and baked imposter so they are rebuilt from the new prefab.
        /// </summary>
        void EnsureFresh(int catalogIndex, FoliageDef def)
        {
            // Render data is keyed on the prefab reference, so swapping a catalogue entry's prefab
            // drops the model, scale, buffer and imposter for rebuild.
            if (_builtFor.TryGetValue(catalogIndex, out GameObject builtFrom) && builtFrom == def.prefab) return;
            _models.Remove(catalogIndex);
            _baseScale.Remove(catalogIndex);
            if (_types.TryGetValue(catalogIndex, out TypeRender tr))
            {
                // The GraphicsBuffer is native memory and must be released explicitly before its
                // TypeRender is dropped.
                tr.Buffer?.Release();
                _types.Remove(catalogIndex);
            }
            _baker?.Invalidate(def);
            _builtFor[catalogIndex] = def.prefab;
        }

        int AppendNear(FoliageInstance inst, FoliageDef def)
        {
            Model m = EnsureModel(inst.CatalogIndex, def);
            if (m == null || !m.Valid) return -1;
            ComputeNear(inst, def, m, out Matrix4x4 ri, out Vector4 sphere);
            m.Ri.Add(ri);
            m.Bases.Add(inst.Position);
            m.Spheres.Add(sphere);
            m.Owners.Add(inst);
            return m.Ri.Count - 1;
        }

        static void ComputeNear(FoliageInstance inst, FoliageDef def, Model model, out Matrix4x4 ri, out Vector4 sphere)
        {
            Quaternion rot = inst.Rotation(def.alignToNormal);
            // The pivot offset scales with the instance, so a 0.5 offset at scale 2 lifts the mesh
            // by 1.
            Vector3 pos = inst.Position + def.pivotOffset * inst.Scale;
            Vector3 scale = model.BaseScale * inst.Scale;
            ri = Matrix4x4.TRS(pos, rot, scale);
            Vector3 center = ri.MultiplyPoint3x4(model.CenterLocal);
            // The largest absolute axis scale keeps the sphere conservative under non-uniform
            // scale: radius 3 at scale (1,2,1) gives 6.
            float radius = model.RadiusLocal * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            sphere = new Vector4(center.x, center.y, center.z, radius);
        }

        int AppendFar(FoliageInstance inst, FoliageDef def)
        {
            TypeRender tr = EnsureType(inst.CatalogIndex, def);
            if (tr == null || !tr.ImposterReady) return -1;
            ImposterGpu g = ComputeFar(inst, tr);
            tr.Far.Add(g);
            tr.Owners.Add(inst);
            EncapsulateBounds(tr, inst.Position, g.height, g.halfWidth);
            return tr.Far.Count - 1;
        }

        ImposterGpu ComputeFar(FoliageInstance inst, TypeRender tr)
        {
            float height = tr.Imposter.WorldHeight * inst.Scale;
            // Only the width is widened by imposterFullness; height stays the model's true height
            // times instance scale.
            float halfWidth = tr.Imposter.WorldHalfWidth * inst.Scale * imposterFullness;
            return new ImposterGpu { position = inst.Position, height = height, halfWidth = halfWidth, tint = Tint(inst) };
        }

        void DrawNearMeshes(Camera camera)
        {
            if (_models.Count == 0) return;
            GeometryUtility.CalculateFrustumPlanes(camera, _frustum);
            Vector3 camPos = camera.transform.position;
            float detailSq = detailDistance * detailDistance;
            // Each part's Draw array is refilled and its DrawCount reset for every camera; a generous box around the camera
            // serves as the world bounds of the instanced draws.
            Bounds dummy = new(camPos, Vector3.one * 100000f);

            foreach (Model m in _models.Values)
            {
                if (!m.Valid || m.Ri.Count == 0) continue;
                ModelPart[] parts = m.Parts;
                for (int pi = 0; pi < parts.Length; pi++) parts[pi].DrawCount = 0;
                List<Matrix4x4> drawList = m.Ri;
                List<Vector4> sphereList = m.Spheres;
                List<Vector3> baseList = m.Bases;
                for (int k = 0; k < drawList.Count; k++)
                {
                    Vector3 bp = baseList[k];
                    float dx = bp.x - camPos.x, dz = bp.z - camPos.z;
                    // The XZ distance test ignores height, so a tree far above or below the camera
                    // still counts as near.
                    if (dx * dx + dz * dz > detailSq) continue;
                    Vector4 s = sphereList[k];
                    // The sphere is tested as a cube of half-size radius, which bounds the sphere,
                    // so culling is conservative.
                    _cullBounds.center = new Vector3(s.x, s.y, s.z);
                    _cullBounds.extents = new Vector3(s.w, s.w, s.w);
                    if (!GeometryUtility.TestPlanesAABB(_frustum, _cullBounds)) continue;
                    Matrix4x4 ri = drawList[k];
                    for (int pi = 0; pi < parts.Length; pi++)
                    {
                        ModelPart p = parts[pi];
                        // Draw arrays double when full and never shrink, so they stay sized to the
                        // largest visible count seen.
                        if (p.DrawCount >= p.Draw.Length) Array.Resize(ref p.Draw, p.Draw.Length * 2);
                        // Each part's world matrix is the instance matrix times the part's offset
                        // from the model root.
                        p.Draw[p.DrawCount++] = ri * p.Local;
                    }
                }
                for (int pi = 0; pi < parts.Length; pi++)
                {
                    ModelPart p = parts[pi];
                    if (p.DrawCount == 0 || p.Material == null || p.Mesh == null) continue;
                    RenderParams rp = new(p.Material)
                    {
                        camera = camera,
                        worldBounds = dummy,
                        shadowCastingMode = p.Shadows,
                        receiveShadows = true,
                        lightProbeUsage = LightProbeUsage.Off,
                        reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
                    };

                    // RenderMeshInstanced caps at 1023 per draw call
                    for (int start = 0; start < p.DrawCount; start += 1023)
                    {
                        int count = Mathf.Min(1023, p.DrawCount - start);
                        Graphics.RenderMeshInstanced(in rp, p.Mesh, p.Submesh, p.Draw, count, start);
                    }
                }
            }
        }

        Model EnsureModel(int catalogIndex, FoliageDef def)
        {
            if (_models.TryGetValue(catalogIndex, out Model existing)) return existing;
            Model model = BuildModel(def, catalogIndex);
            _models[catalogIndex] = model;
            return model;
        }

        /// <summary>
        /// Builds a Model from <c>def.prefab</c> or the placeholder rock. For a prefab with a LODGroup only the LOD0
        /// renderers are collected. The parts (mesh, submesh, instanced material, local matrix, shadow mode) are captured
        /// once from a temporary instance at the origin, which is then destroyed.
        /// </summary>
        Model BuildModel(FoliageDef def, int catalogIndex)
        {
            Model model = new() { BaseScale = BaseScale(def, catalogIndex) };

            GameObject tmpl = BuildInstance(def, catalogIndex, ghost: false);
            // The template is reset to the origin at unit scale so each renderer's localToWorld
            // equals its offset from the model root.
            tmpl.transform.SetParent(null, false);
            tmpl.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            tmpl.transform.localScale = Vector3.one;

            // Collect the LOD0 renderers into a set; without a LODGroup every enabled renderer counts.
            HashSet<Renderer> lod0 = null;
            LODGroup lodGroup = tmpl.GetComponentInChildren<LODGroup>();
            if (lodGroup != null)
            {
                LOD[] lods = lodGroup.GetLODs();
                if (lods.Length > 0)
                {
                    lod0 = new HashSet<Renderer>();
                    // With a LODGroup only LOD0 renderers count; an empty LOD list falls back to
                    // every enabled renderer.
                    foreach (Renderer r in lods[0].renderers) if (r != null) lod0.Add(r);
                }
            }

            List<ModelPart> parts = new();
            MeshRenderer[] all = tmpl.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer mr in all)
            {
                if (!mr.enabled) continue;
                if (lod0 != null && !lod0.Contains(mr)) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                Mesh mesh = mf.sharedMesh;
                Matrix4x4 local = mr.transform.localToWorldMatrix;
                Material[] mats = mr.sharedMaterials;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    // A submesh with no matching material slot reuses the last material; a submesh
                    // with no material is skipped.
                    Material sub = s < mats.Length ? mats[s] : (mats.Length > 0 ? mats[mats.Length - 1] : null);
                    if (sub == null) continue;
                    parts.Add(new ModelPart { Mesh = mesh, Submesh = s, Material = InstancedMaterial(sub), Local = local, Shadows = mr.shadowCastingMode });
                }
            }
            DestroySafe(tmpl);

            model.Parts = parts.ToArray();
            model.Valid = parts.Count > 0;

            // Union of every part's bounds → unified bounding sphere (one cull per instance instead of one per part).
            bool any = false;
            Bounds allBounds = default;
            for (int i = 0; i < model.Parts.Length; i++)
            {
                Bounds pb = TransformBounds(model.Parts[i].Local, model.Parts[i].Mesh.bounds);
                if (!any) { allBounds = pb; any = true; } else allBounds.Encapsulate(pb);
            }
            model.CenterLocal = any ? allBounds.center : Vector3.zero;
            // The sphere radius is the half-diagonal of the union box; with no parts, radius 1 is
            // used but Valid is false anyway.
            model.RadiusLocal = any ? allBounds.extents.magnitude : 1f;
            return model;
        }

        static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 center = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            // Arvo: max |M_ij| * extents_j per axis
            Vector3 extents = new(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(center, extents * 2f);
        }

        Material InstancedMaterial(Material src)
        {
            // A cached copy that was destroyed compares equal to null under Unity's rules, so it
            // is rebuilt.
            if (_instancedMaterials.TryGetValue(src, out Material existing) && existing != null) return existing;
            Material copy = new(src) { name = src.name + " (instanced)" };
            copy.enableInstancing = true;
            _instancedMaterials[src] = copy;
            return copy;
        }

        /// <summary>
        /// Gets or creates a type's far-belt state and bakes its imposter from a fresh instance of the type whenever it is not
        /// ready yet. <c>ImposterReady</c> tells whether the bake succeeded.
        /// </summary>
        TypeRender EnsureType(int catalogIndex, FoliageDef def)
        {
            TypeRender tr = _types.GetValueOrDefault(catalogIndex);
            if (tr == null) { tr = new TypeRender(); _types[catalogIndex] = tr; }

            if (!tr.ImposterReady)
            {
                EnsureBaker();
                // _baking suppresses OnBeginCameraRendering while the baker renders, so foliage
                // draws do not land in the bake; finally resets it even if Get throws.
                _baking = true;
                try
                { tr.Imposter = _baker.Get(def, () => BuildInstance(def, catalogIndex, false)); }
                finally { _baking = false; }
                // A failed bake leaves ImposterReady false, so the next EnsureType for this type
                // tries again.
                tr.ImposterReady = tr.Imposter.Valid;
                if (tr.ImposterReady)
                {
                    tr.Mpb = new MaterialPropertyBlock();
                    tr.Mpb.SetTexture(MainTexId, tr.Imposter.Texture);
                }
            }
            return tr;
        }

        /// <summary>Full (re)upload of every record of a type, growing the buffer to the next power of two when it is too
        /// small. Used by <see cref="Rebuild"/>; adds and edits go through <see cref="ApplyAdds"/> / <see cref="ApplyEdits"/>.</summary>
        void UploadType(TypeRender tr)
        {
            // An empty type keeps its buffer and only zeroes Count, which DrawImposters treats as
            // nothing to draw.
            if (tr.Far.Count == 0)
            {
                tr.Count = 0;
                return;
            }

            if (tr.Buffer == null || tr.Capacity < tr.Far.Count)
            {
                tr.Buffer?.Release();
                tr.Capacity = Mathf.NextPowerOfTwo(tr.Far.Count);
                tr.Buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tr.Capacity, Marshal.SizeOf<ImposterGpu>());
                // Mpb is set only when the imposter bake succeeded, and records exist only then,
                // so a non-empty Far implies Mpb is present.
                tr.Mpb.SetBuffer(ImpostersId, tr.Buffer);
            }

            tr.Buffer.SetData(tr.Far, 0, 0, tr.Far.Count);
            tr.Count = tr.Far.Count;
        }

        /// <summary>Push only the new tail past Count; the existing entries are untouched. Only reuploads the whole buffer
        /// when the new records overflow Capacity.</summary>
        void UploadTypeAppend(TypeRender tr)
        {
            int needed = tr.Far.Count;
            // Equal counts mean nothing was appended; a removal has already lowered Count to match
            // Far.Count.
            if (needed == tr.Count) return;

            // Growing reallocates, so the whole list is uploaded and the new buffer re-bound on
            // the property block; the old contents are not copied over.
            if (tr.Buffer == null || tr.Capacity < needed)
            {
                tr.Buffer?.Release();
                // Capacity rounds up to a power of two, so 5 records get 8 slots and 9 get 16,
                // keeping reallocations rare while painting.
                tr.Capacity = Mathf.NextPowerOfTwo(needed);
                tr.Buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tr.Capacity, Marshal.SizeOf<ImposterGpu>());
                tr.Mpb.SetBuffer(ImpostersId, tr.Buffer);
                tr.Buffer.SetData(tr.Far, 0, 0, needed);
            }
            else
            {
                tr.Buffer.SetData(tr.Far, tr.Count, tr.Count, needed - tr.Count);
            }
            tr.Count = needed;
        }

        void DrawImposters(Camera cam)
        {
            if (cam == null) return;
            EnsureImposterMaterial();
            EnsureQuad();
            if (_imposterMaterial == null || _quad == null) return;

            _imposterMaterial.SetFloat(CutoffId, imposterCutoff);
            // The fade band is clamped at zero, so a fadeBand larger than detailDistance fades
            // from the camera outward.
            _imposterMaterial.SetFloat(FadeStartId, Mathf.Max(0f, detailDistance - fadeBand));
            _imposterMaterial.SetFloat(FadeEndId, detailDistance);
            _imposterMaterial.SetColor(AerialColorId, aerialColor);
            _imposterMaterial.SetFloat(AerialStartId, Mathf.Max(0f, aerialStart));
            // The range is at least 1 so a zero aerialRange cannot divide by zero in the shader.
            _imposterMaterial.SetFloat(AerialRangeId, Mathf.Max(1f, aerialRange));
            _imposterMaterial.SetFloat(AerialStrengthId, Mathf.Clamp01(aerialStrength));

            RenderParams rp = new(_imposterMaterial)
            {
                camera = cam,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
            };

            foreach (TypeRender tr in _types.Values)
            {
                if (tr.Count == 0 || tr.Buffer == null || tr.Mpb == null) continue;
                rp.matProps = tr.Mpb;
                rp.worldBounds = tr.HasBounds
                    ? tr.Bounds
                    : new Bounds(cam.transform.position, Vector3.one * 1000f); // fallback box around the camera
                Graphics.RenderMeshPrimitives(rp, _quad, 0, tr.Count);
            }
        }

        static void EncapsulateBounds(TypeRender tr, Vector3 pos, float height, float halfWidth)
        {
            Vector3 mn = new(pos.x - halfWidth, pos.y, pos.z - halfWidth);
            Vector3 mx = new(pos.x + halfWidth, pos.y + height, pos.z + halfWidth);
            if (!tr.HasBounds)
            {
                tr.Bounds = default;
                tr.Bounds.SetMinMax(mn, mx);
                tr.HasBounds = true;
                return;
            }
            tr.Bounds.Encapsulate(mn);
            tr.Bounds.Encapsulate(mx);
        }

        /// <summary>Destroy in play mode, DestroyImmediate in the editor.</summary>
        static void DestroySafe(UnityEngine.Object o)
        {
            if (o == null) return;
            if (Application.isPlaying) Destroy(o);
            else DestroyImmediate(o);
        }

        static float Tint(FoliageInstance inst)
        {
            // Tint is a deterministic hash of the XZ position, in [0, 1), so an instance keeps its
            // tint through rebuilds and edits.
            float v = Mathf.Sin(inst.Position.x * 12.9898f + inst.Position.z * 78.233f) * 43758.5453f;
            return v - Mathf.Floor(v);
        }

        void EnsureBaker()
        {
            if (_baker == null) _baker = new FoliageImposterBaker(imposterResolution);
        }

        void EnsureImposterMaterial()
        {
            if (_imposterMaterial != null) return;
            Shader shader = imposterShader != null ? imposterShader : Shader.Find("MeldeTia/FoliageImposter");
            if (shader != null) _imposterMaterial = new Material(shader) { name = "FoliageImposter (runtime)" };
        }

        void EnsureQuad()
        {
            if (_quad != null) return;
            _quad = new Mesh { name = "FoliageImposterQuad" };
            _quad.SetVertices(new List<Vector3>
            {
                new(-0.5f, 0f, 0f), new(0.5f, 0f, 0f), new(-0.5f, 1f, 0f), new(0.5f, 1f, 0f),
            });
            _quad.SetUVs(0, new List<Vector2>
            {
                new(0f, 0f), new(1f, 0f), new(0f, 1f), new(1f, 1f),
            });
            _quad.SetTriangles(new[] { 0, 2, 1, 1, 2, 3 }, 0);
            // The quad spans x from -0.5 to 0.5 and y from 0 to 1, so its pivot is at the base,
            // matching records anchored at ground position.
            _quad.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
        }

        // --- placement ghost / selection marker ---------------------------------------------------------------------

        void UpdateGhost()
        {
            if (controller.Mode != FoliageToolController.FoliageMode.Place || !controller.HasCursor)
            {
                if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
                return;
            }
            int type = controller.SelectedType;
            FoliageDef def = Def(type);
            if (def == null)
            {
                if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
                return;
            }

            if (_ghost == null || _ghostType != type)
            {
                if (_ghost != null) DestroySafe(_ghost);
                _ghost = BuildInstance(def, type, ghost: true);
                _ghostType = type;
            }
            if (!_ghost.activeSelf) _ghost.SetActive(true);

            float mid = 0.5f * (def.scaleMin + def.scaleMax);
            _ghost.transform.SetPositionAndRotation(controller.CursorWorld + def.pivotOffset * mid, Quaternion.identity);
            // The ghost previews the midpoint of the scale range, for example 1.0 for a range 0.8
            // to 1.2.
            _ghost.transform.localScale = BaseScale(def, type) * mid;
        }

        void UpdateBrushRing()
        {
            bool show = controller.HasCursor && (controller.Mode == FoliageToolController.FoliageMode.Scatter ||
                                                 controller.Mode == FoliageToolController.FoliageMode.Erase);
            if (!show)
            {
                if (_ring != null && _ring.enabled) _ring.enabled = false;
                return;
            }
            EnsureRing();
            _ring.enabled = true;
            Vector3 c = controller.CursorWorld;
            float r = controller.BrushRadius;
            _ring.positionCount = RingSegments;
            for (int i = 0; i < RingSegments; i++)
            {
                float a = i / (float)RingSegments * Mathf.PI * 2f;
                _ring.SetPosition(i, c + new Vector3(Mathf.Cos(a) * r, 0.1f, Mathf.Sin(a) * r));
            }
        }

        void EnsureRing()
        {
            if (_ring != null) return;
            GameObject go = new("FoliageBrushRing");
            go.transform.SetParent(transform, false);
            _ring = go.AddComponent<LineRenderer>();
            _ring.loop = true;
            _ring.useWorldSpace = true;
            _ring.widthMultiplier = 0.15f;
            _ring.shadowCastingMode = ShadowCastingMode.Off;
            _ring.material = EnsureGhostMaterial();
            _ring.startColor = _ring.endColor = brushColor;
        }

        void UpdateMarker()
        {
            FoliageInstance sel = controller.Mode == FoliageToolController.FoliageMode.Edit ? controller.Selected : null;
            if (sel == null)
            {
                if (_marker != null && _marker.activeSelf) _marker.SetActive(false);
                return;
            }
            if (_marker == null)
            {
                _marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _marker.name = "FoliageSelection";
                DestroySafe(_marker.GetComponent<Collider>());
                _marker.transform.SetParent(transform, false);
                MeshRenderer mr = _marker.GetComponent<MeshRenderer>();
                mr.sharedMaterial = EnsureGhostMaterial();
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            if (!_marker.activeSelf) _marker.SetActive(true);
            // The marker never shrinks below 0.5 and sits half its size above the base.
            float size = Mathf.Max(0.5f, sel.Scale);
            _marker.transform.position = sel.Position + Vector3.up * size * 0.5f;
            _marker.transform.localScale = Vector3.one * size;
        }

        // --- instance building --------------------------------------------------------------------------------------

        FoliageDef Def(int catalogIndex)
        {
            return controller != null && controller.Catalog != null ? controller.Catalog.Get(catalogIndex) : null;
        }

        /// <summary>
        /// The prefab root's localScale, which the per-instance painted scale multiplies. Cached per catalogue type;
        /// <see cref="EnsureFresh"/> drops the entry when the type's prefab changes.
        /// </summary>
        Vector3 BaseScale(FoliageDef def, int catalogIndex)
        {
            if (def.prefab == null) return Vector3.one;
            if (!_baseScale.TryGetValue(catalogIndex, out Vector3 s))
            {
                s = def.prefab.transform.localScale;
                _baseScale[catalogIndex] = s;
            }
            return s;
        }

        /// <summary>
        /// Builds one stand-in: the catalogue's prefab, or a placeholder rock when it has none, marked <see cref="HideFlags.HideAndDontSave"/>.
        /// A ghost gets the ghost material on every renderer and no shadows, its colliders disabled and its lights and
        /// behaviours removed.
        /// </summary>
        GameObject BuildInstance(FoliageDef def, int catalogIndex, bool ghost)
        {
            GameObject root;
            if (def.prefab != null)
            {
                root = Instantiate(def.prefab, transform);
            }
            else
            {
                root = BuildPlaceholderRock(def);
            }
            // HideAndDontSave keeps these temporary objects out of the hierarchy and out of saved
            // scenes.
            root.hideFlags = HideFlags.HideAndDontSave;

            if (ghost)
            {
                Material g = EnsureGhostMaterial();
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] subs = new Material[r.sharedMaterials.Length];
                    for (int i = 0; i < subs.Length; i++) subs[i] = g;
                    r.sharedMaterials = subs;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
                foreach (Collider c in root.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (Light l in root.GetComponentsInChildren<Light>(true)) DestroySafe(l);
                // Behaviours are removed so the prefab's scripts do not run on the preview.
                foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) DestroySafe(behaviour);
                root.name = "FoliageGhost";
            }
            return root;
        }

        GameObject BuildPlaceholderRock(FoliageDef def)
        {
            GameObject go = new("FoliageRock");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = EnsureRockMesh();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = EnsureLitMaterial(def.placeholderColor);
            return go;
        }

        Material EnsureLitMaterial(Color color)
        {
            if (_litMaterials.TryGetValue(color, out Material existing)) return existing;
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            existing = shader != null ? new Material(shader) : new Material(Shader.Find("Standard"));
            if (existing.HasProperty(BaseColorId)) existing.SetColor(BaseColorId, color);
            else existing.color = color;
            _litMaterials[color] = existing;
            return existing;
        }

        /// <summary>
        /// Unlit transparent (URP) for the ghost / ring / marker. Falls back to a tinted Lit on builds without the URP shader.
        /// </summary>
        Material EnsureGhostMaterial()
        {
            if (_ghostMaterial != null) return _ghostMaterial;
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            // Without the URP Unlit shader, a Lit material in ghostColor is returned, and it is
            // not cached as _ghostMaterial.
            if (shader == null) return EnsureLitMaterial(ghostColor);

            _ghostMaterial = new Material(shader);
            _ghostMaterial.SetFloat("_Surface", 1f);         // transparent
            _ghostMaterial.SetFloat("_Blend", 0f);
            _ghostMaterial.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            _ghostMaterial.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            _ghostMaterial.SetFloat("_ZWrite", 0f);
            _ghostMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _ghostMaterial.renderQueue = (int)RenderQueue.Transparent;
            if (_ghostMaterial.HasProperty(BaseColorId)) _ghostMaterial.SetColor(BaseColorId, ghostColor);
            return _ghostMaterial;
        }

        /// <summary>Cached noise-deformed sphere used as the placeholder rock.</summary>
        Mesh EnsureRockMesh()
        {
            if (_rockMesh != null) return _rockMesh;
            GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Mesh sphere = probe.GetComponent<MeshFilter>().sharedMesh;
            Vector3[] verts = sphere.vertices;
            int[] tris = sphere.triangles;
            DestroySafe(probe);

            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 v = verts[i];
                float n = Mathf.PerlinNoise(v.x * 3.1f + 11f, v.z * 3.1f + 7f) + 0.5f * Mathf.PerlinNoise(v.y * 5.3f + 3f, v.x * 5.3f + 5f);
                // Noise scales each vertex by roughly 0.85 times a small factor, lumping the
                // sphere without inverting it.
                verts[i] = v * (0.85f + 0.35f * (n - 0.75f));
                verts[i].y *= 0.7f; // squashed a touch
            }

            _rockMesh = new Mesh { name = "FoliageRock" };
            _rockMesh.SetVertices(verts);
            _rockMesh.SetTriangles(tris, 0);
            _rockMesh.RecalculateNormals();
            _rockMesh.RecalculateBounds();
            return _rockMesh;
        }

        void OnDestroy()
        {
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            if (_ghost != null) DestroySafe(_ghost);
            if (_marker != null) DestroySafe(_marker);
            foreach (Material m in _litMaterials.Values) if (m != null) DestroySafe(m);
            _litMaterials.Clear();
            foreach (Material m in _instancedMaterials.Values) if (m != null) DestroySafe(m);
            _instancedMaterials.Clear();
            _models.Clear();
            _slots.Clear();
            if (_ghostMaterial != null) DestroySafe(_ghostMaterial);
            if (_rockMesh != null) DestroySafe(_rockMesh);

            // GraphicsBuffers must be released explicitly; clearing the dictionary alone would
            // leak them.
            foreach (TypeRender tr in _types.Values) tr.Buffer?.Release();
            _types.Clear();
            if (_imposterMaterial != null) DestroySafe(_imposterMaterial);
            if (_quad != null) DestroySafe(_quad);
            _baker?.Dispose();
        }
    }
}
