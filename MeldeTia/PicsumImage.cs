using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace MeldeTia
{
    /// <summary>
    /// Pastes a picsum.photos photo onto the renderer's base texture,
    /// sized from the object's local scale (scale × Pixels Per Meter,
    /// clamped to 1..5000 px).
    ///
    ///  * Resolved seed = Seed ± Random(−SeedVariation, +SeedVariation);
    ///    combined with the size that gives the key "{seed}_{w}x{h}".
    ///  * memory cache → disk cache (persistentDataPath/PicsumCache) →
    ///    download from https://picsum.photos/seed/{seed}/{w}/{h}.
    ///  * A newly downloaded image is always written to disk.
    /// </summary>
    [RequireComponent(typeof(Renderer))]
    public class PicsumImage : MonoBehaviour
    {
        private const int MinSize = 1;
        private const int MaxSize = 5000;

        /// <summary>
        /// Shared by all instances, so entries are never removed here.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> MemoryCache = new Dictionary<string, Texture2D>();

        // Authoring (URP Lit material) uses _BaseMap; the built-in pipeline uses _MainTex.
        // Set both so either pipeline renders.
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        [Tooltip("Pixels per world-metre. Requested image size = object scale × 100 × this, clamped to 1..5000. Higher = sharper but larger downloads.")]
        [SerializeField, Min(0.0001f)] private float pixelsPerMeter = 1f;

        [Tooltip("Base seed: picsum returns the same photo for a given seed. The actual seed used is this ± a random offset (see Seed Variation), so pictures vary.")]
        [SerializeField] private int seed;

        [Tooltip("Each instance uses seed + Random(-this, +this), so there are at most (2×this + 1) distinct images — bounded variety so we don't download a unique image per object. 0 = always use Seed.")]
        [SerializeField, Min(0)] private int seedVariation = 8;

        [Tooltip("Skip the cache and re-download every time this is enabled (useful while authoring).")]
        [SerializeField] private bool ignoreCache;

        private Renderer _renderer;
        private MaterialPropertyBlock _block;
        private UnityWebRequest _request;
        private int _chosenSeed;
        private bool _resolved;
        private bool _pinned;

        /// <summary>The seed actually used (Seed ± random offset) once one is resolved — lets the
        /// placer re-find the same photo when it rebuilds the scene at runtime.</summary>
        public int ChosenSeed => _chosenSeed;

        /// <summary>Whether the instance has resolved (rolled or pinned) its seed yet — that happens
        /// the first time it is enabled. Used at build time to force an early enable.</summary>
        public bool HasChosenSeed => _resolved;

        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
        }

        private void OnEnable()
        {
            EnsureSeedAndReload(rerollAlways: false);
        }

        /// <summary>
        /// Pins an explicit code-chosen seed (the per-instance code in the scene layout)
        /// so this object plays a specific designer-picked picsum image, ignoring the
        /// random variation. Called by the scene placer before the object is enabled.
        /// </summary>
        public void SetSeed(int seed)
        {
            _chosenSeed = seed;
            _resolved = true;
            _pinned = true;
            Reload();
        }

        [ContextMenu("Refresh")]
        public void Refresh()
        {
            // A pinned seed survives Refresh; an unpinned one rolls a new seed each time.
            EnsureSeedAndReload(rerollAlways: !_pinned);
        }

        private void EnsureSeedAndReload(bool rerollAlways)
        {
            // Coroutines can't start on an inactive object. A seed pinned while disabled is kept,
            // and OnEnable loads it because _resolved is already true.
            if (!isActiveAndEnabled) return;

            if (rerollAlways || !_resolved)
            {
                // Random.Range with ints excludes the upper bound, so the +1 makes the range
                // inclusive. Seed 100 with variation 8 gives 92..108, which is 17 possible photos.
                _chosenSeed = seed + Random.Range(-seedVariation, seedVariation + 1);
                _resolved = true;
            }

            Reload();
        }

        private void Reload()
        {
            if (!isActiveAndEnabled) return;
            // Stops an earlier load for an old seed or size from finishing later and overwriting
            // the newer photo, and frees the request it left in flight.
            StopAllCoroutines();
            _request?.Dispose();
            StartCoroutine(Load());
        }

        private IEnumerator Load()
        {
            if (_renderer == null) _renderer = GetComponent<Renderer>();

            Vector3 scale = transform.localScale;
            int width = SizeToPixels(scale.x);
            int height = SizeToPixels(scale.y);
            // Snapshot, so the key and the URL always describe the same seed.
            int chosenSeed = _chosenSeed;

            // Size is part of the key, so one seed at different scales caches separately. Seed 5
            // at 2×1.5 m with 100 px/m gives "5_200x150".
            string key = $"{chosenSeed}_{width}x{height}";

            // A texture destroyed elsewhere compares equal to null and is reloaded from disk.
            if (!ignoreCache && MemoryCache.TryGetValue(key, out Texture2D memoryTexture) && memoryTexture != null)
            {
                Apply(memoryTexture);
                yield break;
            }

            string cacheDir = Path.Combine(Application.persistentDataPath, "PicsumCache");
            string path = Path.Combine(cacheDir, key + ".jpg");

            if (!ignoreCache && File.Exists(path))
            {
                Texture2D diskTexture = Decode(File.ReadAllBytes(path));
                // An undecodable file falls through to the download, which rewrites it.
                if (diskTexture != null)
                {
                    MemoryCache[key] = diskTexture;
                    Apply(diskTexture);
                    yield break;
                }
            }

            string url = $"https://picsum.photos/seed/{chosenSeed}/{width}/{height}";
            using (UnityWebRequest request = _request = UnityWebRequestTexture.GetTexture(url))
            {
                yield return request.SendWebRequest();

                // On failure the current texture and the caches stay untouched.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[PicsumImage] '{url}' failed: {request.error}", this);
                    yield break;
                }

                Texture2D downloaded = DownloadHandlerTexture.GetContent(request);
                // Still cached when ignoreCache is set, so later loads reuse the fresh copy.
                MemoryCache[key] = downloaded;
                // Stores the bytes as received, not a re-encoded texture.
                WriteCache(path, request.downloadHandler.data);
                Apply(downloaded);
            }
        }

        /// <summary>
        /// Requested width/height = scale × Pixels Per Meter,
        /// clamped to 1..5000 px.
        /// </summary>
        private int SizeToPixels(float meters)
        {
            // With 100 px/m, 2.5 m gives 250 px, 60 m is clamped to 5000 px, and zero or negative
            // scale is clamped to 1 px.
            return Mathf.Clamp(Mathf.RoundToInt(meters * pixelsPerMeter), MinSize, MaxSize);
        }

        private static Texture2D Decode(byte[] bytes)
        {
            var texture = new Texture2D(2, 2);
            if (texture.LoadImage(bytes))
                return texture;

            // Frees the unused texture's native memory.
            Destroy(texture);
            return null;
        }

        private static void WriteCache(string path, byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, bytes);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[PicsumImage] couldn't write cache '{path}': {e.Message}");
            }
        }

        private void Apply(Texture2D texture)
        {
            if (texture == null || _renderer == null) return;
            if (_block == null) _block = new MaterialPropertyBlock();

            // Reads first so other properties already in the block are kept.
            _renderer.GetPropertyBlock(_block);
            _block.SetTexture(BaseMapId, texture);
            _block.SetTexture(MainTexId, texture);
            _renderer.SetPropertyBlock(_block);
        }
    }
}
