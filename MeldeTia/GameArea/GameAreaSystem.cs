using System.Collections.Generic;
using MeldeTia.Walls;
using UnityEngine;

namespace MeldeTia.GameArea
{
    /// <summary>
    /// The single owner of the game's play area and land-unlock model.
    ///
    /// One instance defines a rectangular area: its size, its border outline, and which
    /// chunks the player currently owns.
    ///
    /// The area is a world-space XZ rectangle. Its CENTRE is the GameObject's transform
    /// position — move the object in the scene to reposition the whole area, gate, fence
    /// and border together. <see cref="size"/> stays local (metres on X and Z).
    ///
    /// Coordinate model: the chunk grid is an INDEPENDENT XZ grid anchored to world space,
    /// not stored per-object. Chunk (0,0) sits at the area's min-X/min-Z corner and extends
    /// <see cref="chunkSize"/> metres along each axis. The number of columns and rows is
    /// derived from the area size and chunk size, so changing either re-partitions the grid.
    ///
    /// Fresh areas own a start block against the +X edge, centred in Z. The generated
    /// fence leaves a carved gate gap at the entrance; the optional gate model is cloned into
    /// that authored opening. The owned set is also published to shaders as a mask texture.
    /// </summary>
    [ExecuteAlways]
    [AddComponentMenu("Cinema Empire/Game Area System")]
    public class GameAreaSystem : MonoBehaviour
    {
        [Header("Play area")]
        [Tooltip("Size of the playable rectangle, in world XZ metres. The CENTRE is this " +
                 "object's transform position — move the GameObject to position the area " +
                 "(the border draws at its Y too).")]
        [SerializeField] private Vector2 size = new Vector2(1024f, 1024f);

        [Header("Border")]
        [SerializeField] private Color borderColor = new Color(1f, 0.35f, 0.2f, 1f);
        [Tooltip("Thickness of the drawn border band, in metres.")]
        [SerializeField] private float borderThickness = 0.6f;

        [Header("Chunks")]
        [Tooltip("Edge length of one chunk, in world metres. The area size divided by this " +
                 "(rounded) gives the grid resolution — e.g. a 1024 m area at 64 m is a " +
                 "16×16 grid.")]
        [SerializeField] private float chunkSize = 64f;

        [Tooltip("Size in chunks of the block the player starts owning, placed against the " +
                 "+X edge and centred in Z.")]
        [SerializeField] private Vector2Int startAreaSize = new Vector2Int(2, 2);

        [Header("Entrance (gap left in the outer +X fence)")]
        [Tooltip("World Z the entrance gap is centred on. 0 keeps it on the area's centre line.")]
        [SerializeField] private float entranceCenterZ = 0f;
        [Tooltip("Width of the entrance gap, in metres.")]
        [SerializeField] private float entranceWidth = 3.8f;
        [Tooltip("Push the generated fence this far outside the chunk grid edges so the " +
                 "perimeter sits where the hand-authored Paramount Walls were " +
                 "(0.5 matches the original ±512.5 placement).")]
        [SerializeField] private float wallOutset = 0.5f;

        [Header("Fence")]
        [Tooltip("The PathWall the fence writes its points onto directly (no duplicate; its " +
                 "other properties are left untouched). Author it with Closed Loop OFF so the " +
                 "carved entrance stays open. Assign your ParamWall, or leave empty to use the " +
                 "first PathWall under a 'ParamountWalls' object. Extra child walls are only " +
                 "created if the owned outline needs more than one loop (e.g. a hole around a chunk).")]
        [SerializeField] private PathWall wallTemplate;

        [Header("Gate")]
        [Tooltip("Model placed in the entrance gap. Swappable at runtime via SetGate.")]
        [SerializeField] private GameObject gatePrefab;
        [Tooltip("Extra yaw (degrees) applied to the gate if its model doesn't face +X by " +
                 "default.")]
        [SerializeField] private float gateYawOffset;
        [Tooltip("If on, uniform-scale the gate to span the entrance width. Off (default) " +
                 "places it at its native size — set the entrance width to match the gate " +
                 "instead.")]
        [SerializeField] private bool gateAutoFit = false;

        [Header("Owned chunks (editable — x = column from min-X, y = row from min-Z)")]
        [SerializeField] private List<Vector2Int> ownedChunks = new List<Vector2Int>();

        private readonly HashSet<Vector2Int>  _owned = new HashSet<Vector2Int>();
        private FenceBuilder _fence;
        private GatePlacer   _gate;
        private AreaOverlay  _overlay;
        private Texture2D    _ownedMask;

