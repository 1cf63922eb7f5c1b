/*
 * Builds the terrain's height stack once in Awake: a generated or flat base, blended with the
 * playable area, then wrapped with the player's edits. Each frame the chunk quadtree is updated
 * around the main camera, and its selected nodes feed the grass, the ground-colour capture and, in
 * every camera's render callback, the chunk renderer. The controller is also the quadtree's paint
 * overlay and forwards each lookup to the overlays registered with it. Loading or clearing the
 * player layer rebakes every chunk; a paint change rebakes only the chunks it touches.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// The scene's terrain: owns the height sources (generator, playable area, the player's edits),
    /// streams the chunk quadtree around the main camera, and drives the chunk renderer, the grass,
    /// the ground-colour capture and the layer arrays. Every other system reads heights and registers
    /// paint through here.
    /// </summary>
    public class TerrainController : MonoBehaviour, ITerrainPaintOverlay
    {
        [Tooltip("World size, quadtree, streaming budgets, colliders and edit-data grid.")]
        [SerializeField] private TerrainConfig config = new TerrainConfig();
        [Tooltip("Procedural base height. Without one the world is flat at 0.")]
        [SerializeField] private TerrainHeightGenerator generator;
        [Tooltip("Flat starting land blended into the generated height.")]
        [SerializeField] private TerrainPlayableArea playableArea = new TerrainPlayableArea();
        [Tooltip("The player's sculpt and paint edits.")]
        [SerializeField] private TerrainEditData editData;

        [Header("Look")]
        [Tooltip("Material the chunks are drawn with.")]
        [SerializeField] private Material material;
        [SerializeField] private TerrainLayerCatalog layers;
        [SerializeField] private TerrainGrassSettings grass = new TerrainGrassSettings();
        [Tooltip("Grass scatter compute (kernel CSScatter). Without it there is no grass.")]
        [SerializeField] private ComputeShader grassScatter;

        /// <summary>
        /// Read from the quadtree's worker threads while a chunk refreshes, so it is only changed on
        /// the main thread between refreshes.
        /// </summary>
        private readonly List<ITerrainPaintOverlay> _overlays = new List<ITerrainPaintOverlay>();

        private ITerrainHeightProvider _base;
        private EditableHeightSource _live;
        private TerrainQuadtree _quadtree;
        private TerrainChunkRenderer _renderer;
        private TerrainGrass _grass;
        private TerrainColorCapture _capture;
        private TerrainLayerArrays _arrays;

        /// <summary>The enabled terrain, or null.</summary>
        public static TerrainController Active { get; private set; }

        /// <summary>The live height, the player's edits included.</summary>
        public ITerrainHeightProvider HeightProvider => _live;

        private void Awake()
        {
            // The config is sanitized before any of the objects below are built with it, and the
            // edit grids are sized before the editable height source reads them.
            config.Sanitize();
            editData.EnsureResolutions(config.editResolution, config.paintResolution);
            // The generator is used when one is assigned and a flat source otherwise; the cast
            // gives both branches of the conditional a common type.
            _base = new PlayableAreaHeightSource(generator != null ? generator : (ITerrainHeightProvider)new FlatHeightSource(), playableArea);
            // The edits sit on top of _base: SampleHeight and HeightProvider read this layer,
            // while SampleBaseHeight reads the layer beneath it.
            _live = new EditableHeightSource(_base, editData, config);
            // Setting PaintOverlay to this routes chunk paint through TryGetPaint and from there
            // to the registered overlays.
            _quadtree = new TerrainQuadtree(config, _live, transform, editData) { PaintOverlay = this };
            _renderer = new TerrainChunkRenderer(config, material);
            _grass = new TerrainGrass(config, grass, layers, grassScatter, Shader.Find("MeldeTia/TerrainGrass"));
            // The capture spans twice the grass range, so a range of 40 gives 80 units.
            _capture = new TerrainColorCapture(config, Shader.Find("MeldeTia/TerrainAlbedo"), grass.groundCaptureResolution, grass.range * 2f);
            _arrays = new TerrainLayerArrays();
        }

        private void OnEnable()
        {
            Active = this;
            // Render is hooked to the pipeline's per-camera event and unhooked again in OnDisable.
            RenderPipelineManager.beginCameraRendering += Render;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Render;
            // Active is cleared only while it still points here, so disabling an older controller
            // leaves a newer one active.
            if (Active == this) Active = null;
        }

        private void OnDestroy()
        {
            _quadtree.Dispose();
            _renderer.Dispose();
            _grass.Dispose();
            _capture.Dispose();
            _arrays.Dispose();
        }

        private void Update()
        {
            Camera camera = Camera.main;
            // With no main camera, nothing streams or updates this frame, but Render still draws
            // the last selected nodes.
            if (camera == null) return;
            Vector3 eye = camera.transform.position;

            // The quadtree updates first, so the grass and the capture below work from this
            // frame's node selection.
            _quadtree.Update(eye);
            // The layer arrays are rebuilt only when NeedsRebuild reports a change, and always
            // before Bind and the capture use them.
            if (_arrays.NeedsRebuild(layers)) _arrays.Build(material, layers);
            TerrainSurface.Bind(material, layers);
            _grass.Update(eye, _quadtree.SelectedNodes, false);
            _capture.Capture(eye, _quadtree.SelectedNodes, layers, _arrays);
        }

        private void Render(ScriptableRenderContext context, Camera camera)
        {
            // Preview cameras are skipped; every other camera gets the chunks and the grass.
            if (camera.cameraType == CameraType.Preview) return;
            _renderer.Render(camera, _quadtree.SelectedNodes);
            _grass.Render(camera, _quadtree.SelectedNodes);
        }

        public float SampleHeight(float x, float z) => _live.SampleHeight(x, z);

        /// <summary>The height without the player's edits; safe from worker threads.</summary>
        public float SampleBaseHeight(float x, float z) => _base.SampleHeight(x, z);

        public void RegisterPaintOverlay(ITerrainPaintOverlay overlay)
        {
            // Null and duplicate overlays are ignored, so each overlay is asked at most once per
            // lookup.
            if (overlay != null && !_overlays.Contains(overlay)) _overlays.Add(overlay);
        }

        public void UnregisterPaintOverlay(ITerrainPaintOverlay overlay) => _overlays.Remove(overlay);

        /// <summary>The first registered overlay with paint at the point wins.</summary>
        public bool TryGetPaint(float worldX, float worldZ, out byte layer, out byte weight)
        {
            layer = 0;
            weight = 0;
            foreach (ITerrainPaintOverlay overlay in _overlays)
            {
                // Overlays are asked in registration order; a hit with zero weight does not count,
                // and the search goes on to the next overlay.
                if (overlay.TryGetPaint(worldX, worldZ, out layer, out weight) && weight > 0) return true;
            }

            return false;
        }

        /// <summary>Rebakes the paint of the chunks that touch the box.</summary>
        public void RefreshPaintRegion(float minX, float minZ, float maxX, float maxZ)
        {
            // Only the paint is rebaked here; heights stay as they are.
            _quadtree.RefreshRegion(minX, minZ, maxX, maxZ, height: false, paint: true);
            // The capture is invalidated because the ground colour it holds includes the paint.
            _capture.Invalidate();
        }

        /// <summary>The player's sculpt and paint edits packed, or null when there are none.</summary>
        public string SavePlayerLayer()
        {
            foreach (TerrainEditData.ChunkEdit edit in editData.Chunks)
            {
                // Exports only when at least one chunk holds a height delta or a paint layer, so a
                // list of empty entries saves as null.
                if (edit != null && (edit.heightDelta != null || edit.paintLayer != null)) return editData.ExportPacked();
            }

            return null;
        }

        public void LoadPlayerLayer(string packed)
        {
            // A null or empty string means no edits, so the player layer is cleared instead of
            // imported.
            if (string.IsNullOrEmpty(packed))
            {
                ClearPlayerLayer();
                return;
            }

            editData.ImportPacked(packed);
            RefreshEverything();
        }

        public void ClearPlayerLayer()
        {
            editData.ClearAllHeight();
            editData.ClearAllPaint();
            RefreshEverything();
        }

        private void RefreshEverything()
        {
            // Both heights and paint are rebaked for every chunk, because a load or a clear can
            // change any of them.
            _quadtree.RefreshAll(height: true, paint: true);
            _capture.Invalidate();
        }
    }
}
