/*
 * Each frame, Update compares the opening revision, the wall geometry revision and the current
 * floor with the values cached from the last pass. An opening change runs Sync, then ApplyMorphs,
 * and any change re-poses and culls every instance through PoseAndCull. _instances is the shared
 * state, owned here and freed in Sync and OnDestroy. Independently of those checks, UpdateGhost
 * shows, rebuilds, tints or hides a single preview copy on every frame that gets past the null
 * checks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Manages the scene-side representation of wall openings: one decoration prefab instance per
    /// WallOpening on its wall, their width/height morphs, wall-pose snapping, floor culling, and the
    /// transparent placement "ghost" the player sees while an opening preview tool is active.
    /// Data comes from the parent BuildingView if there is one, otherwise from the assigned
    /// BuildToolController.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class OpeningRenderer : MonoBehaviour
    {
        /// <summary>
        /// Search radius passed to FindNearestConnection when matching an opening centre to a wall;
        /// an opening with no wall within this distance is hidden.
        /// </summary>
        private const float LineTolerance = 0.5f;

        [Header("References")]
        [SerializeField] private BuildToolController buildController;
        [SerializeField] private OpeningCatalog catalog;

        /// <summary>
        /// Set once in Awake; when present it takes precedence over buildController as the data
        /// source.
        /// </summary>
        private BuildingView _view;

        [Header("Placement Ghost")]
        [Tooltip("Transparent material used for the placement ghost. Leave empty to build a " +
                 "MeldeTia/GhostOverlay material at runtime (ZTest Always, so the ghost shows " +
                 "through the un-cut wall). The tint (valid/invalid) is set via its _BaseColor.")]
        [SerializeField] private Material ghostMaterial;
        [Tooltip("Ghost tint when the opening can be placed here.")]
        [SerializeField] private Color ghostValidColor = new Color(0.35f, 1f, 0.45f, 0.45f);
        [Tooltip("Ghost tint when the opening can't be placed here (overlaps, or too close to a corner).")]
        [SerializeField] private Color ghostInvalidColor = new Color(1f, 0.35f, 0.35f, 0.45f);

        /// <summary>
        /// One scene object per opening, keyed by the WallOpening objects the source returns;
        /// entries may hold destroyed objects, so readers check for null.
        /// </summary>
        private readonly Dictionary<WallOpening, GameObject> _instances = new Dictionary<WallOpening, GameObject>();
        /// <summary>
        /// Scratch list reused by Sync so stale keys are removed after the dictionary enumeration
        /// ends; removing during it would throw.
        /// </summary>
        private readonly List<WallOpening> _stale = new List<WallOpening>();
        /// <summary>
        /// Holds "meshName|shapeName" keys already reported, so each missing blend shape warns once
        /// for this component's lifetime.
        /// </summary>
        private readonly HashSet<string> _warnedBlendShapes = new HashSet<string>();

        /// <summary>
        /// Starting values that make the first Update reaching the comparison see every check as
        /// changed, unless a source reports these exact values.
        /// </summary>
        private int _lastRevision = -1;
        private int _lastGeometryRevision = -1;
        private int _lastClipY = int.MinValue;

        /// <summary>
        /// Single preview copy; _ghostCatalogIndex records the catalog entry it was built from (-1
        /// for none), so picking another entry rebuilds it.
        /// </summary>
        private GameObject _ghost;
        /// <summary>
        /// One material shared by every ghost renderer, created lazily, kept across ghost rebuilds
        /// and destroyed in OnDestroy.
        /// </summary>
        private Material _ghostMaterialInstance;
        private int _ghostCatalogIndex = -1;

        /// <summary>
        /// Re-evaluated on each access; the cast gives the conditional a common type.
        /// </summary>
        private IBuildingDataSource Source => _view != null ? (IBuildingDataSource)_view : buildController;

        private void Awake()
        {
            _view = GetComponentInParent<BuildingView>();
        }

        private void Update()
        {
            // Without a source and a catalog nothing runs, including the ghost.
            if (Source == null || catalog == null) return;
            // Instances and the ghost are posed in this transform's local space, so lifting it to
            // FoundationHeight lifts all of them; Approximately avoids rewriting the position
            // every frame.
            Vector3 pos = transform.localPosition;
            if (!Mathf.Approximately(pos.y, Source.FoundationHeight))
                transform.localPosition = new Vector3(pos.x, Source.FoundationHeight, pos.z);

            OpeningSystem openings = Source.Openings;
            WallSystem walls = Source.Walls;
            if (openings == null || walls == null) return;

            int clipY = Source.CurrentFloorY;
            bool openingsChanged = openings.Revision != _lastRevision;
            bool geometryChanged = walls.GeometryRevision != _lastGeometryRevision;
            bool clipChanged = clipY != _lastClipY;

            // Skipping this block when nothing changed keeps the per-frame cost to the ghost
            // alone.
            if (openingsChanged || geometryChanged || clipChanged)
            {
                // Morphs depend only on opening data, so wall or floor changes re-pose without
                // re-syncing; ApplyMorphs must follow Sync so new instances get their weights.
                if (openingsChanged)
                {
                    Sync(openings);
                    ApplyMorphs();
                }
                PoseAndCull(walls, clipY);
                _lastRevision = openings.Revision;
                _lastGeometryRevision = walls.GeometryRevision;
                _lastClipY = clipY;
            }

            UpdateGhost();
        }

        // ---------------------------------------------------------------- instances

        private void Sync(OpeningSystem openings)
        {
            // Destroy instances whose data is gone.
            var live = new HashSet<WallOpening>(openings.Openings);
            _stale.Clear();
            foreach (WallOpening key in _instances.Keys)
                if (!live.Contains(key)) _stale.Add(key);
            foreach (WallOpening key in _stale)
            {
                // The comparison uses Unity's null check, so objects already destroyed elsewhere
                // are not destroyed again.
                if (_instances.TryGetValue(key, out GameObject go) && go != null)
                    Destroy(go);
                _instances.Remove(key);
            }

            // Instantiate missing ones.
            foreach (WallOpening opening in openings.Openings)
            {
                if (_instances.ContainsKey(opening)) continue;
                OpeningDef def = catalog.Get(opening.CatalogIndex);
                // Openings whose entry or prefab is missing get no instance and are retried on the
                // next opening change.
                if (def == null || def.prefab == null) continue;

                // Parented here so the localPosition written by PoseOnWall is relative to this
                // transform.
                GameObject go = Instantiate(def.prefab, transform);
                EnableOffscreenBounds(go);
                _instances.Add(opening, go);
            }
        }

        // Keeps skinned meshes updating while offscreen so blend shape weights always take effect.
        private static void EnableOffscreenBounds(GameObject go)
        {
            // Passing true includes inactive children.
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                smr.updateWhenOffscreen = true;
        }

        private void ApplyMorphs()
        {
            foreach (var kv in _instances)
            {
                OpeningDef def = catalog.Get(kv.Key.CatalogIndex);
                // Height is head minus sill; sill 0.9 and head 2.1 give 1.2. Converting sizes to
                // weights is left to OpeningDef.
                MorphInstance(kv.Value, def, kv.Key.Width, kv.Key.Head - kv.Key.Sill);
            }
        }

        private void MorphInstance(GameObject go, OpeningDef def, float width, float height)
        {
            // Non-deformable entries keep the prefab's authored shape.
            if (def == null || !def.deformable || go == null) return;
            var smr = go.GetComponentInChildren<SkinnedMeshRenderer>();
            if (smr == null || smr.sharedMesh == null) return;

            SetBlend(smr, def.widthBlendShape, def.WidthWeight(width));
            SetBlend(smr, def.heightBlendShape, def.HeightWeight(height));
        }

        private void SetBlend(SkinnedMeshRenderer smr, string blendShape, float weight)
        {
            if (string.IsNullOrEmpty(blendShape)) return;
            Mesh mesh = smr.sharedMesh;
            // GetBlendShapeIndex returns -1 when the name is absent.
            int index = mesh.GetBlendShapeIndex(blendShape);
            if (index >= 0)
            {
                smr.SetBlendShapeWeight(index, weight);
                return;
            }
            // Warn once per (mesh, shape) with what the mesh actually offers.
            string key = mesh.name + "|" + blendShape;
            // Add returns false for a key already present, which suppresses repeats.
            if (_warnedBlendShapes.Add(key))
            {
                var available = new string[mesh.blendShapeCount];
                for (int i = 0; i < available.Length; i++) available[i] = mesh.GetBlendShapeName(i);
                Debug.LogWarning("OpeningRenderer: blend shape \"" + blendShape + "\" not found on mesh \"" +
                                 mesh.name + "\". Available: [" + string.Join(", ", available) + "]");
            }
        }

        // ----------------------------------------------------------------- pose + cull

        private void PoseAndCull(WallSystem walls, int clipY)
        {
            foreach (var kv in _instances)
            {
                GameObject go = kv.Value;
                if (go == null) continue;
                WallOpening opening = kv.Key;

                WallNodeConnection wall = walls.FindNearestConnection(opening.Center, LineTolerance);
                // The centre height is rounded before comparing with the floor: y 2.4 rounds to 2,
                // so it shows when clipY is 2 or more.
                bool show = wall != null && Mathf.RoundToInt(opening.Center.y) <= clipY;
                go.SetActive(show);
                if (!show) continue;

                Vector3 direction = wall.NodeB.Position - wall.NodeA.Position;
                // Flattening keeps the rotation a pure yaw; a vertical or zero-length wall leaves
                // the instance active with its previous pose.
                direction.y = 0f;
                if (direction.sqrMagnitude < Mathf.Epsilon) continue;

                OpeningDef def = catalog.Get(opening.CatalogIndex);
                PoseOnWall(go, opening.Center, opening.Sill, opening.Head, def, direction.normalized);
            }
        }

        /// <summary>
        /// Snap the instance root to the wall: centre of the opening at mid-height between sill and
        /// head; the prefab's local +Z facing perpendicular to the wall direction; the mesh bounds
        /// centre moved onto that point, plus the definition's pivot offset.
        /// </summary>
        private void PoseOnWall(GameObject go, Vector3 center, float sill, float head,
                                OpeningDef def, Vector3 direction)
        {
            // Rotates the wall direction 90 degrees in the XZ plane: direction (1,0,0) gives
            // forward (0,0,1).
            var forward = new Vector3(-direction.z, 0f, direction.x);
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);

            float height = head - sill;
            // The centre's own y is kept and the mid-height added: y 0, sill 0.9, head 2.1 give
            // target y 1.5.
            Vector3 target = center + Vector3.up * (sill + height * 0.5f);

            Vector3 meshOffset = Vector3.zero; // rotated mesh bbox centre
            var smr = go.GetComponentInChildren<SkinnedMeshRenderer>();
            if (smr != null && smr.sharedMesh != null)
                meshOffset = rotation * smr.sharedMesh.bounds.center;

            Vector3 extra = def != null ? rotation * def.pivotOffset : Vector3.zero;

            go.transform.localPosition = target - meshOffset + extra;
            go.transform.localRotation = rotation;
        }

        // ----------------------------------------------------------------- ghost

        private void UpdateGhost()
        {
            // The ghost hides when the source is inactive, the active tool is not an
            // IOpeningPreview, or the preview reports nothing to show.
            if (!Source.IsActive || !(Source.ActiveTool is IOpeningPreview preview) ||
                !preview.TryGetOpeningPreview(out int catalogIndex, out Vector3 center,
                                              out Vector3 direction, out bool valid))
            {
                HideGhost();
                return;
            }

            OpeningDef def = catalog.Get(catalogIndex);
            if (def == null || def.prefab == null) { HideGhost(); return; }

            // Rebuilt only when missing or when the catalog entry changed; otherwise the same copy
            // is reused.
            if (_ghost == null || _ghostCatalogIndex != catalogIndex)
                BuildGhost(def, catalogIndex);

            // Always shown at the entry's default size; the preview's direction goes straight to
            // PoseOnWall, and LookRotation does not depend on its length.
            MorphInstance(_ghost, def, def.defaultWidth, def.defaultHeight);
            PoseOnWall(_ghost, center, def.sill, def.DefaultHead, def, direction);

            if (!_ghost.activeSelf) _ghost.SetActive(true);

            // With no material available the ghost keeps the prefab materials and no tint is
            // applied.
            if (_ghostMaterialInstance != null)
                _ghostMaterialInstance.SetColor(BaseColorId, valid ? ghostValidColor : ghostInvalidColor);
        }

        private void BuildGhost(OpeningDef def, int catalogIndex)
        {
            DestroyGhost();

            _ghost = Instantiate(def.prefab, transform);
            _ghost.name = "OpeningPlacementGhost";
            EnableOffscreenBounds(_ghost);

            Material mat = EnsureGhostMaterial();
            foreach (var renderer in _ghost.GetComponentsInChildren<Renderer>(true))
            {
                if (mat != null)
                {
                    // Every slot gets the same material so multi-material renderers are tinted
                    // completely.
                    var mats = new Material[renderer.sharedMaterials.Length];
                    for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                    renderer.sharedMaterials = mats;
                }
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // No colliders; remove any authored lights and scripts from the prefab copy.
            foreach (var col in _ghost.GetComponentsInChildren<Collider>(true))
                col.enabled = false;
            foreach (var light in _ghost.GetComponentsInChildren<Light>(true))
                Destroy(light);
            // Destroy is deferred to the end of the frame; the copy ends up as inert geometry.
            foreach (var behaviour in _ghost.GetComponentsInChildren<MonoBehaviour>(true))
                Destroy(behaviour);

            _ghostCatalogIndex = catalogIndex;
        }

        /// <summary>
        /// Uses a copy of the assigned ghost material; otherwise a MeldeTia/GhostOverlay material;
        /// otherwise falls back to a runtime URP transparent unlit material so the feature works with
        /// no extra asset setup.
        /// </summary>
        private Material EnsureGhostMaterial()
        {
            // Later calls return the cached instance, so all ghosts share one material.
            if (_ghostMaterialInstance != null) return _ghostMaterialInstance;

            if (ghostMaterial != null)
            {
                // Copying keeps per-frame SetColor calls from altering the shared asset.
                _ghostMaterialInstance = new Material(ghostMaterial);
                return _ghostMaterialInstance;
            }

            Shader overlay = Shader.Find("MeldeTia/GhostOverlay");
            if (overlay != null)
            {
                _ghostMaterialInstance = new Material(overlay);
                return _ghostMaterialInstance;
            }

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return null;

            _ghostMaterialInstance = new Material(shader);
            _ghostMaterialInstance.SetFloat("_Surface", 1f);        // transparent
            _ghostMaterialInstance.SetFloat("_Blend", 0f);          // alpha
            _ghostMaterialInstance.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _ghostMaterialInstance.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _ghostMaterialInstance.SetFloat("_ZWrite", 0f);
            // Setting the floats alone does not switch the shader variant or sort order on a
            // material built at runtime, so the keyword and render queue are set explicitly.
            _ghostMaterialInstance.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            _ghostMaterialInstance.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return _ghostMaterialInstance;
        }

        private void HideGhost()
        {
            if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
        }

        private void DestroyGhost()
        {
            if (_ghost != null) Destroy(_ghost);
            // Resetting the index forces UpdateGhost to rebuild on its next pass.
            _ghost = null;
            _ghostCatalogIndex = -1;
        }

        private void OnDestroy()
        {
            DestroyGhost();
            // The runtime material belongs to no asset, so it is freed explicitly.
            if (_ghostMaterialInstance != null) Destroy(_ghostMaterialInstance);
            foreach (var go in _instances.Values)
                if (go != null) Destroy(go);
            _instances.Clear();
        }

        /// <summary>
        /// Cached property id, avoiding a string lookup on every per-frame SetColor.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    }
}