        private static readonly int OverlayBoundsId = Shader.PropertyToID("_BuildOverlayBounds");
        private static readonly int OverlayParamsId = Shader.PropertyToID("_BuildOverlayParams");
        private static readonly int OverlayBoundaryColorId = Shader.PropertyToID("_BuildBoundaryColor");
        private static readonly int OwnedMaskId = Shader.PropertyToID("_BuildOwnedMask");
        private static readonly int OwnedMaskParamsId = Shader.PropertyToID("_BuildOwnedMaskParams");

        /// <summary>The most recently enabled system — the single authoritative area.</summary>
        public static GameAreaSystem Active { get; private set; }

        /// <summary>Increments after every owned-set or fence rebuild.</summary>
        public int ChangeVersion { get; private set; }

        /// <summary>Raised after the owned set or fence changes, from the owner system.</summary>
        public event System.Action OnChanged;

        public Vector2 Size => size;
        public Vector2 Center => new Vector2(transform.position.x, transform.position.z);
        public float DrawHeight => transform.position.y;
        public Color BorderColor => borderColor;
        public float BorderThickness => borderThickness;
        public float MinX => transform.position.x - size.x * 0.5f;
        public float MaxX => transform.position.x + size.x * 0.5f;
        public float MinZ => transform.position.z - size.y * 0.5f;
        public float MaxZ => transform.position.z + size.y * 0.5f;

        public bool Contains(float x, float z)
        {
            return x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;
        }

        public bool Contains(Vector3 p)
        {
            return Contains(p.x, p.z);
        }

        public Vector3 ClampInside(Vector3 p)
        {
            return new Vector3(Mathf.Clamp(p.x, MinX, MaxX), p.y, Mathf.Clamp(p.z, MinZ, MaxZ));
        }

        public float ChunkSize => chunkSize;
        public Vector2Int StartAreaSize => startAreaSize;
        public float EntranceCenterZ => entranceCenterZ;
        public float EntranceWidth => entranceWidth;
        public float WallOutset => wallOutset;
        public PathWall WallTemplate => wallTemplate;
        public GameObject GatePrefab => gatePrefab;
        public float GateYawOffset => gateYawOffset;
        public bool GateAutoFit => gateAutoFit;
        public IReadOnlyCollection<Vector2Int> OwnedChunks => _owned;

        /// <summary>The grid for this area, derived from its size and chunk size.</summary>
        public AreaGrid Grid => AreaGrid.FromArea(this, chunkSize);

        private void OnEnable()
        {
            Active = this;
            SyncCache();
            UpdateOwnedMask();
        }

        private void OnDisable()
        {
            if (Active == this) Active = null;
            // Zeroed params turn the overlay and the mask off for shaders, since globals outlive
            // this component.
            Shader.SetGlobalVector(OverlayParamsId, Vector4.zero);
            Shader.SetGlobalVector(OwnedMaskParamsId, Vector4.zero);
        }

        private void OnDestroy()
        {
            DestroyMask();
        }

        private void Start()
        {
            // In edit mode, seeding and creating helper components are skipped so that
            // ExecuteAlways does not change the scene.
            if (!Application.isPlaying) return;

            EnsureRuntimeHelpers();
            if (_owned.Count == 0) SeedStartArea();
            else RaiseChanged();
        }

        private void LateUpdate()
        {
            Shader.SetGlobalVector(OverlayBoundsId, new Vector4(MinX, MinZ, MaxX, MaxZ));
            Shader.SetGlobalColor(OverlayBoundaryColorId, borderColor);
            Shader.SetGlobalVector(OverlayParamsId,
                new Vector4(Mathf.Max(0.02f, borderThickness) * 0.5f, 1f, 0f, 0f));
        }

        /// <summary>True if the chunk at this grid index is owned by the player.</summary>
        public bool IsOwned(Vector2Int c)
        {
            // Lookup goes through the hash set, never the serialized list; the set is only current
            // after SyncCache or one of the mutators below.
            return _owned.Contains(c);
        }

        /// <summary>True if the world XZ position lies in an owned chunk.</summary>
        public bool IsOwnedWorld(float x, float z)
        {
            return Grid.TryWorldToChunk(x, z, out Vector2Int c) && _owned.Contains(c);
        }

        /// <summary>
        /// Building samples the four diagonal corners 0.1 m around the requested world position;
        /// if any corner lies in an owned chunk, the placement is accepted.
        /// </summary>
        public bool IsBuildablePoint(float x, float z)
        {
            // Sampling corners 0.1 m out means a point sitting exactly on the line between an
            // owned and an unowned chunk still counts as buildable.
            return IsOwnedWorld(x + 0.1f, z + 0.1f)
                || IsOwnedWorld(x - 0.1f, z + 0.1f)
                || IsOwnedWorld(x - 0.1f, z - 0.1f)
                || IsOwnedWorld(x + 0.1f, z - 0.1f);
        }

