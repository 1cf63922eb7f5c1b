using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Draws the <see cref="PathNetwork"/> as tiled meshes. Each tile has path surface submeshes
    /// (one shared surface material fed by the catalog) plus curb submeshes (per <see cref="PathType"/>).
    /// Rebuilds when the network reference or revision changes (we never author <c>Network.Revision</c> here).
    /// Colliders mirror the mesh so cars drive on it.
    ///
    /// Also owns the tool preview of the <see cref="PathToolController"/>: the in-progress
    /// line, node markers, doorway markers and the cursor ghost.
    ///
    /// Execution order: 120.
    /// </summary>
    [ExecuteAlways]
    [DefaultExecutionOrder(120)]
    public class PathNetworkRenderer : MonoBehaviour
    {
        #region === Inspector === //

        [SerializeField] private PathToolController controller;

        [Tooltip("Tint of the in-progress path preview line / node markers.")]
        [SerializeField] private Color previewColor = new Color(0.95f, 0.8f, 0.2f, 0.9f);

        [Tooltip("Tint of the existing node the cursor is over (what a click will reuse/grab).")]
        [SerializeField] private Color hoverColor = new Color(0.3f, 0.9f, 0.45f, 1f);

        [Tooltip("Tint of the node under the cursor in Delete mode (what a click will remove).")]
        [SerializeField] private Color deleteHoverColor = new Color(0.95f, 0.25f, 0.2f, 1f);

        [Tooltip("Tint of the ghost ring drawn at the cursor in PlacePath mode (where the next node will drop).")]
        [SerializeField] private Color cursorGhostColor = new Color(0.5f, 0.85f, 1f, 1f);

        [Tooltip("Tint of a doorway snap target / the ghost ring when snapped to a doorway.")]
        [SerializeField] private Color doorwayColor = new Color(0.9f, 0.4f, 0.95f, 1f);

        [Header("Placement grid (terrain overlay, shared with the build tool)")]
        [Tooltip("Colour + strength (alpha) of the placement grid projected onto the terrain while drawing paths.")]
        [SerializeField] private Color gridColor = new Color(1f, 1f, 1f, 0.12f);

        [Tooltip("Distance from the cursor (metres) the grid is at full strength before it fades out.")]
        [SerializeField] private float gridFalloffRadius = 10f;

        [Tooltip("Soft fade width (metres) past the falloff radius.")]
        [SerializeField] private float gridFalloffFade = 6f;

        [Tooltip("Grid line width in metres.")]
        [SerializeField] private float gridLineThickness = 0.04f;

        [Tooltip("Side length (metres) of a mesh tile. The mesh is split into tiles; only tiles overlapping the changed region rebuild, so editing a huge network is cheap. Smaller = finer dirty granularity but more draw calls.")]
        [SerializeField] private float tileWorldSize = 24f;

        [Tooltip("At runtime, rebuild at most this many dirty tiles PER FRAME (avoids a hitch on a big change). The editor rebuilds all dirty tiles at once.")]
        [SerializeField] private int tilesPerFrame = 4;

        [Tooltip("Mesh grid resolution (metres). Smaller = smoother corners/edges but more triangles. ~0.15–0.3 is a good range.")]
        [SerializeField] private float cellSize = 0.2f;

        // Flat-colour lit materials keyed by colour (curbs without a material, fallback surface).
        private readonly Dictionary<Color, Material> _placeholderMaterials = new Dictionary<Color, Material>();

        private int _lastRevision = -1;
        private PathNetwork _lastNetwork;
        private bool _needsCleanup;
        private readonly List<PathSubmesh> _submeshes = new List<PathSubmesh>();

        // Cached footprints + tiling state. Footprints are baked once per network revision;
        // tiles rebuild from them (synchronously in the editor, on worker threads at runtime).
        private readonly Dictionary<Vector2Int, Tile> _tiles = new Dictionary<Vector2Int, Tile>();
        private readonly List<PathFootprint> _footprints = new List<PathFootprint>();
        private PathFootprint[] _footprintArray = System.Array.Empty<PathFootprint>();
        private readonly Queue<Vector2Int> _dirtyQueue = new Queue<Vector2Int>();
        private readonly HashSet<Vector2Int> _dirtySet = new HashSet<Vector2Int>();
        private int _cellsPerTile = 1;
        private float _tileWorld; // tile side the current tiles are keyed by
        private float _maxReach = 1f; // largest footprint half-extent over the network = the dirty halo

        private readonly List<GameObject> _nodeMarkers = new List<GameObject>();
        private readonly List<PathNode> _visibleNodes = new List<PathNode>();
        private readonly List<GameObject> _doorwayMarkers = new List<GameObject>();

        #endregion

        #region === Unity === //

        private void Awake()
        {
            if (controller == null)
            {
                controller = GetComponentInParent<PathToolController>();
            }
        }

        private void OnEnable()
        {
            // Force a rebuild on domain reload / re-enable (field state doesn't survive reload).
            _lastRevision = -1;
            // Clearing the network reference forces the full fallback path in OnNetworkChanged on
            // the next Update.
            _lastNetwork = null;
            _dirtyQueue.Clear();
            _dirtySet.Clear();
            // Tiles + markers live as unsaved children of this GameObject (DontSave);
            // a domain reload orphans them, so reconcile the hierarchy (see CleanupGeneratedOrphans).
            _needsCleanup = true;
        }

        private void Update()
        {
            if (_needsCleanup)
            {
                // Runs before any rebuild so stale children from before the reload are gone before
                // new tiles take their names.
                CleanupGeneratedOrphans();
                _needsCleanup = false;
            }

            if (controller == null)
            {
                return;
            }

            EnsureSurfaceMaterial();

            PathNetwork network = controller.Network;

            if (network != null)
            {
                // A reference change (new/replaced network) always forces a rebuild, even if
                // revisions coincide.
                if (!ReferenceEquals(network, _lastNetwork) || network.Revision != _lastRevision)
                {
                    OnNetworkChanged(network);
                }

                // Runtime: amortised, a few tiles per frame, so a big edit never hitches. Editor:
                // rebuild every dirty tile each Update so the last change always shows.
                if (Application.isPlaying)
                {
                    PumpTileJobs();
                }
                else
                {
                    // int.MaxValue means no cap; every dirty tile is built this Update.
                    ProcessDirtyTiles(int.MaxValue);
                }
            }

            UpdatePreview();
        }

        /// <summary>
        /// Re-bake footprints + mark the affected tiles dirty. With a known edit region we bound
        /// it to the network's dirty bounds grown by the path-reach halo; otherwise every
        /// footprint's range and every existing tile is marked.
        /// Tiles outside that region are never touched.
        /// </summary>
        private void OnNetworkChanged(PathNetwork network)
        {
            // Only a new network reference or an unseen revision triggers a resync.
            if (!ReferenceEquals(_lastNetwork, network) || _lastRevision != network.Revision)
            {
                // Recomputed on every resync so inspector changes to tile or cell size take effect
                // on the next network change.
                float formerTileWorld = _tileWorld;
                _cellsPerTile = PathMeshBuilder.CellsPerTile(tileWorldSize, cellSize);
                _tileWorld = _cellsPerTile * cellSize;

                _footprints.Clear();
                _footprints.AddRange(PathMeshBuilder.BuildFootprints(network, controller.Catalog));

                float formerReach = _maxReach;
                // Starts at 1 so the dirty halo is never below one metre, even with no footprints.
                _maxReach = 1f;
                foreach (PathFootprint fp in _footprints)
                {
                    if (fp.MaxHalf > _maxReach) _maxReach = fp.MaxHalf;
                }

                // An array copy is handed to worker jobs; later resyncs assign a new array and
                // never mutate one a running job holds.
                _footprintArray = _footprints.ToArray();
                // Freeze the catalog once per resync (not per tile) for thread-safe baking.
                _catalogSnapshot = PathCatalogSnapshot.From(controller.Catalog);
                _jobHeight = ResolveHeightDelegate();

                float minX = 0f, minZ = 0f, maxX = 0f, maxZ = 0f;
                // Dirty bounds are only usable against the revision we last built from, for the
                // same network and tile side; any other case takes the full fallback below.
                if (_tileWorld == formerTileWorld && ReferenceEquals(_lastNetwork, network) && network.TryGetDirtyBounds(_lastRevision, out minX, out minZ, out maxX, out maxZ))
                {
                    // Known edit region: dirty bounds grown by the max influence reach, before or
                    // after the edit, so a removed wide road's outer band is rebuilt too.
                    float reach = Mathf.Max(_maxReach, formerReach);
                    // Grown by the largest footprint half-extent because a footprint centred just
                    // outside the edited box can still reach into it. Example: reach 3, bounds x
                    // 10..20 marks tiles covering x 7..23.
                    MarkTilesDirty(minX - reach, minZ - reach, maxX + reach, maxZ + reach);
                }
                else
                {
                    // Baseline / new-network fallback: every footprint's range and every existing tile is dirty.
                    foreach (PathFootprint fp in _footprints)
                    {
                        MarkTilesDirty(fp.MinX, fp.MinZ, fp.MaxX, fp.MaxZ);
                    }

                    // Existing tiles are also marked so a tile whose path was deleted rebuilds
                    // empty and is removed.
                    foreach (Vector2Int coord in _tiles.Keys)
                    {
                        EnqueueDirty(coord);
                    }
                }

                _lastNetwork = network;
                _lastRevision = network.Revision;
            }
        }

        /// <summary>
        /// Enqueue every tile coordinate whose range intersects [minX..maxX] x [minZ..maxZ].
        /// A tile is created when it is rebuilt and removed again if it draws nothing.
        /// </summary>
        private void MarkTilesDirty(float minX, float minZ, float maxX, float maxZ)
        {
            // An inverted or empty box marks nothing.
            if (maxX < minX || maxZ < minZ) return;

            // Uses the snapped cell count times cell size rather than tileWorldSize, so this
            // matches the tile split the builder uses. Example: if the builder yields 120 cells at
            // 0.2 m, tiles are 24 m and x = 50 falls in tile 2.
            float tileWorld = _cellsPerTile * cellSize; // exact tile side the footprints split by
            // FloorToInt keeps negative coordinates in the correct tile: x = -1 with 24 m tiles
            // gives tile -1, not 0.
            int t0x = Mathf.FloorToInt(minX / tileWorld);
            int t1x = Mathf.FloorToInt(maxX / tileWorld);
            int t0z = Mathf.FloorToInt(minZ / tileWorld);
            int t1z = Mathf.FloorToInt(maxZ / tileWorld);

            for (int tx = t0x; tx <= t1x; tx++)
            {
                for (int tz = t0z; tz <= t1z; tz++)
                {
                    EnqueueDirty(new Vector2Int(tx, tz));
                }
            }
        }

        private void EnqueueDirty(Vector2Int coord)
        {
            // The set keeps each coordinate queued at most once, however many edits touch it
            // before it is processed.
            if (_dirtySet.Add(coord))
            {
                _dirtyQueue.Enqueue(coord);
            }
        }

        /// <summary>Synchronously rebuild up to <paramref name="budget"/> dirty tiles.</summary>
        private void ProcessDirtyTiles(int budget)
        {
            for (int processed = 0; processed < budget && _dirtyQueue.Count > 0; processed++)
            {
                Vector2Int coord = _dirtyQueue.Dequeue();
                // Removed from the set as it is dequeued, so an edit arriving during the rebuild
                // queues the tile again.
                _dirtySet.Remove(coord);
                RebuildTile(coord);
            }
        }

        /// <summary>
        /// Synchronous tile build: writes into the tile's reused mesh, then pushes to renderer +
        /// collider. Removes the tile outright when it goes empty.
        /// </summary>
        private void RebuildTile(Vector2Int coord)
        {
            // No snapshot means no resync has run yet, so there is nothing to build from.
            if (_catalogSnapshot == null) return;

            int cx0 = coord.x * _cellsPerTile;
            int cz0 = coord.y * _cellsPerTile;

            Tile tile = GetOrCreateTile(coord);
            PathMeshBuilder.BuildTile(_footprintArray, _catalogSnapshot, _jobHeight,
                cx0, cz0, _cellsPerTile, cellSize, tile.Mesh, _submeshes);

            if (tile.Mesh.vertexCount == 0)
            {
                RemoveTile(coord);
                return;
            }

            tile.Renderer.sharedMaterials = ResolveMaterials();

            if (Application.isPlaying)
            {
                // Detach the collider before re-assigning the reused tile mesh so physics re-bakes it.
                if (tile.Collider == null)
                {
                    tile.Collider = tile.Object.AddComponent<MeshCollider>();
                }

                // Nulling the shared mesh first forces the collider to re-read the mesh; assigning
                // the same mesh instance again alone would not refresh it after its geometry
                // changed in place.
                tile.Collider.sharedMesh = null;
                tile.Collider.sharedMesh = tile.Mesh;
            }
        }

        #endregion

        #region === Amortised runtime tile rebuilds === //

        /// <summary>
        /// Runtime frame pump: apply finished tile jobs (main thread), then dispatch fresh
        /// ones up to the per-frame cap. A tile dispatched again while in flight gets a new job
        /// that replaces the previous one.
        /// </summary>
        private void PumpTileJobs()
        {
            // 1) Apply completed jobs. Iterate backwards so RemoveAt is safe.
            for (int i = _activeJobs.Count - 1; i >= 0; i--)
            {
                Tile tile = _activeJobs[i];
                // A null job on a listed tile means its result was discarded; it is unlisted
                // without applying anything.
                if (tile.Job == null)
                {
                    // The job was cleared while the tile was still listed — drop it.
                    tile.InFlight = false;
                    _activeJobs.RemoveAt(i);
                    continue;
                }

                if (tile.Job.IsCompleted)
                {
                    // Removed from the list before applying, because applying may remove the tile
                    // and its list entry.
                    _activeJobs.RemoveAt(i);
                    ApplyTileJob(tile);
                }
            }

            // 2) Dispatch up to the per-frame cap.
            int budget = Mathf.Max(1, tilesPerFrame);
            // At least one tile is dispatched per frame even if tilesPerFrame is set to zero or
            // below, so the queue always drains.
            for (int processed = 0; processed < budget && _dirtyQueue.Count > 0; processed++)
            {
                Vector2Int coord = _dirtyQueue.Dequeue();
                _dirtySet.Remove(coord);
                DispatchTileJob(coord);
            }
        }

        private void DispatchTileJob(Vector2Int coord)
        {
            if (_catalogSnapshot == null) return;

            Tile tile = GetOrCreateTile(coord);
            int cx0 = coord.x * _cellsPerTile;
            int cz0 = coord.y * _cellsPerTile;
            int cellsPerTile = _cellsPerTile;
            float cs = cellSize;
            PathFootprint[] fps = _footprintArray;
            PathCatalogSnapshot snap = _catalogSnapshot;
            System.Func<float, float, float> heightFn = _jobHeight;

            // Worker thread: no Unity API — footprints + snapshot + height closure only.
            tile.Job = System.Threading.Tasks.Task.Run(() =>
                PathMeshBuilder.BuildTileGeometry(fps, snap, heightFn, cx0, cz0, cellsPerTile, cs));

            // A tile re-dispatched while still in flight keeps one list entry; only its Job is
            // replaced, so the older result is never applied.
            if (!tile.InFlight)
            {
                tile.InFlight = true;
                _activeJobs.Add(tile);
            }
        }

        private void ApplyTileJob(Tile tile)
        {
            tile.InFlight = false;
            System.Threading.Tasks.Task<PathMeshAccumulator> job = tile.Job;
            tile.Job = null;

            if (job == null) return;

            PathMeshAccumulator acc;
            try
            {
                // Rethrows the worker's exception on this thread if the build faulted; the tile
                // keeps its previous mesh in that case.
                acc = job.GetAwaiter().GetResult(); // job already completed
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[Paths] threaded tile build failed: {e}");
                return;
            }

            // Main-thread upload into the tile mesh + submesh list.
            acc.FillMesh(tile.Mesh, _submeshes);

            if (tile.Mesh.vertexCount == 0)
            {
                // An empty result removes the tile, so only tiles that draw something keep a
                // GameObject.
                RemoveTile(tile.Coord);
                return;
            }

            tile.Renderer.sharedMaterials = ResolveMaterials();

            // Always detach then re-assign the collider mesh so physics re-bakes it.
            if (tile.Collider == null)
            {
                tile.Collider = tile.Object.AddComponent<MeshCollider>();
            }

            // Same detach-then-assign as the synchronous path; the reused tile mesh keeps its
            // identity, so a plain reassignment would leave the collider on the old shape.
            tile.Collider.sharedMesh = null;
            tile.Collider.sharedMesh = tile.Mesh;
        }

        /// <summary>
        /// Height read for worker-thread builds: prefer the controller's terrain, fall back to
        /// <see cref="MeldeTia.Terrain.TerrainController.Active"/>, else a flat-0 delegate.
        /// Resolved once per resync.
        /// </summary>
        private System.Func<float, float, float> ResolveHeightDelegate()
        {
            var terrain = controller != null && controller.Terrain != null
                ? controller.Terrain
                : MeldeTia.Terrain.TerrainController.Active;
            // The flat delegate is cached so repeated resyncs without terrain reuse one instance.
            if (terrain == null) return _zeroHeight ?? (_zeroHeight = (x, z) => 0f);
            // Captures the terrain found now; a terrain that appears later is only picked up on
            // the next resync.
            return (x, z) => terrain.SampleBaseHeight(x, z);
        }

        private Tile GetOrCreateTile(Vector2Int coord)
        {
            if (!_tiles.TryGetValue(coord, out Tile tile))
            {
                tile = new Tile { Coord = coord };
                tile.Mesh = new Mesh { name = $"PathTile_{coord.x}_{coord.y}", hideFlags = HideFlags.DontSave };
                tile.Object = new GameObject($"PathTile_{coord.x}_{coord.y}");
                tile.Object.hideFlags = HideFlags.DontSave;
                tile.Object.transform.SetParent(transform, false);
                MeshFilter mf = tile.Object.AddComponent<MeshFilter>();
                mf.sharedMesh = tile.Mesh;
                tile.Renderer = tile.Object.AddComponent<MeshRenderer>();
                _tiles[coord] = tile;
            }

            return tile;
        }

        private void RemoveTile(Vector2Int coord)
        {
            if (!_tiles.TryGetValue(coord, out Tile tile)) return;

            // Unlisting here keeps the pump from applying a job to a tile whose mesh and object
            // are being destroyed.
            if (tile.InFlight)
            {
                tile.InFlight = false;
                _activeJobs.Remove(tile);
            }

            tile.Job = null; // any outstanding result is discarded

            SafeDestroy(tile.Mesh);
            SafeDestroy(tile.Object);
            _tiles.Remove(coord);
        }

        /// <summary>
        /// Domain-reload hierarchy reconciliation: destroy any <c>PathTile*</c> /
        /// <c>PathNetworkMesh</c> / preview / marker child that isn't tracked in our registries.
        /// </summary>
        private void CleanupGeneratedOrphans()
        {
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = transform.GetChild(i).gameObject;
                string n = child.name;
                // Only names this class creates are considered; other children are left alone.
                // Prewarm objects are not in this list.
                if ((n.StartsWith("PathTile") || n == "PathNetworkMesh" || n == "PathPreviewLine"
                     || n == "PathNode" || n == "PathCursorGhost" || n == "PathDoorway")
                    && !IsTracked(child))
                {
                    SafeDestroy(child);
                }
            }
        }

        private bool IsTracked(GameObject go)
        {
            foreach (Tile tile in _tiles.Values)
            {
                if (ReferenceEquals(tile.Object, go)) return true;
            }

            if (_previewLine != null && ReferenceEquals(_previewLine.gameObject, go)) return true;
            if (_cursorMarker != null && ReferenceEquals(_cursorMarker, go)) return true;

            foreach (GameObject m in _nodeMarkers)
            {
                if (ReferenceEquals(m, go)) return true;
            }

            foreach (GameObject m in _doorwayMarkers)
            {
                if (ReferenceEquals(m, go)) return true;
            }

            return false;
        }

        private bool _prewarmed;

        /// <summary>
        /// Pay one-time first-use costs with a throwaway two-node path: (1) a collider bake on a
        /// throwaway object; (2) a few frames of rendering the path materials in front of the
        /// camera. Runs once, in play mode only, and needs a non-empty catalog.
        /// </summary>
        public void Prewarm()
        {
            if (_prewarmed || controller == null) return;
            PathCatalog catalog = controller.Catalog;
            if (catalog == null || catalog.Count == 0) return;
            // Set before the build so a failing or empty bake is still not retried.
            _prewarmed = true;

            PathType exemplar = catalog.Get(0);
            // At least 2 m long so the throwaway segment yields geometry; 3 m when the first type
            // is null.
            float w = exemplar != null ? Mathf.Max(2f, exemplar.width) : 3f;

            PathNetwork proto = new PathNetwork();
            PathNode a = proto.AddNode(Vector3.zero);
            PathNode b = proto.AddNode(new Vector3(w, 0f, 0f));
            proto.AddSegment(a, b, 0, straight: true);
            PathSpline.BakeAll(proto);

            List<PathFootprint> fps = new List<PathFootprint>(PathMeshBuilder.BuildFootprints(proto, catalog));
            int cpt = PathMeshBuilder.CellsPerTile(tileWorldSize, cellSize);
            List<PathSubmesh> subs = new List<PathSubmesh>();
            Mesh sharedWarm = new Mesh { name = "PathPrewarm", hideFlags = HideFlags.DontSave };
            PathMeshBuilder.BuildTile(fps, PathCatalogSnapshot.From(catalog), (x, z) => 0f, 0, 0, cpt, cellSize, sharedWarm, subs);
            // The mesh is discarded in edit mode or when nothing was built, so the warm-up objects
            // are never created then.
            if (sharedWarm.vertexCount == 0 || !Application.isPlaying)
            {
                SafeDestroy(sharedWarm);
                return;
            }
            // Replaces the shared submesh list so ResolveMaterials returns materials matching this
            // mesh's submeshes.
            _submeshes.Clear();
            _submeshes.AddRange(subs);
            var sharedMats = ResolveMaterials();

            // (1) Collider warm-up: a throwaway object takes the mesh as its collider, then is destroyed.
            GameObject warmTile = new GameObject("PathPrewarmCollider") { hideFlags = HideFlags.DontSave };
            warmTile.transform.SetParent(transform, false);
            MeshCollider col = warmTile.AddComponent<MeshCollider>();
            col.sharedMesh = sharedWarm;
            // Assigning the collider mesh is what pays the bake; the object is then destroyed at
            // end of frame.
            SafeDestroy(warmTile);

            // (2) Render warm-up: draw the mesh 3 m in front of the main camera for a few frames,
            // then release object and mesh.
            GameObject warmGo = new GameObject("PathPrewarmRender") { hideFlags = HideFlags.DontSave };
            Camera cam = Camera.main != null ? Camera.main : Object.FindFirstObjectByType<Camera>();
            if (cam != null)
            {
                warmGo.transform.SetPositionAndRotation(cam.transform.position + cam.transform.forward * 3f, Quaternion.LookRotation(cam.transform.forward, Vector3.up));
                // Scaled down to a quarter so the warm-up draw is small on screen.
                warmGo.transform.localScale = Vector3.one * 0.25f;
            }
            warmGo.AddComponent<MeshFilter>().sharedMesh = sharedWarm;
            warmGo.AddComponent<MeshRenderer>().sharedMaterials = sharedMats;
            // Held for three frames so the materials are actually drawn before the object and mesh
            // are freed.
            StartCoroutine(DestroyWarmAfterFrames(warmGo, sharedWarm, 3));
        }

        private System.Collections.IEnumerator DestroyWarmAfterFrames(GameObject warm, Mesh mesh, int frames)
        {
            for (int i = 0; i < frames; i++) yield return null;
            SafeDestroy(warm);
            SafeDestroy(mesh);
        }

        #endregion

        #region === Baking (callable from the editor too) === //

        /// <summary>Force a full, synchronous bake now (editor / tests). No-op without a controller or network.</summary>
        public void RebuildNow()
        {
            if (controller == null)
            {
                return;
            }

            PathNetwork network = controller.Network;
            if (network == null)
            {
                return;
            }

            // Forgetting the last network makes the resync take its full path, even at an unchanged revision.
            _lastNetwork = null;
            OnNetworkChanged(network);

            // Build every dirty tile synchronously, uncapped.
            ProcessDirtyTiles(int.MaxValue);
        }

        /// <summary>
        /// One material per submesh: curb submeshes get their type's curb material (or a flat
        /// lit material in the curb colour); surface submeshes share the path surface material.
        /// </summary>
        private Material[] ResolveMaterials()
        {
            Material[] mats = new Material[_submeshes.Count];
            for (int i = 0; i < _submeshes.Count; i++)
            {
                PathSubmesh s = _submeshes[i];
                var pt = controller.Catalog != null
                    ? controller.Catalog.Get(s.Type)
                    : null;
                if (s.Bucket == PathBucket.Curb)
                {
                    // A type with no curb material uses a flat lit material in its curb colour; a
                    // missing type uses mid grey.
                    mats[i] = (pt != null && pt.curbMaterial != null)
                        ? pt.curbMaterial
                        : LitMaterial(pt != null ? pt.curbColor : new Color(0.5f, 0.5f, 0.5f));
                    continue;
                }

                // One shared surface material for every surface submesh; per-type colours and
                // maps come from the arrays bound in UpdateSurfaceMaterial.
                mats[i] = SurfaceMaterial();
            }

            return mats;
        }

        // --- Textured path surface material (MeldeTia/PathSurface + catalog arrays) ---

        private Material _pathSurfaceMat;
        private Material _boundSurfaceMat;

        private void EnsureSurfaceMaterial()
        {
            Material mat = SurfaceMaterial();
            // Reference comparison; a recreated material after a reload or a shader fallback
            // counts as new.
            if (mat == _boundSurfaceMat) return;
            // A new material instance is up: re-dirty every tile so its renderer picks it up.
            _boundSurfaceMat = mat;
            // Only existing tiles are re-dirtied; tiles created later pick up the current material
            // when built.
            foreach (var coord in _tiles.Keys) EnqueueDirty(coord);
        }

        private Material SurfaceMaterial()
        {
            if (_pathSurfaceMat == null)
            {
                Shader shader = Shader.Find("MeldeTia/PathSurface");
                if (shader == null)
                {
                    // Shader missing: fall back to a flat lit material.
                    return LitMaterial(new Color(0.55f, 0.53f, 0.5f));
                }

                _pathSurfaceMat = new Material(shader) { hideFlags = HideFlags.DontSave };
            }

            // Rebinds every call; the palette arrays are reused, and the map arrays are only
            // rebuilt when the signature changes.
            UpdateSurfaceMaterial(_pathSurfaceMat);
            return _pathSurfaceMat;
        }

        // Cached packed arrays + Texture2DArrays so the rebind doesn't churn per frame.
        private Vector4[] _paletteColors;
        private Vector4[] _paletteParams;
        private Texture2DArray _baseMaps;
        private Texture2DArray _normalMaps;
        private int _mapsSig;

        /// <summary>
        /// Push the per-type palette (colour; metallic, smoothness, 1/texture scale) for up to 16
        /// types and rebuild the map arrays when the catalog's textures change.
        /// </summary>
        private void UpdateSurfaceMaterial(Material mat)
        {
            var catalog = controller != null ? controller.Catalog : null;
            // Only the first 16 catalog types get palette slots; types from index 16 upward get no
            // entry of their own.
            int count = catalog != null ? Mathf.Min(16, catalog.Count) : 0;

            // Arrays are passed whole (16 slots) so stale entries from a shorter prior catalog
            // are overwritten with defaults.
            var colors = _paletteColors ?? (_paletteColors = new Vector4[16]);
            var pars = _paletteParams ?? (_paletteParams = new Vector4[16]);
            for (int i = 0; i < 16; i++)
            {
                var pt = i < count ? catalog.Get(i) : null;
                // Converted to linear because the shader receives raw vectors, not colours Unity
                // would convert.
                var c = (pt != null ? pt.surfaceColor : new Color(0.55f, 0.53f, 0.5f)).linear;
                colors[i] = new Vector4(c.r, c.g, c.b, 1f);
                // z = 1/texture scale.
                var scale = pt != null ? Mathf.Max(0.01f, pt.textureScale) : 2f;
                pars[i] = new Vector4(pt != null ? pt.metallic : 0f, pt != null ? pt.smoothness : 0.35f, 1f / scale, 0f);
            }
            mat.SetVectorArray("_PathColors", colors);
            mat.SetVectorArray("_PathParams", pars);

            // Instance IDs change when a texture is swapped, so the signature detects map changes
            // without reading pixels.
            int sig = SurfaceMapSignature(catalog, count);
            if (sig != _mapsSig)
            {
                _mapsSig = sig;
                // Old arrays are destroyed before replacement; they are owned here and freed again
                // in OnDestroy.
                SafeDestroy(_baseMaps);
                SafeDestroy(_normalMaps);
                _baseMaps = BuildMapArray(catalog, count, albedo: true);
                _normalMaps = BuildMapArray(catalog, count, albedo: false);
            }

            BindMapArray(mat, "_BaseMaps", "_PATH_BASEMAP", _baseMaps);
            BindMapArray(mat, "_NormalMaps", "_PATH_NORMALMAP", _normalMaps);
        }

        /// Null array => keyword OFF.
        private static void BindMapArray(Material mat, string tex, string keyword, Texture2DArray array)
        {
            if (array != null)
            {
                mat.SetTexture(tex, array);
                mat.EnableKeyword(keyword);
            }
            else
            {
                mat.DisableKeyword(keyword);
            }
        }

        /// <summary>Change detector over the maps of the catalog prefix actually used.</summary>
        private static int SurfaceMapSignature(PathCatalog catalog, int count)
        {
            // The count is mixed in so adding a type with no maps still changes the signature and
            // rebuilds arrays sized to the new count.
            int sig = count * 397;
            for (int i = 0; i < count; i++)
            {
                PathType pt = catalog != null ? catalog.Get(i) : null;
                int b = pt != null && pt.baseMap != null ? pt.baseMap.GetInstanceID() : 0;
                int n = pt != null && pt.normalMap != null ? pt.normalMap.GetInstanceID() : 0;
                sig = unchecked(sig * 31 + b);
                sig = unchecked(sig * 31 + n);
            }
            return sig;
        }

        private static bool HasAnyMap(PathCatalog catalog, int count, bool albedo)
        {
            for (int i = 0; i < count; i++)
            {
                PathType pt = catalog != null ? catalog.Get(i) : null;
                if (albedo ? pt != null && pt.baseMap != null : pt != null && pt.normalMap != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Build the 256x256 texture array for one map channel, one slice per catalog type
        /// (at most 16). Null when no type in the prefix has the map. Slices are filled via a
        /// blit to a render texture + ReadPixels, so the source need not be readable.
        /// Caller owns the result.
        /// </summary>
        private static Texture2DArray BuildMapArray(PathCatalog catalog, int count, bool albedo)
        {
            count = Mathf.Clamp(count, 0, 16);
            if (count <= 0 || !HasAnyMap(catalog, count, albedo)) return null;

            const int size = 256;
            // Albedo is sRGB and normals linear, so normal vectors are not gamma-decoded on
            // sampling.
            var array = new Texture2DArray(size, size, count, TextureFormat.RGBA32, mipChain: true, linear: !albedo)
            {
                name = albedo ? "PathBaseMaps" : "PathNormalMaps",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.DontSave
            };

            RenderTexture rt = null;
            Texture2D readback = null;
            // The active render texture is saved and restored in finally because ReadPixels reads
            // from whichever one is active.
            RenderTexture prevRT = RenderTexture.active;
            try
            {
                rt = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32,
                    albedo ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
                { hideFlags = HideFlags.DontSave };
                rt.Create();
                readback = new Texture2D(size, size, TextureFormat.RGBA32, false, linear: !albedo)
                { hideFlags = HideFlags.DontSave };

                for (int i = 0; i < count; i++)
                {
                    PathType pt = catalog.Get(i);
                    Texture source = albedo
                        ? (pt != null && pt.baseMap != null ? pt.baseMap : Texture2D.whiteTexture)
                        // "No normal map" is the flat normal texture, not white.
                        : (pt != null && pt.normalMap != null ? pt.normalMap : Texture2D.normalTexture);
                    Graphics.Blit(source, rt);
                    RenderTexture.active = rt;
                    readback.ReadPixels(new Rect(0, 0, size, size), 0, 0, false);

                    // Same-format raw copy into the slice's top mip.
                    array.SetPixelData(readback.GetRawTextureData<byte>(), 0, i);
                }

                // Kept readable so the slices can be rewritten and mips regenerated.
                array.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[Paths] surface map array build failed ({(albedo ? "base" : "normal")}): {e.Message}");
                // On failure the keyword is switched off through a null array, so the surface
                // falls back to palette colours only.
                SafeDestroy(array);
                array = null;
            }
            finally
            {
                RenderTexture.active = prevRT;
                if (rt != null) rt.Release();
                SafeDestroy(rt);
                SafeDestroy(readback);
            }

            return array;
        }

        private Material LitMaterial(Color color)
        {
            // The mat != null check rebuilds entries whose material was destroyed while the key
            // remained.
            if (_placeholderMaterials.TryGetValue(color, out Material mat) && mat != null)
            {
                return mat;
            }

            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            // Falls back to the built-in Standard shader when URP Lit is not found.
            mat = shader != null ? new Material(shader) : new Material(Shader.Find("Standard"));
            mat.hideFlags = HideFlags.DontSave;
            if (mat.HasProperty(BaseColorId))
            {
                mat.SetColor(BaseColorId, color);
            }
            else
            {
                mat.color = color;
            }

            _placeholderMaterials[color] = mat;
            return mat;
        }

        private System.Func<float, float, float> _height;

        // --- Threaded tile-job inputs/state (frozen once per OnNetworkChanged resync) ---
        private PathCatalogSnapshot _catalogSnapshot;
        private System.Func<float, float, float> _jobHeight;
        private System.Func<float, float, float> _zeroHeight;
        private readonly List<Tile> _activeJobs = new List<Tile>();

        /// <summary>
        /// Resolve once: prefer the terrain on the controller, fall back to
        /// <see cref="MeldeTia.Terrain.TerrainController.Active"/>, else 0.
        /// </summary>
        private System.Func<float, float, float> HeightFn()
        {
            if (_height != null)
            {
                return _height;
            }

            // Unlike the job delegate, this one looks the terrain up on every call, so the preview
            // follows terrain changes without a resync.
            _height = (x, z) =>
            {
                var terrain = controller.Terrain != null
                    ? controller.Terrain
                    : MeldeTia.Terrain.TerrainController.Active;
                if (terrain == null) return 0f;
                return terrain.SampleBaseHeight(x, z);
            };
            return _height;
        }

        #endregion

        #region === Preview === //

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int CullId = Shader.PropertyToID("_Cull");

        private LineRenderer _previewLine;
        private GameObject _cursorMarker;

        private bool _gridShown;
        private void UpdatePreview()
        {
            // Preview, grid and markers are only drawn in play mode.
            if (!Application.isPlaying)
            {
                return;
            }

            UpdateGridOverlay();
            DrawPreviewLine();
            DrawNodeMarkers();
            DrawDoorwayMarkers();
            DrawCursorGhost();
        }

        /// <summary>Placement grid follows the cursor while drawing a path (shared overlay with the build tool).</summary>
        private void UpdateGridOverlay()
        {
            if (controller.ShowGrid)
            {
                PathGridOverlay.Show(controller.CursorWorld, controller.GridSize, gridColor, gridFalloffRadius, gridFalloffFade, gridLineThickness);
                _gridShown = true;
            }
            else if (_gridShown)
            {
                PathGridOverlay.Hide();
                _gridShown = false;
            }
        }

        /// <summary>Live line from the pending node to the cursor, following the terrain.</summary>
        private void DrawPreviewLine()
        {
            if (!controller.TryGetPendingPreview(out Vector3 from, out Vector3 to, out bool armed) || !armed)
            {
                if (_previewLine != null && _previewLine.enabled)
                {
                    _previewLine.enabled = false;
                }

                return;
            }

            EnsurePreviewLine();
            _previewLine.enabled = true;

            System.Func<float, float, float> h = HeightFn();
            const int samples = 24;
            _previewLine.positionCount = samples + 1;
            for (int i = 0; i <= samples; i++)
            {
                float t = i / (float)samples;
                Vector3 p = Vector3.Lerp(from, to, t);
                p.y = h(p.x, p.z) + 0.15f;
                // The line is sampled at 25 points (24 spans) so it drapes over the terrain
                // between the endpoints; the 0.15 m lift keeps it above the ground surface.
                _previewLine.SetPosition(i, p);
            }
        }

        /// <summary>
        /// One ring marker per visible node; the selected node is biggest, the hovered one is
        /// tinted (red-ish in Delete mode).
        /// </summary>
        private void DrawNodeMarkers()
        {
            PathNetwork network = controller.Network;

            // Maintain a pool of node markers sized to the visible nodes.
            _visibleNodes.Clear();
            if (controller.ShowNodeMarkers && network != null)
            {
                IReadOnlyList<PathNode> nodes = network.Nodes;
                int nodesCount = nodes.Count;
                for (int i = 0; i < nodesCount; i++)
                {
                    if (controller.IsNodeMarkerVisible(nodes[i]))
                    {
                        _visibleNodes.Add(nodes[i]);
                    }
                }
            }

            int count = _visibleNodes.Count;
            // The pool only grows; surplus markers are deactivated rather than destroyed.
            while (_nodeMarkers.Count < count)
            {
                _nodeMarkers.Add(CreateMarker());
            }

            for (int i = 0; i < _nodeMarkers.Count; i++)
            {
                bool active = i < count;
                if (_nodeMarkers[i].activeSelf != active)
                {
                    _nodeMarkers[i].SetActive(active);
                }

                if (!active)
                {
                    continue;
                }

                PathNode n = _visibleNodes[i];
                _nodeMarkers[i].transform.position = n.Position + Vector3.up * 0.2f;

                bool isSelected = ReferenceEquals(n, controller.SelectedNode);
                bool isHovered = ReferenceEquals(n, controller.HoveredNode);
                // Size encodes state: selected 1.0, hovered 0.8, others 0.6.
                _nodeMarkers[i].transform.localScale = Vector3.one * (isSelected ? 1f : (isHovered ? 0.8f : 0.6f));
                Color color = previewColor;
                if (isHovered)
                {
                    color = controller.Mode == PathToolController.PathMode.Delete ? deleteHoverColor : hoverColor;
                }
                SetMarkerColor(_nodeMarkers[i], color);
            }
        }

        /// <summary>Ghost drop point at the cursor, tinted with the doorway colour when it is over a doorway.</summary>
        private void DrawCursorGhost()
        {
            if (!controller.ShowPlacementGhost)
            {
                if (_cursorMarker != null && _cursorMarker.activeSelf)
                {
                    _cursorMarker.SetActive(false);
                }

                return;
            }

            if (_cursorMarker == null)
            {
                _cursorMarker = CreateMarker("PathCursorGhost");
            }

            if (!_cursorMarker.activeSelf)
            {
                _cursorMarker.SetActive(true);
            }

            _cursorMarker.transform.position = controller.CursorWorld + Vector3.up * 0.2f;
            _cursorMarker.transform.localScale = Vector3.one * 0.6f;
            SetMarkerColor(_cursorMarker, controller.OverDoorway ? doorwayColor : cursorGhostColor);
        }

        /// <summary>
        /// Ring marker for the controller's doorway endpoints (PlacePath mode only).
        /// </summary>
        private void DrawDoorwayMarkers()
        {
            var doorways = controller.Doorways;
            // Doorway markers only show in PlacePath mode with node markers on; otherwise the
            // count is zero and all are hidden.
            int count = controller.ShowNodeMarkers && controller.Mode == PathToolController.PathMode.PlacePath
                ? doorways.Count
                : 0;

            while (_doorwayMarkers.Count < count)
            {
                _doorwayMarkers.Add(CreateMarker("PathDoorway"));
            }

            System.Func<float, float, float> h = HeightFn();
            for (int i = 0; i < _doorwayMarkers.Count; i++)
            {
                bool active = i < count;
                if (_doorwayMarkers[i].activeSelf != active)
                {
                    _doorwayMarkers[i].SetActive(active);
                }

                if (!active)
                {
                    continue;
                }

                Vector3 p = doorways[i].Point;
                // The doorway height comes from the terrain, not the doorway point, so the marker
                // sits 0.2 m above the ground there.
                _doorwayMarkers[i].transform.position = new Vector3(p.x, h(p.x, p.z) + 0.2f, p.z);
                _doorwayMarkers[i].transform.localScale = Vector3.one * 0.7f;
                SetMarkerColor(_doorwayMarkers[i], doorwayColor);
            }
        }

        /// <summary>
        /// Per-marker colour via a MaterialPropertyBlock, so markers are tinted differently
        /// while sharing one material.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        private void SetMarkerColor(GameObject marker, Color color)
        {
            var mr = marker.GetComponent<MeshRenderer>();
            if (mr == null) return;
            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            // The block is read first so other properties already set on the renderer are kept.
            mr.GetPropertyBlock(_mpb);
            _mpb.SetColor(BaseColorId, color);
            mr.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Flat ring marker sharing one mesh and the unlit preview material; casts no shadows.
        /// </summary>
        private GameObject CreateMarker(string name = "PathNode")
        {
            GameObject marker = new GameObject(name);
            marker.transform.SetParent(transform, false);

            MeshFilter filter = marker.AddComponent<MeshFilter>();
            filter.sharedMesh = EnsureRingMesh();

            MeshRenderer renderer = marker.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = EnsurePreviewMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return marker;
        }

        private Mesh EnsureRingMesh()
        {
            if (_ringMesh != null) return _ringMesh;

            const int segments = 48;
            const float innerRadius = 0.78f;
            const float outerRadius = 1.0f;
            var verts = new List<Vector3>(segments * 2);
            var norms = new List<Vector3>(segments * 2);
            var tris = new List<int>(segments * 6);

            for (int i = 0; i < segments; i++)
            {
                float a = (i / (float)segments) * Mathf.PI * 2f;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                int vi = verts.Count;
                verts.Add(new Vector3(cos * innerRadius, 0f, sin * innerRadius));
                verts.Add(new Vector3(cos * outerRadius, 0f, sin * outerRadius));
                // Flat ring: normals face up.
                norms.Add(Vector3.up);
                norms.Add(Vector3.up);

                // Wrapping the last segment to index 0 closes the ring.
                int nextI = (i + 1) % segments;
                tris.Add(vi);
                tris.Add(vi + 1);
                // Winding (inner, outer, next outer) faces upward with Unity's clockwise front
                // faces.
                tris.Add(nextI * 2 + 1);

                tris.Add(vi);
                tris.Add(nextI * 2 + 1);
                tris.Add(nextI * 2);
            }

            _ringMesh = new Mesh { name = "PathNodeRing", hideFlags = HideFlags.DontSave };
            _ringMesh.vertices = verts.ToArray();
            _ringMesh.normals = norms.ToArray();
            _ringMesh.triangles = tris.ToArray();
            _ringMesh.RecalculateBounds();
            return _ringMesh;
        }

        private Mesh _ringMesh;

        private void EnsurePreviewLine()
        {
            if (_previewLine != null)
            {
                return;
            }

            GameObject line = new GameObject("PathPreviewLine");
            line.transform.SetParent(transform, false);
            // Facing the transform up makes TransformZ alignment lay the line flat on the ground,
            // so its width spreads horizontally rather than toward the camera.
            line.transform.rotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);

            _previewLine = line.AddComponent<LineRenderer>();
            _previewLine.useWorldSpace = true;
            _previewLine.alignment = LineAlignment.TransformZ;
            _previewLine.widthMultiplier = 0.4f;
            _previewLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _previewLine.material = EnsurePreviewMaterial();
            _previewLine.startColor = _previewLine.endColor = previewColor;
        }

        private Material _previewMaterial;

        /// <summary>Unlit, double-sided material so the preview stays readable.</summary>
        private Material EnsurePreviewMaterial()
        {
            if (_previewMaterial != null)
            {
                return _previewMaterial;
            }

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            _previewMaterial = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
            _previewMaterial.hideFlags = HideFlags.DontSave;
            // The URP Unlit shader exposes _BaseColor; the Sprites fallback uses the main colour
            // instead.
            if (_previewMaterial.HasProperty(BaseColorId))
            {
                _previewMaterial.SetColor(BaseColorId, previewColor);
            }
            else
            {
                _previewMaterial.color = previewColor;
            }

            if (_previewMaterial.HasProperty(CullId))
            {
                // Culling is turned off so the flat ring and line show from either side.
                _previewMaterial.SetFloat(CullId, (float)UnityEngine.Rendering.CullMode.Off);
            }

            return _previewMaterial;
        }

        #endregion

        #region === Cleanup === //

        private void OnDestroy()
        {
            foreach (Tile tile in _tiles.Values)
            {
                SafeDestroy(tile.Mesh);
                SafeDestroy(tile.Object);
            }

            _tiles.Clear();

            foreach (GameObject m in _nodeMarkers)
            {
                SafeDestroy(m);
            }

            foreach (GameObject m in _doorwayMarkers)
            {
                SafeDestroy(m);
            }

            SafeDestroy(_cursorMarker);

            // Hidden only if this renderer showed it, matching UpdateGridOverlay.
            if (_gridShown)
            {
                PathGridOverlay.Hide();
            }

            foreach (Material m in _placeholderMaterials.Values)
            {
                SafeDestroy(m);
            }

            _placeholderMaterials.Clear();

            SafeDestroy(_pathSurfaceMat);
            SafeDestroy(_baseMaps);
            SafeDestroy(_normalMaps);
            SafeDestroy(_previewMaterial);
            SafeDestroy(_ringMesh);
        }

        private static void SafeDestroy(Object o)
        {
            if (o == null)
            {
                return;
            }

            // Destroy is deferred and only valid in play mode; in the editor the object must be
            // destroyed immediately.
            if (Application.isPlaying)
            {
                Destroy(o);
            }
            else
            {
                DestroyImmediate(o);
            }
        }

        #endregion

        /// <summary>One cached mesh tile: its mesh/GO/renderer/collider and threaded build state.</summary>
        private sealed class Tile
        {
            public Vector2Int Coord;
            public Mesh Mesh;
            public GameObject Object;
            public MeshRenderer Renderer;
            public MeshCollider Collider;
            /// <summary>Worker-thread accumulator task; completed jobs are applied on the main thread.</summary>
            public System.Threading.Tasks.Task<PathMeshAccumulator> Job;
            /// <summary>True while the tile is listed as having a job running or awaiting apply.</summary>
            public bool InFlight;
        }
    }
}
