/*
 * Keeps one scene instance for each placed object of a building, plus a see-through ghost while
 * the place tool shows a preview. Each frame, Update first lifts its transform to the foundation
 * height. It syncs, poses and hides the instances only when the object list's revision or the
 * shown floor changes. After that it copies any newly rolled picture seeds back to their objects
 * and refreshes the ghost. The data comes from a parent BuildingView if there is one, and from the
 * build tool controller otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// The scene side of placed objects, as OpeningRenderer is for openings: one prefab instance per
    /// PlacedObject of the building, posed by PlacedObjectSystem.Pose, hidden above the current floor,
    /// and the placement ghost while the place tool previews. A picture keeps its photo: a saved seed
    /// is pinned on the instance, and a freshly rolled one is written back to the PlacedObject.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class PlacedObjectRenderer : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private BuildToolController buildController;
        [SerializeField] private PlaceableObjectCatalog catalog;

        [Header("Placement Ghost")]
        [Tooltip("Transparent material for the placement ghost; the tint (valid/invalid) is set via its _BaseColor.")]
        [SerializeField] private Material ghostMaterial;
        [SerializeField] private Color ghostValidColor = new Color(0.35f, 1f, 0.45f, 0.45f);
        [SerializeField] private Color ghostInvalidColor = new Color(1f, 0.35f, 0.35f, 0.45f);

        /// <summary>
        /// Looked up once, so that tinting the ghost each frame does not look the name up again.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Keyed by object reference, because PlacedObject does not override equality, so a
        /// replaced object gets a fresh instance.
        /// </summary>
        private readonly Dictionary<PlacedObject, GameObject> _instances = new Dictionary<PlacedObject, GameObject>();
        /// <summary>
        /// A reused scratch list, since removing entries from _instances while looping over its
        /// keys would throw.
        /// </summary>
        private readonly List<PlacedObject> _stale = new List<PlacedObject>();
        private BuildingView _view;
        private int _lastRevision = -1;
        /// <summary>
        /// These starting values make the first Update sync, unless they happen to match the real
        /// revision and floor.
        /// </summary>
        private int _lastClipY = int.MinValue;
        private GameObject _ghost;
        /// <summary>
        /// -1 means no ghost has been built yet. A different index in the preview makes BuildGhost
        /// run again.
        /// </summary>
        private int _ghostCatalogIndex = -1;
        /// <summary>
        /// One material shared by every renderer of the ghost, so a single SetColor tints the whole
        /// ghost. It is kept when the ghost is rebuilt.
        /// </summary>
        private Material _ghostTint;

        private IBuildingDataSource Source => _view != null ? (IBuildingDataSource)_view : buildController;

        private void Awake()
        {
            // Looked up once, so a BuildingView parent added later is not picked up.
            _view = GetComponentInParent<BuildingView>();
        }

        private void Update()
        {
            if (Source == null || catalog == null) return;
            // Objects stand on the floor slabs, which sit on the foundation.
            Vector3 pos = transform.localPosition;
            // Written only when the height differs, so frames where nothing moves do not touch the
            // transform.
            if (!Mathf.Approximately(pos.y, Source.FoundationHeight))
                transform.localPosition = new Vector3(pos.x, Source.FoundationHeight, pos.z);

            PlacedObjectSystem objects = Source.PlacedObjects;
            if (objects == null) return;
            int clipY = Source.CurrentFloorY;
            // Syncing and posing only on a change leaves the seed check and the ghost as the only
            // work done every frame.
            if (objects.Revision != _lastRevision || clipY != _lastClipY)
            {
                Sync(objects);
                PoseAndCull(clipY);
                _lastRevision = objects.Revision;
                _lastClipY = clipY;
            }

            // Runs every frame because a picture may not have chosen its seed yet when it is
            // instantiated.
            KeepRolledSeeds();
            UpdateGhost();
        }

        private void Sync(PlacedObjectSystem objects)
        {
            // A set makes each membership test constant-time instead of a scan of the list.
            var live = new HashSet<PlacedObject>(objects.Objects);
            _stale.Clear();
            foreach (PlacedObject key in _instances.Keys)
                if (!live.Contains(key)) _stale.Add(key);
            foreach (PlacedObject key in _stale)
            {
                // The GameObject may already be destroyed; the entry is removed either way.
                if (_instances.TryGetValue(key, out GameObject go) && go != null) Destroy(go);
                _instances.Remove(key);
            }

            foreach (PlacedObject obj in objects.Objects)
            {
                if (_instances.ContainsKey(obj)) continue;
                // Get returns null for an index outside the catalog, so such an object is skipped
                // like one without a model.
                PlaceableObjectDef def = catalog.Get(obj.CatalogIndex);
                // Objects without a model get no instance; they are retried on the next sync.
                if (def == null || def.prefab == null) continue;
                GameObject go = Instantiate(def.prefab, transform);
                // true includes inactive children, so a picture on a disabled child still gets its
                // seed.
                PicsumImage picture = go.GetComponentInChildren<PicsumImage>(true);
                // Only a saved seed is pinned. A picture without one picks its own, and
                // KeepRolledSeeds writes that seed back.
                if (picture != null && obj.ImageSeed.HasValue) picture.SetSeed(obj.ImageSeed.Value);
                _instances.Add(obj, go);
            }
        }

        private void PoseAndCull(int clipY)
        {
            foreach (KeyValuePair<PlacedObject, GameObject> kv in _instances)
            {
                if (kv.Value == null) continue;
                // With clipY at 3, an item at y 3 shows and one at y 4 is hidden. Hidden items are
                // not posed.
                bool show = kv.Key.Cell.y <= clipY;
                kv.Value.SetActive(show);
                if (show) Pose(kv.Value, catalog.Get(kv.Key.CatalogIndex), kv.Key);
            }
        }

        private void Pose(GameObject go, PlaceableObjectDef def, PlacedObject obj)
        {
            PlacedObjectSystem.Pose(def, obj, Source.FloorSpacing, out Vector3 position, out Quaternion rotation);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
        }

        /// <summary>
        /// A picture that rolled its own photo hands the seed to its PlacedObject, so a save and a load
        /// show the same one.
        /// </summary>
        private void KeepRolledSeeds()
        {
            foreach (KeyValuePair<PlacedObject, GameObject> kv in _instances)
            {
                // Objects that already have a seed are skipped, so a pinned or written-back seed
                // is never replaced.
                if (kv.Key.ImageSeed.HasValue || kv.Value == null) continue;
                PicsumImage picture = kv.Value.GetComponentInChildren<PicsumImage>(true);
                if (picture != null && picture.HasChosenSeed) kv.Key.ImageSeed = picture.ChosenSeed;
            }
        }

        private void UpdateGhost()
        {
            // Any failure here, whether the builder is inactive, the tool gives no preview, or
            // there is no preview this frame, only hides the ghost and keeps it for reuse.
            if (!Source.IsActive || !(Source.ActiveTool is IPlacementPreview preview) ||
                !preview.TryGetPlacementPreview(out int catalogIndex, out Vector3Int cell, out Vector3 offset,
                    out int rotation, out Vector3 facing, out bool valid))
            {
                if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
                return;
            }

            PlaceableObjectDef def = catalog.Get(catalogIndex);
            if (def == null || def.prefab == null)
            {
                if (_ghost != null) _ghost.SetActive(false);
                return;
            }

            // The ghost is rebuilt only when the previewed item changes; otherwise the same ghost
            // is posed again.
            if (_ghost == null || _ghostCatalogIndex != catalogIndex) BuildGhost(def, catalogIndex);
            // A temporary, non-free PlacedObject carries the preview pose, so the ghost goes
            // through the same Pose as real items.
            Pose(_ghost, def, new PlacedObject(catalogIndex, cell, rotation, offset, false, facing));
            if (!_ghost.activeSelf) _ghost.SetActive(true);
            _ghostTint.SetColor(BaseColorId, valid ? ghostValidColor : ghostInvalidColor);
        }

        /// <summary>
        /// A copy of the model with the one see-through material every ghost shares, no shadows,
        /// colliders, lights or scripts.
        /// </summary>
        private void BuildGhost(PlaceableObjectDef def, int catalogIndex)
        {
            // Destroy takes effect at the end of the frame, so the old ghost disappears while the
            // new one is built.
            if (_ghost != null) Destroy(_ghost);
            _ghost = Instantiate(def.prefab, transform);
            _ghost.name = "ObjectPlacementGhost";
            if (_ghostTint == null)
                _ghostTint = ghostMaterial != null ? new Material(ghostMaterial) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            foreach (Renderer r in _ghost.GetComponentsInChildren<Renderer>(true))
            {
                // One slot per original material, so every submesh still draws with the tint.
                var materials = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < materials.Length; i++) materials[i] = _ghostTint;
                // Setting sharedMaterials, unlike materials, makes no copy for each renderer, so
                // the one tint material still colours the whole ghost.
                r.sharedMaterials = materials;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // With colliders off, the ghost takes no part in physics or raycasts.
            foreach (Collider c in _ghost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Light l in _ghost.GetComponentsInChildren<Light>(true)) Destroy(l);
            foreach (MonoBehaviour b in _ghost.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(b);
            _ghostCatalogIndex = catalogIndex;
        }

        private void OnDestroy()
        {
            if (_ghost != null) Destroy(_ghost);
            // Materials created with new are not released along with the GameObject, so the tint
            // is destroyed here.
            if (_ghostTint != null) Destroy(_ghostTint);
            foreach (GameObject go in _instances.Values)
                if (go != null) Destroy(go);
            _instances.Clear();
        }
    }
}