        /// <summary>
        /// True if an unowned chunk touches the owned set (its in-grid neighbours).
        /// Drives the click-to-unlock interaction.
        /// </summary>
        public bool CanUnlock(Vector2Int c)
        {
            AreaGrid g = Grid;
            if (!g.IsValid || !g.Contains(c)) return false;
            if (_owned.Contains(c)) return false;

            // Only in-grid chunks reach this loop, so a neighbour outside the grid is simply never
            // in the owned set.
            foreach (Vector2Int d in AreaGrid.Neighbours)
                if (_owned.Contains(c + d)) return true;
            return false;
        }

        /// <summary>
        /// Grants an adjacent chunk. Returns false if the chunk is not adjacent to owned land.
        /// </summary>
        public bool Unlock(Vector2Int c)
        {
            if (!CanUnlock(c)) return false;
            // Both the serialized list and the hash set are updated so the inspector and save data
            // stay in step with lookups; CanUnlock has already rejected owned chunks, so no
            // duplicate is added.
            ownedChunks.Add(c);
            _owned.Add(c);
            RaiseChanged();
            return true;
        }

        public void SetOwned(Vector2Int c, bool owned)
        {
            if (!Grid.Contains(c)) return;
            // The list is appended only when the set reports a new entry, which keeps the list
            // free of duplicates.
            if (owned) { if (_owned.Add(c)) ownedChunks.Add(c); }
            else if (_owned.Remove(c)) ownedChunks.RemoveAll(o => o == c);
            // Raised even when nothing changed (already owned or already free), so the fence and
            // mask are rebuilt on every call.
            RaiseChanged();
        }

        /// <summary>
        /// Gives the player ownership of the configured <see cref="startAreaSize"/> block of
        /// chunks — placed against the +X edge and centred in Z.
        /// </summary>
        public void SeedStartArea()
        {
            ownedChunks.Clear();
            AreaGrid g = Grid;
            if (g.IsValid)
            {
                // Clamped so an oversized or zero start block still yields at least one chunk and
                // never runs past the grid.
                int startCols = Mathf.Clamp(startAreaSize.x, 1, g.Cols);
                int startRows = Mathf.Clamp(startAreaSize.y, 1, g.Rows);

                // Centred in Z so the start block straddles the gate's Z level.
                int minCol = g.Cols - startCols;            // east edge (+X)
                // Integer division rounds down, so on an odd remainder the block sits one row
                // toward min-Z; for example 16 rows with a 2-row block gives rows 7 and 8.
                int minRow = (g.Rows - startRows) / 2;
                for (int c = minCol; c < g.Cols; c++)
                    for (int r = minRow; r < minRow + startRows; r++)
                        ownedChunks.Add(new Vector2Int(c, r));
            }

            // The loop filled only the list, so the set is rebuilt here before the fence and mask
            // read it; with an invalid grid both end up empty.
            SyncCache();
            RaiseChanged();
        }

        /// <summary>Revokes every chunk.</summary>
        public void ClearOwned()
        {
            ownedChunks.Clear();
            _owned.Clear();
            RaiseChanged();
        }

        /// <summary>Restores the configured start block. Alias for <see cref="SeedStartArea"/>.</summary>
        public void ResetToSeed()
        {
            SeedStartArea();
        }

        /// <summary>
        /// Replaces the owned set with chunks loaded from save data. A usable saved chunk size is
        /// applied first so the restored indices keep their world meaning. A null or empty owned
        /// set restores the starting block.
        /// </summary>
        public void LoadOwned(IEnumerable<Vector2Int> owned, float savedChunkSize)
        {
            // Applied before the indices are cached, because chunk indices only keep their world
            // meaning under the chunk size they were saved with. Zero or negative keeps the
            // current size.
            if (savedChunkSize > 0f)
                chunkSize = savedChunkSize;

            ownedChunks.Clear();
            if (owned != null) ownedChunks.AddRange(owned);
            SyncCache();
            // An empty result, from null or from an empty sequence, falls back to the start block,
            // so a load never leaves the player with no land.
            if (_owned.Count == 0) SeedStartArea();
            else RaiseChanged();
        }

        /// <summary>Swaps the gate model and rebuilds the gap around it.</summary>
        public void SetGate(GameObject prefab)
        {
            gatePrefab = prefab;
            RaiseChanged();
        }

