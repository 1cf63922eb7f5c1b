using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Instantiates one BuildingView per controller building, syncs world placement each
    /// frame, destroys a view whose building was removed, and binds each fresh view to
    /// its building + the controller.
    ///
    /// The rebuild itself stays with the controller; this manager creates and
    /// tears down views and keeps them posed, nothing more.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public class BuildingViewManager : MonoBehaviour
    {
        [Header("References (auto-found if left empty)")]
        [SerializeField] private BuildToolController controller;

        [Tooltip("Prefab whose root has a BuildingView and whose children are this building's renderers (WallRenderer, RoomSurfaceRenderer, RoofRenderer, OpeningRenderer, PlacedObjectRenderer, FloorPaintRenderer). One is instantiated per building.")]
        [SerializeField] private BuildingView buildingPrefab;

        // Persistent across frames so SyncViews does no per-frame scratch allocations.
        private readonly Dictionary<Building, BuildingView> _views = new Dictionary<Building, BuildingView>();
        private readonly List<Building> _stale = new List<Building>();

        private void Awake()
        {
            if (controller == null)
            {
                controller = FindFirstObjectByType<BuildToolController>();
            }
        }

        private void Update()
        {
            SyncViews();
        }

        /// <summary>Re-sync immediately (for callers that renamed/moved a building outside a frame).</summary>
        public void SyncNow()
        {
            SyncViews();
        }

        private void SyncViews()
        {
            if (controller == null || buildingPrefab == null)
            {
                return;
            }

            IReadOnlyList<Building> buildings = controller.Buildings;

            // Retire views whose building is gone (removed).
            _stale.Clear();
            // Stale keys are gathered first and removed afterwards, because removing entries from
            // a dictionary while enumerating it throws.
            foreach (KeyValuePair<Building, BuildingView> pair in _views)
            {
                if (!Contains(buildings, pair.Key))
                {
                    _stale.Add(pair.Key);
                }
            }
            foreach (Building gone in _stale)
            {
                // A view destroyed outside this manager compares equal to null under Unity's
                // overload, so only a live object is destroyed while the key is still dropped.
                if (_views[gone] != null)
                {
                    Object.Destroy(_views[gone].gameObject);
                }

                _views.Remove(gone);
            }

            // Create/pose one view per building.
            foreach (Building building in buildings)
            {
                // A missing entry or a view that has been destroyed both lead to a fresh instance,
                // so an externally destroyed view is recreated on the next sync.
                if (!_views.TryGetValue(building, out BuildingView view) || view == null)
                {
                    view = Instantiate(buildingPrefab, transform);
                    view.gameObject.name = "Building"; // Unity appends "(Clone)".
                    view.Bind(building, controller);
                    // The building's Root is set to the new view, so code reading Root follows
                    // whichever view currently poses it.
                    building.Root = view.transform;
                    _views[building] = view;
                }

                // The pose is reapplied every sync, so origin and yaw changes show within a frame
                // without any dirty flag.
                view.transform.SetPositionAndRotation(building.Origin, Quaternion.Euler(0f, building.Yaw, 0f));
            }
        }

        private static bool Contains(IReadOnlyList<Building> list, Building building)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Membership is by reference, matching the reference-keyed dictionary, so two
                // distinct buildings with equal contents never share a view.
                if (ReferenceEquals(list[i], building))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
