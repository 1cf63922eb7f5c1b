/*
 * Runs a toggled edit mode for buying land chunks with the mouse. Each frame while the shared
 * Active flag is on, the cursor is projected onto the ground (terrain ray march first, otherwise a
 * flat plane at the area's draw height) and mapped to a chunk through the area's grid. The area
 * system decides whether that chunk can be unlocked, a left click that is not over UI unlocks it,
 * and the overlay is told what to draw. The system and overlay are looked up on this object in
 * OnEnable, falling back to the first ones found in the scene.
 */
using MeldeTia.Terrain;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace MeldeTia.GameArea
{
    /// <summary>
    /// Land-unlock edit tool — press U to enter/exit. While active, hovering an adjacent
    /// locked chunk shows a preview; clicking it unlocks the chunk.
    ///
    /// Coordinate model: the tool reads <see cref="GameAreaSystem.Grid"/> and is agnostic
    /// to chunk size and current grid resolution. The cursor is projected onto the terrain
    /// surface first, falling back to the area's draw height when no terrain hit is found.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Land Unlock Tool")]
    public class LandUnlockTool : MonoBehaviour
    {
        [SerializeField] private Camera targetCamera;

        private GameAreaSystem _system;
        private AreaOverlay _overlay;

        /// <summary>
        /// Static, so one flag is shared by every instance of the tool; disabling any instance
        /// clears it.
        /// </summary>
        public static bool Active { get; private set; }
        public void SetActive(bool value) => Active = value;

        private void OnEnable()
        {
            if (targetCamera == null) targetCamera = Camera.main;
            _system  = GetComponent<GameAreaSystem>();
            if (_system == null) _system = FindFirstObjectByType<GameAreaSystem>();
            _overlay = GetComponent<AreaOverlay>();
            if (_overlay == null) _overlay = FindFirstObjectByType<AreaOverlay>();
        }

        private void OnDisable()
        {
            if (Active) Active = false;
        }

        private void Update()
        {
            Keyboard kb = Keyboard.current;
            // The U toggle is read before the Active check so the same key both enters and exits
            // the mode.
            if (kb != null && kb.uKey.wasPressedThisFrame) Active = !Active;

            if (!Active) return;
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { Active = false; return; }
            if (_system == null) return;

            // Derived from the system's resolution-agnostic grid: no chunk size needed.
            bool hovering = TryCursorChunk(out Vector2Int cursor)
                            && _system.CanUnlock(cursor);

            Mouse mouse = Mouse.current;
            if (hovering && mouse != null && mouse.leftButton.wasPressedThisFrame
                && !IsPointerOverUI())
                _system.Unlock(cursor);

            // Render is called on every active frame, including frames where hovering is false,
            // with whatever chunk TryCursorChunk produced.
            if (_overlay != null) _overlay.Render(_system, hovering, cursor);
        }

        private bool TryCursorChunk(out Vector2Int chunk)
        {
            chunk = default;
            if (targetCamera == null || _system == null) return false;

            // With no mouse present, the ray is cast from the screen origin.
            Vector3 screen = Mouse.current != null
                ? (Vector3)Mouse.current.position.ReadValue()
                : Vector3.zero;
            Ray ray = targetCamera.ScreenPointToRay(screen);
            if (!TryGroundPoint(ray, out Vector3 hit)) return false;

            return _system.Grid.TryWorldToChunk(hit.x, hit.z, out chunk);
        }

        /// <summary>
        /// Plane.Raycast fails when the ray is parallel to the plane or points away from it, and
        /// then no ground point is reported.
        /// </summary>
        private bool TryGroundPoint(Ray ray, out Vector3 hit)
        {
            ITerrainHeightProvider provider = TerrainController.Active != null
                ? TerrainController.Active.HeightProvider
                : null;
            if (provider != null && RayMarch(ray, provider, out hit)) return true;

            float y = _system != null ? _system.DrawHeight : 0f;
            Plane plane = new Plane(Vector3.up, new Vector3(0f, y, 0f));
            if (plane.Raycast(ray, out float distance))
            {
                hit = ray.GetPoint(distance);
                return true;
            }
            hit = default;
            return false;
        }

        /// <summary>
        /// Each step is half the current height above the terrain, clamped to 0.5–25 m, so steps
        /// shrink near the ground; for example, 40 m above the surface gives a 20 m first step.
        /// Marching stops after 5000 m. A ray that starts below the surface only hits once it rises
        /// above the surface and crosses back down.
        /// </summary>
        private static bool RayMarch(Ray ray, ITerrainHeightProvider provider, out Vector3 hit)
        {
            hit = default;
            float prevT = 0f;
            float prevDelta = ray.origin.y - provider.SampleHeight(ray.origin.x, ray.origin.z);
            float t = 0f;
            float step = Mathf.Clamp(Mathf.Abs(prevDelta) * 0.5f, 0.5f, 25f);
            while (t < 5000f)
            {
                t += step;
                Vector3 p = ray.GetPoint(t);
                float delta = p.y - provider.SampleHeight(p.x, p.z);
                if (delta <= 0f && prevDelta > 0f)
                {
                    float lo = prevT;
                    float hi = t;
                    // Twelve halvings narrow the crossing interval to 1/4096 of the last step,
                    // under 7 mm for a 25 m step.
                    for (int i = 0; i < 12; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 midP = ray.GetPoint(mid);
                        float midDelta = midP.y - provider.SampleHeight(midP.x, midP.z);
                        if (midDelta > 0f) lo = mid; else hi = mid;
                    }
                    Vector3 p2 = ray.GetPoint((lo + hi) * 0.5f);
                    // Y is resampled from the provider so the hit lies exactly on the surface.
                    hit = new Vector3(p2.x, provider.SampleHeight(p2.x, p2.z), p2.z);
                    return true;
                }
                prevT = t;
                prevDelta = delta;
                step = Mathf.Clamp(delta * 0.5f, 0.5f, 25f);
            }
            return false;
        }

        private static bool IsPointerOverUI()
            => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
    }
}