        /// <summary>Editor helper: refresh the cache and rebuild fences after inspector edits.</summary>
        public void EditorRebuild()
        {
            SyncCache();
            RaiseChanged();
        }

        /// <summary>World-space XZ bounds of all currently owned chunks.</summary>
        public bool TryGetOwnedBounds(out float minX, out float minZ, out float maxX, out float maxZ)
        {
            // Outputs are zeroed first so callers get defined values even on the false path.
            minX = minZ = maxX = maxZ = 0f;
            AreaGrid g = Grid;
            if (!g.IsValid || _owned.Count == 0) return false;

            bool first = true;
            foreach (Vector2Int c in _owned)
            {
                Vector2 lo = g.CellMin(c);
                Vector2 hi = g.CellMax(c);
                if (first)
                {
                    minX = lo.x; minZ = lo.y; maxX = hi.x; maxZ = hi.y;
                    first = false;
                }
                else
                {
                    if (lo.x < minX) minX = lo.x;
                    if (lo.y < minZ) minZ = lo.y;
                    if (hi.x > maxX) maxX = hi.x;
                    if (hi.y > maxZ) maxZ = hi.y;
                }
            }
            return true;
        }

        // ---------------- internals ----------------

        private void SyncCache()
        {
            _owned.Clear();
            foreach (Vector2Int c in ownedChunks) _owned.Add(c);
        }

        private void RaiseChanged()
        {
            // The version is bumped before the validity check, so listeners polling ChangeVersion
            // still see a change when the grid is invalid, even though the fence, gate, mask and
            // event are skipped.
            ChangeVersion++;
            if (!Grid.IsValid) return;

            if (_fence == null) _fence = new FenceBuilder();
            // The fence is rebuilt first because the gate is placed from the entrance the rebuild
            // returns.
            FenceBuilder.Entrance entrance = _fence.Rebuild(this);

            if (_gate == null) _gate = new GatePlacer();
            _gate.Place(this, entrance);

            UpdateOwnedMask();
            OnChanged?.Invoke();
        }

        private void UpdateOwnedMask()
        {
            AreaGrid grid = Grid;
            if (!grid.IsValid)
            {
                Shader.SetGlobalVector(OwnedMaskParamsId, Vector4.zero);
                return;
            }

            int cols = grid.Cols;
            int rows = grid.Rows;
            // The texture is only recreated when the grid resolution changes; otherwise its pixels
            // are overwritten in place.
            if (_ownedMask == null || _ownedMask.width != cols || _ownedMask.height != rows)
            {
                DestroyMask();
                _ownedMask = new Texture2D(cols, rows, TextureFormat.R8, false, true)
                {
                    name = "GameAreaOwnedMask",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.DontSave,
                };
            }

            // Row-major with row 0 at min-Z, so pixel (c, r) matches chunk (c, r) and a shader can
            // sample it by world position.
            Color32[] pixels = new Color32[cols * rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    pixels[r * cols + c] = _owned.Contains(new Vector2Int(c, r))
                        ? new Color32(255, 255, 255, 255)
                        : default;

            _ownedMask.SetPixels32(pixels);
            _ownedMask.Apply(false);
            Shader.SetGlobalTexture(OwnedMaskId, _ownedMask);
            // The params hold the origin plus the reciprocal of the grid's world extent, so (world
            // - origin) * param gives 0..1 UV. With 16 columns of 64 m, for example, that is
            // 1/1024.
            Shader.SetGlobalVector(OwnedMaskParamsId,
                new Vector4(grid.MinX, grid.MinZ, 1f / (cols * grid.ChunkSize), 1f / (rows * grid.ChunkSize)));
        }

        private void DestroyMask()
        {
            if (_ownedMask == null) return;
            // Destroy is deferred and only valid in play mode; the edit-mode path, run through
            // ExecuteAlways, has to use DestroyImmediate.
            if (Application.isPlaying) Destroy(_ownedMask);
            else DestroyImmediate(_ownedMask);
            _ownedMask = null;
        }

        private void EnsureRuntimeHelpers()
        {
            if (_overlay == null)
                _overlay = GetComponent<AreaOverlay>();
            if (_overlay == null)
                _overlay = gameObject.AddComponent<AreaOverlay>();
            if (GetComponent<LandUnlockTool>() == null)
                gameObject.AddComponent<LandUnlockTool>();
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = borderColor;
            Gizmos.DrawWireCube(transform.position, new Vector3(size.x, 0.5f, size.y));
        }
    }
}
