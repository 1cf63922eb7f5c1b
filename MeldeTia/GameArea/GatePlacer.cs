using UnityEngine;

namespace MeldeTia.GameArea
{
    /// <summary>
    /// Puts the gate model into the fence's authored carved entrance.
    ///
    /// Model-agnostic: it takes any prefab, instantiates it once as a child of the GameAreaSystem, and
    /// then re-centres it in the gap on XZ and seats it on the ground by its own bounds every rebuild.
    /// The gate never decides the entrance geometry — <see cref="FenceBuilder.Entrance"/> does — so
    /// swapping the prefab keeps the opening aligned automatically.
    ///
    /// The instance lives under the area object and an existing one is reused rather than duplicated.
    /// </summary>
    public class GatePlacer
    {
        const string InstanceName = "Gate";

        // Base yaw so the model faces +X; the inspector's gateYawOffset is added for any model
        // whose forward axis differs.
        const float YawToFacePlusX = 90f;

        GameObject _instance;
        GameObject _sourcePrefab;

        public void Place(GameAreaSystem system, FenceBuilder.Entrance entrance)
        {
            if (system == null) return;
            GameObject prefab = system.GatePrefab;
            // A "Gate" child left in the scene by an earlier session is adopted first. That
            // adopted child has no recorded source prefab, so it is replaced as soon as a prefab
            // is set.
            AdoptExisting(system);

            // With no prefab or no valid gap, the existing instance is hidden rather than
            // destroyed, so it can be reused on the next rebuild.
            if (prefab == null || !entrance.Valid)
            {
                if (_instance != null) _instance.SetActive(false);
                return;
            }

            // Recreate only when the assigned model actually changed.
            if (_instance == null || _sourcePrefab != prefab)
            {
                DestroyInstance();
                _instance = Object.Instantiate(prefab, system.transform);
                _instance.name = InstanceName;
                _sourcePrefab = prefab;
            }

            _instance.SetActive(true);
            Transform t = _instance.transform;
            // Scale is reset before every placement so the auto-fit factor does not compound
            // across rebuilds.
            t.localScale = Vector3.one;
            t.rotation = Quaternion.Euler(0f, YawToFacePlusX + system.GateYawOffset, 0f);
            t.position = entrance.Position;

            PlaceInEntrance(t, entrance, system.GateAutoFit);
        }

        /// <summary>
        /// Seats the gate to the authored gap: centred on XZ and resting on the entrance height.
        /// Width scaling is opt-in through <c>gateAutoFit</c>, so the default keeps the model's native
        /// scale and the author widens/narrows the entrance instead.
        /// </summary>
        static void PlaceInEntrance(Transform t, FenceBuilder.Entrance entrance, bool autoFit)
        {
            // A model with no renderers has no bounds, so it stays at the entrance pivot position
            // unfitted.
            if (!TryGetWorldBounds(t, out Bounds b)) return;

            if (autoFit && b.size.z > 0.001f && entrance.Width > 0f)
            {
                // The model's world Z extent is measured against the entrance width because the
                // gate is yawed to span the gap along Z. The factor is clamped to 0.01..100 to
                // limit extreme rescaling.
                float fit = Mathf.Clamp(entrance.Width / b.size.z, 0.01f, 100f);
                t.localScale *= fit;
                // Bounds are measured again after scaling, since the centre and base move with the
                // scale.
                if (!TryGetWorldBounds(t, out b)) return;
            }

            Vector3 pos = t.position;
            pos.x += entrance.Position.x - b.center.x;
            pos.z += entrance.Position.z - b.center.z;
            // The Y axis is aligned to the bounds minimum, not the centre, so the model's base
            // rests at the entrance height.
            pos.y += entrance.Position.y - b.min.y;
            t.position = pos;
        }

        static bool TryGetWorldBounds(Transform t, out Bounds bounds)
        {
            bounds = default;
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>();
            bool found = false;
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                if (!found) { bounds = r.bounds; found = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return found;
        }

        /// <summary>
        /// Reuse a Gate child that already exists under the area rather than cloning a duplicate.
        /// </summary>
        void AdoptExisting(GameAreaSystem system)
        {
            if (_instance != null) return;
            Transform child = system.transform.Find(InstanceName);
            if (child != null) _instance = child.gameObject;
        }

        void DestroyInstance()
        {
            if (_instance == null) return;
            if (Application.isPlaying) Object.Destroy(_instance);
            else Object.DestroyImmediate(_instance);
            _instance = null;
        }
    }
}
