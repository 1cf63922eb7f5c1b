using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Owns the GPU side of terrain grass — one instance per TerrainController: construction
    /// (shader/material/compute wiring), per-frame node gating, scatter dispatch, and cleanup all live
    /// here so the main class only calls three lines:
    /// <see cref="Update"/>, <see cref="Render"/>, and <see cref="Dispose"/>.
    ///
    /// Pipeline for each node in range:
    ///   1. <c>CSScatter</c> writes blades into <c>node.GrassInstances</c>, gated by the grass layer's
    ///      height/slope thresholds, with density scaling and, when a paint texture exists, the node's
    ///      paint map as an extra input.
    ///   2. An indirect draw uses the node's <c>GrassArgs</c>, hardware-instanced against one shared
    ///      blade mesh / one shared material.
    /// Rebuild triggers: the scatter parameters change (<c>_geometryGen</c> via <c>_scatterSig</c>),
    /// a node differs from its last scatter's generation, and the geometry rebuilds entirely when
    /// <c>bladeSegments</c> changes.
    /// </summary>
    public partial class TerrainGrass
    {
        /// <summary>Upper bound on grass instances per node edge.</summary>
        private const int MaxPerSide = 192;

        /// <summary>
        /// Property IDs are resolved once per domain so the per-frame binds below never hash
        /// strings.
        /// </summary>
        private static readonly int InstancesId        = Shader.PropertyToID("_Instances");
        private static readonly int HeightMapId        = Shader.PropertyToID("_HeightMap");
        private static readonly int PaintMapId         = Shader.PropertyToID("_PaintMap");
        private static readonly int ChunkOriginId      = Shader.PropertyToID("_ChunkOrigin");
        private static readonly int ChunkSizeId        = Shader.PropertyToID("_ChunkSize");
        private static readonly int HeightResId        = Shader.PropertyToID("_HeightRes");
        private static readonly int PaintResId         = Shader.PropertyToID("_PaintRes");
        private static readonly int PerSideId          = Shader.PropertyToID("_PerSide");
        private static readonly int JitterId           = Shader.PropertyToID("_Jitter");
        private static readonly int DensityId          = Shader.PropertyToID("_Density");
        private static readonly int BladeHeightId      = Shader.PropertyToID("_BladeHeight");
        private static readonly int BladeWidthId       = Shader.PropertyToID("_BladeWidth");
        private static readonly int SeedId             = Shader.PropertyToID("_Seed");
        private static readonly int WidthScaleId       = Shader.PropertyToID("_BladeWidthScale");
        private static readonly int GrassLayerId       = Shader.PropertyToID("_GrassLayer");
        private static readonly int BaseLayerId        = Shader.PropertyToID("_BaseLayer");
        private static readonly int GrassHeightId      = Shader.PropertyToID("_GrassHeight");
        private static readonly int GrassSlopeId       = Shader.PropertyToID("_GrassSlope");
        private static readonly int RangeId            = Shader.PropertyToID("_GrassRange");
        private static readonly int FadeId             = Shader.PropertyToID("_GrassFade");
        private static readonly int RootColorId        = Shader.PropertyToID("_RootColor");
        private static readonly int TipColorId         = Shader.PropertyToID("_TipColor");
        private static readonly int GroundInfluenceId  = Shader.PropertyToID("_GroundInfluence");
        private static readonly int RootDarkenId       = Shader.PropertyToID("_RootDarken");
        private static readonly int TipBoostId         = Shader.PropertyToID("_TipBoost");
        private static readonly int TipSmoothnessId    = Shader.PropertyToID("_TipSmoothness");
        private static readonly int BladeRoundId       = Shader.PropertyToID("_BladeRound");
        private static readonly int VariationId        = Shader.PropertyToID("_Variation");
        private static readonly int AmbientDesatId     = Shader.PropertyToID("_AmbientDesaturation");
        private static readonly int DroopId            = Shader.PropertyToID("_Droop");
        private static readonly int WindStrengthId     = Shader.PropertyToID("_WindStrength");
        private static readonly int WindFrequencyId    = Shader.PropertyToID("_WindFrequency");
        private static readonly int WindScaleId        = Shader.PropertyToID("_WindScale");
        private static readonly int WindDirId          = Shader.PropertyToID("_WindDir");
        private static readonly int GustScaleId        = Shader.PropertyToID("_GustScale");
        private static readonly int GustSpeedId        = Shader.PropertyToID("_GustSpeed");
        private static readonly int FlutterId          = Shader.PropertyToID("_Flutter");

        /// <summary>
        /// Kept by reference, so edits to the settings take effect on the next Update without
        /// rebuilding this object.
        /// </summary>
        private readonly TerrainConfig _config;
        private readonly TerrainGrassSettings _settings;
        private readonly TerrainLayerCatalog _catalog;
        /// <summary>
        /// Null when the compute asset is missing or lacks a CSScatter kernel; Ready then stays
        /// false and Update only releases grass.
        /// </summary>
        private readonly ComputeShader _scatter;     // null when the compute asset is missing (grass degrades to "no grass")
        private readonly int _kernel;                  // CSScatter's index, -1 when _scatter is null
        private readonly Material _material;          // null when the shader is missing

        private Mesh _bladeMesh;
        private int _builtSegments;                   // the blade mesh is rebuilt only when bladeSegments changes
        private int _geometryGen;                     // bumps whenever the mesh or scatter parameters change (see Update)
        private int _scatterSig;                      // hash of the scatter-parameter inputs _geometryGen bumps on

        /// <summary>Built once: an RGBA32 1x1 zero texture standing in for PaintMap when a node has no paint texture.</summary>
        private readonly Texture2D _emptyPaint;

        /// <summary>Reused every frame to avoid allocations.</summary>
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        /// <summary>
        /// Filled in place each Render; CalculateFrustumPlanes requires exactly six entries.
        /// </summary>
        private readonly Plane[] _frustum = new Plane[6];
        /// <summary>
        /// Indirect args in draw order: index count, instance count, start index, base vertex,
        /// start instance. Slot 1 stays zero here because CopyCount overwrites it on the GPU.
        /// </summary>
        private readonly uint[] _argsTemplate = new uint[5];
        /// <summary>
        /// Reused scatter queue, cleared at the start of each Update so the steady state allocates
        /// nothing.
        /// </summary>
        private readonly List<TerrainChunk> _pending = new List<TerrainChunk>();
        private RenderParams _renderParams;

        private Vector3 _camPos;
        private int _grassNodeCount;

        /// <summary>Nodes with current grass after the last update (for the info overlay).</summary>
        public int GrassNodeCount => _grassNodeCount;

        /// <summary>
        /// Settings and layer checks are separate; this only says whether the GPU assets exist.
        /// </summary>
        public bool Ready => _scatter != null && _material != null;

        /// <summary>Human-readable reason grass isn't rendering, for the info overlay ("grass: ...").</summary>
        public string Status { get; private set; } = "not started";

        public TerrainGrass(TerrainConfig config, TerrainGrassSettings settings, TerrainLayerCatalog catalog, ComputeShader scatter, Shader grassShader)
        {
            _config = config;
            _settings = settings;
            _catalog = catalog;
            // HasKernel is checked first because FindKernel on a missing kernel logs an error
            // rather than returning -1.
            _scatter = scatter != null && scatter.HasKernel("CSScatter") ? scatter : null;
            _kernel = _scatter != null ? _scatter.FindKernel("CSScatter") : -1;
            if (grassShader != null)
            {
                _material = new Material(grassShader) { name = "TerrainGrass (runtime)", hideFlags = HideFlags.DontSave };
            }

            // Must run before the args template is read by any Scatter; it also sets
            // _builtSegments so the first Update does not rebuild again.
            RebuildGeometry();

            _emptyPaint = new Texture2D(1, 1, TextureFormat.RGBA32, false, linear: true)
            {
                name = "GrassPaint (empty)", filterMode = FilterMode.Point, hideFlags = HideFlags.DontSave,
            };
            // Alpha is 1 while RGB is zero, so the shader sees a fully neutral paint sample
            // wherever no paint texture exists.
            _emptyPaint.SetPixel(0, 0, new Color(0, 0, 0, 1));
            // Apply uploads the pixel to the GPU; without it the texture binds with undefined
            // content.
            _emptyPaint.Apply();

            if (_material != null)
            {
                // Blades cast no shadows but receive them, and read the same light/reflection probes as
                // buildings/props rather than flat ambient.
                _renderParams = new RenderParams(_material)
                {
                    shadowCastingMode = ShadowCastingMode.Off,
                    receiveShadows = true,
                    lightProbeUsage = LightProbeUsage.BlendProbes,
                    reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
                };
            }
        }

        /// <summary>
        /// Gates each selected node for grass (heightmap ready, no larger than the allowed node size and
        /// within range), scatters nodes without a current result under a per-frame budget (nearest
        /// first), and releases nodes that left range.
        /// Must run after selection and heightmap invalidation, before rendering.
        /// </summary>
        public void Update(Vector3 cameraPosition, IReadOnlyList<TerrainChunk> selected, bool drainAll)
        {
            _camPos = cameraPosition;
            _grassNodeCount = 0;
            // Seeded here so the status message has a count even when an earlier clause
            // short-circuits GrassLayerValid.
            var activeCount = _catalog != null ? _catalog.ActiveCount : 0;
            TerrainLayer grass = null;
            // The && chain stops early, so grass and activeCount are only fully set when every
            // earlier clause passed.
            var eligible =
                Ready && _settings.enabled && _settings.density > 0f &&
                GrassLayerValid(out grass, out activeCount);

            if (!eligible)
            {
                // Spell out why grass isn't showing. Reasons are checked in the same order as the
                // clauses of the eligibility check above, so the first failing one is the reported one.
                Status = !_settings.enabled
                    ? "disabled (grass.enabled = false)"
                    : _settings.density <= 0f
                        ? "density is 0 — no grass"
                        : _scatter == null
                            ? "no scatter compute assigned on controller"
                            : _material == null
                                ? "grass shader 'MeldeTia/TerrainGrass' not found"
                                : $"grass layer index {_settings.grassLayer} is not a valid active layer (active count {activeCount})";
                // Releasing only selected nodes means nodes that left selection while grass was
                // off are the controller's to release.
                foreach (var node in selected)
                {
                    if (node.HasGrass) TerrainGrassChunk.Release(node);
                }
                return;
            }

            // Checked before the signature so a segment change bumps the generation and forces a
            // rescatter of every node.
            if (_settings.bladeSegments != _builtSegments) RebuildGeometry();

            // Any value the scatter reads (which layer is the grass layer, its height/slope thresholds,
            // the base layer, blade shape, density, jitter) must bump the generation, or nodes would
            // keep their previous scatter result.
            var sig = ScatterSignature(grass);
            // A hash collision between two different settings would leave old scatters in place;
            // the odds are low but nonzero.
            if (sig != _scatterSig)
            {
                _scatterSig = sig;
                _geometryGen++;
            }

            BindLayerParams(grass);
            BindMaterial();
            // The root size is a floor, so grass is never excluded just because maxNodeSize is set
            // below the smallest possible node.
            var maxNodeSize = Mathf.Max(_settings.maxNodeSize, _config.NodeSize(_config.maxLevel));

            // Gate every selected node, releasing the GPU chunks of those out of range; queue the
            // eligible ones without a current scatter for the budgeted pass below.
            var toScatter = _pending;
            var eligibleCount = 0;
            toScatter.Clear();
            foreach (var node in selected)
            {
                // Distance is horizontal only, to the nearest point of the node's square; a camera
                // above the node counts as distance 0.
                var inRange = node.HeightReady && node.Size <= maxNodeSize && NearestDist(node) <= _settings.range;
                if (inRange)
                {
                    eligibleCount++;
                    // A node is current only if its buffers exist, it finished a scatter, and that
                    // scatter matched the present generation.
                    if (node.HasGrass && node.GrassReady && node.GrassGen == _geometryGen) _grassNodeCount++;
                    else toScatter.Add(node);
                }
                else if (node.HasGrass)
                {
                    TerrainGrassChunk.Release(node);
                }
            }

            Status = eligibleCount == 0
                ? $"no node within range ({_settings.range} m) and ≤ {maxNodeSize:0} m — move the camera closer to the ground"
                : $"{eligibleCount} grass node(s)";

            // Nearest first, so under a tight budget the grass around the camera appears before
            // distant nodes.
            toScatter.Sort((a, b) => NearestDist(a).CompareTo(NearestDist(b)));
            // At least one node per frame even if buildsPerFrame is 0 or negative, so queued work
            // always drains; drainAll does it all at once.
            var budget = drainAll ? toScatter.Count : Mathf.Max(1, _settings.buildsPerFrame);
            for (var i = 0; i < toScatter.Count && budget > 0; i++, budget--)
            {
                Scatter(toScatter[i], activeCount);
                // Counted as current straight away because the dispatch is queued before anything
                // renders this frame.
                _grassNodeCount++;
            }
        }

        /// <summary>
        /// Runs the CSScatter dispatch for one node: binds its pool buffer + heightmap + paint map and
        /// the node's parameters, dispatches, then copies the pool's append counter into the indirect
        /// argument buffer (instance count for the shared blade mesh).
        /// </summary>
        private void Scatter(TerrainChunk node, int activeCount)
        {
            var rootSize = _config.NodeSize(_config.maxLevel);
            // Grid cells per edge, e.g. density 0.5 gives round(96) = 96 per side and 9216 pool
            // slots; density above 1 is capped at 192.
            var perSide = Mathf.Clamp(Mathf.RoundToInt(MaxPerSide * _settings.density), 1, MaxPerSide);
            // Must come before binding: it may replace the GrassInstances buffer and always zeroes
            // the append counter.
            TerrainGrassChunk.EnsureBuffers(node, perSide * perSide);
            // Coarser nodes get wider blades to cover the same ground with the same blade count,
            // e.g. a node 4 times the root size gets a width scale of 2.
            var widthScale = Mathf.Sqrt(Mathf.Max(1f, node.Size / rootSize));

            var hasPaint = node.PaintTexture != null;
            _scatter.SetBuffer(_kernel, InstancesId, node.GrassInstances);
            _scatter.SetTexture(_kernel, HeightMapId, node.HeightTexture);
            // The dummy texture keeps the kernel's paint binding valid; setting PaintRes to 1
            // keeps its sampling inside that single texel.
            _scatter.SetTexture(_kernel, PaintMapId, hasPaint ? node.PaintTexture : _emptyPaint);
            _scatter.SetVector(ChunkOriginId, new Vector4(node.WorldOrigin.x, node.WorldOrigin.z, 0f, 0f));
            _scatter.SetFloat(ChunkSizeId, node.Size);
            _scatter.SetInt(HeightResId, _config.nodeResolution);
            _scatter.SetInt(PaintResId, hasPaint ? node.PaintTexture.width : 1);
            _scatter.SetInt(PerSideId, perSide);
            _scatter.SetFloat(JitterId, Mathf.Clamp01(_settings.jitter));
            // Density is applied through perSide, so the shader-side multiplier stays at 1 to
            // avoid scaling twice.
            _scatter.SetFloat(DensityId, 1f);
            _scatter.SetVector(BladeHeightId, _settings.bladeHeight);
            _scatter.SetVector(BladeWidthId, _settings.bladeHalfWidth);
            _scatter.SetFloat(WidthScaleId, widthScale);
            _scatter.SetInt(SeedId, NodeSeed(node));
            // An out-of-range base layer is sent as -1 so the shader can tell "no base layer"
            // apart from layer 0.
            _scatter.SetFloat(BaseLayerId, _catalog.baseLayer >= 0 && _catalog.baseLayer < activeCount ? _catalog.baseLayer : -1f);

            // Rounded up for 8x8 thread groups, e.g. 192 per side gives 24 groups and 100 per side
            // gives 13; the kernel must skip the extra threads.
            var groups = Mathf.CeilToInt(perSide / 8f);
            _scatter.Dispatch(_kernel, groups, groups, 1);
            // Rewrites the mesh-derived slots on every scatter, since the blade mesh may have been
            // rebuilt since the buffer was created.
            node.GrassArgs.SetData(_argsTemplate);
            // Byte offset 4 is args slot 1, the instance count, so draws use only as many blades
            // as the scatter appended.
            GraphicsBuffer.CopyCount(node.GrassInstances, node.GrassArgs, 4);
            node.GrassReady = true;
            node.GrassGen = _geometryGen;
        }

        private void BindLayerParams(TerrainLayer grass)
        {
            _scatter.SetFloat(GrassLayerId, _settings.grassLayer);
            // Blend widths are floored above zero, presumably so the shader never divides by zero
            // at a hard edge.
            _scatter.SetVector(GrassHeightId, new Vector4(grass.heightMin, grass.heightMax, Mathf.Max(0.001f, grass.heightBlend), 0f));
            _scatter.SetVector(GrassSlopeId, new Vector4(grass.slopeMin, grass.slopeMax, Mathf.Max(0.001f, grass.slopeBlend), 0f));
        }

        private void BindMaterial()
        {
            _material.SetFloat(RangeId, Mathf.Max(1f, _settings.range));
            // The fade is capped at the range, so it cannot start before the camera; the lower
            // bound of 0.5 m wins if range is smaller.
            _material.SetFloat(FadeId, Mathf.Clamp(_settings.fadeRange, 0.5f, _settings.range));
            _material.SetColor(RootColorId, _settings.rootColor);
            _material.SetColor(TipColorId, _settings.tipColor);
            _material.SetFloat(GroundInfluenceId, Mathf.Clamp01(_settings.groundInfluence));
            _material.SetFloat(RootDarkenId, Mathf.Clamp01(_settings.rootDarken));
            _material.SetFloat(TipBoostId, Mathf.Max(0f, _settings.tipBoost));
            _material.SetFloat(TipSmoothnessId, Mathf.Clamp01(_settings.tipSmoothness));
            _material.SetFloat(BladeRoundId, Mathf.Clamp01(_settings.bladeRound));
            _material.SetFloat(VariationId, Mathf.Clamp(_settings.variation, 0f, 0.5f));
            _material.SetFloat(AmbientDesatId, Mathf.Clamp01(_settings.ambientDesaturation));
            _material.SetFloat(DroopId, _settings.droop);
            _material.SetFloat(WindStrengthId, _settings.windStrength);
            _material.SetFloat(WindFrequencyId, _settings.windFrequency);
            _material.SetFloat(WindScaleId, _settings.windScale);
            // The 2D wind direction maps onto world XZ with no vertical part.
            _material.SetVector(WindDirId, new Vector4(_settings.windDir.x, 0f, _settings.windDir.y, 0f));
            // Kept above zero, presumably because the shader divides by it.
            _material.SetFloat(GustScaleId, Mathf.Max(1e-4f, _settings.gustScale));
            _material.SetFloat(GustSpeedId, _settings.gustSpeed);
            _material.SetFloat(FlutterId, Mathf.Clamp01(_settings.flutter));
        }

        /// <summary>
        /// Draws every built node within view with one indirect draw call each.
        /// Called once per rendering context after <see cref="Update"/> has run for the current frame,
        /// so several contexts in one frame don't re-run the scatter work (only this submission).
        /// </summary>
        public void Render(Camera camera, IReadOnlyList<TerrainChunk> selected)
        {
            // Density and layer validity are not rechecked; Update has already released nodes when
            // those fail.
            if (!Ready || !_settings.enabled || camera == null) return;

            GeometryUtility.CalculateFrustumPlanes(camera, _frustum);
            _renderParams.camera = camera;
            for (var i = 0; i < selected.Count; i++)
            {
                var chunk = selected[i];
                // HasGrass alone is not enough, since a node can hold buffers that have not been
                // scattered yet.
                if (!chunk.HasGrass || !chunk.GrassReady) continue;
                // Culling uses the whole node bounds, because the blade mesh bounds are unit sized
                // and meaningless in world space.
                if (!GeometryUtility.TestPlanesAABB(_frustum, chunk.WorldBounds)) continue;

                // One property block is reused per draw; RenderMeshIndirect reads its state at
                // submission, so overwriting it for the next node is fine.
                _mpb.SetBuffer(InstancesId, chunk.GrassInstances);
                _renderParams.matProps = _mpb;
                _renderParams.worldBounds = chunk.WorldBounds;
                Graphics.RenderMeshIndirect(in _renderParams, _bladeMesh, chunk.GrassArgs, 1, 0);
            }
        }

        private bool GrassLayerValid(out TerrainLayer grass, out int activeCount)
        {
            grass = null;
            activeCount = _catalog != null ? _catalog.ActiveCount : 0;
            // Index bounds are checked before GetActive, so it is never called with an index
            // outside the active count.
            if (_catalog == null || _settings.grassLayer < 0 || _settings.grassLayer >= activeCount) return false;
            grass = _catalog.GetActive(_settings.grassLayer);
            return grass != null;
        }

        private float NearestDist(TerrainChunk node)
        {
            var nearestX = Mathf.Clamp(_camPos.x, node.WorldOrigin.x, node.WorldOrigin.x + node.Size);
            var nearestZ = Mathf.Clamp(_camPos.z, node.WorldOrigin.z, node.WorldOrigin.z + node.Size);
            var dx = _camPos.x - nearestX;
            var dz = _camPos.z - nearestZ;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private int ScatterSignature(TerrainLayer grass)
        {
            // Multiplying by 31 overflows silently, which is harmless since the value is only
            // compared for equality.
            var hash = _settings.grassLayer;
            hash = hash * 31 + _settings.bladeHeight.GetHashCode();
            hash = hash * 31 + _settings.bladeHalfWidth.GetHashCode();
            hash = hash * 31 + _settings.density.GetHashCode();
            hash = hash * 31 + _settings.jitter.GetHashCode();
            hash = hash * 31 + (grass.heightMin, grass.heightMax, grass.heightBlend).GetHashCode();
            hash = hash * 31 + (grass.slopeMin, grass.slopeMax, grass.slopeBlend).GetHashCode();
            hash = hash * 31 + _catalog.baseLayer;
            return hash;
        }

        private void RebuildGeometry()
        {
            // Clamped to 1..8 and stored clamped, so an out-of-range setting would trigger a
            // rebuild on every Update.
            var segments = Mathf.Clamp(_settings.bladeSegments, 1, 8);
            if (_bladeMesh != null) TerrainObjects.Destroy(_bladeMesh);
            _bladeMesh = BuildBladeMesh(segments);
            _builtSegments = segments;
            // Nodes drawn with the old mesh get rescattered, because the generation no longer
            // matches theirs.
            _geometryGen++;
            if (_bladeMesh != null)
            {
                _argsTemplate[0] = _bladeMesh.GetIndexCount(0);
                _argsTemplate[2] = _bladeMesh.GetIndexStart(0);
                _argsTemplate[3] = _bladeMesh.GetBaseVertex(0);
            }
        }

        /// <summary>
        /// Builds the single unit blade that every grass instance shares: a ribbon of (segments + 1)
        /// rows × 2 columns in local space (X ∈ [-0.5, 0.5], Y ∈ [0, 1], Z = 0), one indexed quad strip.
        /// The vertex shader bends and fades it per instance.
        /// </summary>
        private static Mesh BuildBladeMesh(int segments)
        {
            var rows = segments + 1;
            var vertices = new Vector3[rows * 2];
            for (var row = 0; row < rows; row++)
            {
                // rows is at least 2 because segments is at least 1, so this never divides by
                // zero; t runs 0..1 from root to tip.
                var t = (float)row / (rows - 1);
                vertices[row * 2]     = new Vector3(-0.5f, t, 0f);
                vertices[row * 2 + 1] = new Vector3(0.5f, t, 0f);
            }

            var triangles = new int[segments * 6];
            var index = 0;
            for (var row = 0; row < segments; row++)
            {
                var base0 = row * 2;
                // Two triangles per segment with the same winding: rows row and row+1, left and
                // right columns.
                triangles[index++] = base0;
                triangles[index++] = base0 + 2;
                triangles[index++] = base0 + 1;
                triangles[index++] = base0 + 1;
                triangles[index++] = base0 + 2;
                triangles[index++] = base0 + 3;
            }

            // DontSave keeps the runtime mesh out of scene saves; it is destroyed explicitly in
            // RebuildGeometry and Dispose.
            var mesh = new Mesh { name = "GrassBlade", hideFlags = HideFlags.DontSave };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // Unit bounds; culling happens per node through the render params' world bounds.
            mesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1f));
            return mesh;
        }

        /// <summary>Releases the material, blade mesh and empty-paint texture. Node buffers are the controller's job since it owns the node lifetimes.</summary>
        public void Dispose()
        {
            // The compute shader and layer assets are not owned here and are left alone.
            if (_material != null) TerrainObjects.Destroy(_material);
            if (_bladeMesh != null) TerrainObjects.Destroy(_bladeMesh);
            if (_emptyPaint != null) TerrainObjects.Destroy(_emptyPaint);
        }
    }
}
