using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using MeldeTia.Terrain;

namespace MeldeTia
{
    /// <summary>
    /// Runtime foliage painting/editing tool. Ray-marches the camera ray against the active terrain's
    /// CPU height provider, projects that hit onto the terrain (position + surface normal), and applies
    /// the current mode to a <see cref="FoliageSystem"/>. Trees are placed on the ground the player
    /// walks on because placement samples the same prototype terrain.
    /// The rendering layer draws the system each frame; this component owns input and the brush.
    ///
    /// Controls (only while active): 1 Place / 2 Scatter / 3 Erase / 4 Edit, Tab cycles the selected
    /// type, Shift+scroll resizes the brush (scroll rotates / Shift+scroll scales the selection in Edit),
    /// F toggles active, Esc deactivates.
    /// </summary>
    [ExecuteAlways]
    [AddComponentMenu("Cinema Empire/Foliage Tool Controller")]
    public class FoliageToolController : MonoBehaviour
    {
        /// <summary>
        /// The order matches the 1–4 keys in HandleModeKeys.
        /// </summary>
        public enum FoliageMode { Place, Scatter, Erase, Edit }

        /// <summary>Global active flag — gates this tool so the building tool's drag never acts on trees.</summary>
        public static bool Active { get; private set; }

        [Header("References (auto-found if empty)")]
        [SerializeField] private Camera targetCamera;
        [SerializeField] private TerrainController terrain;
        [SerializeField] private FoliageCatalog catalog;

        // Brush state lives in the inspector as a clean design-time test seam; the panel overrides it
        // at runtime via SetMode/SetSelectedType and the brush field.
        [Header("Brush")]
        [SerializeField] private float brushRadius = 6f;
        [Tooltip("Scatter candidates attempted per held frame (each respects the type's scatter spacing).")]
        [SerializeField] private int scatterPerFrame = 6;
        [Tooltip("Pick radius for selecting an instance in Edit mode, in metres.")]
        [SerializeField] private float editPickRadius = 4f;

        [Header("Authored foliage (edit-time level baseline)")]
        [Tooltip("Trees authored in the Scene view (via the Foliage editor tool). Serialised with the scene; loaded into the live system on enable, so they're the fresh-game starting forest. A loaded save overrides them; the seeder only fills when this is empty.")]
        [SerializeField] private List<FoliageInstance> authored = new List<FoliageInstance>();

        /// <summary>
        /// The system belongs to this component and is handed out by reference through System, so
        /// the seeder and renderer see the same store.
        /// </summary>
        private readonly FoliageSystem _system = new FoliageSystem();
        private FoliageMode _mode = FoliageMode.Place;
        private int _selectedType;
        private FoliageInstance _selected;
        private bool _hasHit;
        private Vector3 _hit;
        private Vector3 _hitNormal = Vector3.up;

        public FoliageSystem System => _system;
        public FoliageCatalog Catalog => catalog;
        public TerrainController Terrain => terrain;
        public FoliageMode Mode => _mode;
        public int SelectedType => _selectedType;
        public float BrushRadius => brushRadius;
        public FoliageInstance Selected => _selected;
        public bool HasCursor => _hasHit && Active;
        public Vector3 CursorWorld => _hit;

        private void OnEnable()
        {
            if (targetCamera == null) targetCamera = Camera.main;
            if (terrain == null) terrain = FindObjectOfType<TerrainController>();
            // Runs on every enable, which rebuilds the live store from the authored list and drops
            // anything added since.
            LoadAuthored();
        }

        /// <summary>Authored trees → live system (the fresh-game baseline). Re-callable.</summary>
        public void LoadAuthored()
        {
            // Clear bumps Revision only when there was something to clear, while each Add below
            // bumps AddRevision.
            _system.Clear();
            for (int i = 0; i < authored.Count; i++)
            {
                FoliageInstance a = authored[i];
                // Copies are stored so live edits never change the serialised authored entries;
                // null entries are skipped.
                if (a != null) _system.Add(new FoliageInstance(a.CatalogIndex, a.Position, a.Normal, a.Yaw, a.Scale));
            }
        }

        /// <summary>Live system → authored (for "save trees into the level"). Edit-time only.</summary>
        public void CaptureAuthored()
        {
            authored.Clear();
            foreach (FoliageInstance i in _system.Items)
                authored.Add(new FoliageInstance(i.CatalogIndex, i.Position, i.Normal, i.Yaw, i.Scale));
        }

        private void OnDisable()
        {
            if (Active) Active = false;
        }

        /// <summary>Activate/deactivate from elsewhere (e.g. a Level Editor mode button), not just from F.</summary>
        public void SetActive(bool value) => Active = value;

        public void SetMode(FoliageMode mode) => _mode = mode;
        public void SetSelectedType(int index) => _selectedType = Mathf.Max(0, index);

        private static bool IsPointerOverUI()
        {
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }

        private void Update()
        {
            if (!Application.isPlaying) return; // edit-time placement is handled by the editor tool

            // F toggles, independent of the building/camera tool (which also uses normal clicks). Run
            // every frame (before the Active gate) so F can turn the tool back on after ESC turned it
            // off. Uses the new Input System via the Keyboard device.
            Keyboard keyboard = Keyboard.current;
            // The F handler comes before the Active check so that F can also switch the tool on.
            if (keyboard != null && keyboard.fKey.wasPressedThisFrame) Active = !Active;

            // Clearing the hit flag keeps HasCursor false while the tool is off.
            if (!Active) { _hasHit = false; return; }

            HandleModeKeys(keyboard);
            // Runs after the mode keys so an Esc this frame has already returned from the gate
            // above only on the next frame; the ray is still cast this frame.
            _hasHit = TryCursorOnTerrain(out _hit, out _hitNormal);

            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            bool overUi = IsPointerOverUI();
            // Clicks over UI are dropped so pressing panel buttons never places or erases trees
            // underneath.
            bool pressed = mouse.leftButton.wasPressedThisFrame && !overUi;
            bool held = mouse.leftButton.isPressed && !overUi;
            float scroll = mouse.scroll.ReadValue().y;

            switch (_mode)
            {
                case FoliageMode.Place:
                    AdjustBrushRadius(scroll, keyboard, radiusScroll: false);
                    if (pressed && _hasHit) PlaceOne();
                    break;
                case FoliageMode.Scatter:
                    AdjustBrushRadius(scroll, keyboard, radiusScroll: true);
                    if (held && _hasHit) Scatter();
                    break;
                case FoliageMode.Erase:
                    AdjustBrushRadius(scroll, keyboard, radiusScroll: true);
                    // Held each frame, so Erase keeps removing while the mouse moves.
                    if (held && _hasHit) _system.RemoveWithin(_hit, brushRadius);
                    break;
                case FoliageMode.Edit:
                    EditMode(pressed, held, scroll, keyboard);
                    break;
            }
        }

        private void HandleModeKeys(Keyboard keyboard)
        {
            if (keyboard == null) return;
            // Esc returns early, so a digit or Tab pressed the same frame is ignored.
            if (keyboard.escapeKey.wasPressedThisFrame) { Active = false; return; } // ESC: put the tool down
            if (keyboard.digit1Key.wasPressedThisFrame) _mode = FoliageMode.Place;
            else if (keyboard.digit2Key.wasPressedThisFrame) _mode = FoliageMode.Scatter;
            else if (keyboard.digit3Key.wasPressedThisFrame) _mode = FoliageMode.Erase;
            else if (keyboard.digit4Key.wasPressedThisFrame) _mode = FoliageMode.Edit;
            if (keyboard.tabKey.wasPressedThisFrame && catalog != null && catalog.Count > 0)
                _selectedType = (_selectedType + 1) % catalog.Count;
        }

        /// <summary>Shift+scroll resizes the brush radius when radiusScroll is set (Scatter/Erase);
        /// otherwise scrolling has no effect here.</summary>
        private void AdjustBrushRadius(float scroll, Keyboard keyboard, bool radiusScroll)
        {
            bool shift = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            if (radiusScroll && shift && Mathf.Abs(scroll) > 0.01f)
                brushRadius = Mathf.Clamp(brushRadius + Mathf.Sign(scroll) * 1f, 1f, 50f);
        }

        private void EditMode(bool pressed, bool held, float scroll, Keyboard keyboard)
        {
            // Pick a tree near the cursor on click.
            if (pressed && _hasHit) _selected = _system.FindNearest(_hit, editPickRadius);

            // Drag the selected tree to the cursor (spacing is not enforced — edit deliberately).
            if (_selected != null && held && _hasHit)
            {
                _selected.Position = _hit;
                _selected.Normal = _hitNormal; // tilts to the ground under its new place
                // Edits go through NotifyChanged(inst) so only this instance is re-packed, not the
                // whole table.
                _system.NotifyChanged(_selected);
            }

            // Rotate (scroll) / scale (shift+scroll) the selection. Shift+scroll = scale; plain = yaw.
            if (_selected != null && Mathf.Abs(scroll) > 0.01f)
            {
                bool shift = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
                // Each notch scales by 8% up or down, kept within 0.05..20.
                if (shift) _selected.Scale = Mathf.Clamp(_selected.Scale * (1f + Mathf.Sign(scroll) * 0.08f), 0.05f, 20f);
                else _selected.Yaw += Mathf.Sign(scroll) * 15f;
                _system.NotifyChanged(_selected);
            }

            // Delete the selection.
            if (_selected != null && keyboard != null &&
                (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame))
            {
                _system.Remove(_selected);
                _selected = null;
            }
        }

        private void PlaceOne()
        {
            FoliageDef def = catalog != null ? catalog.Get(_selectedType) : null;
            if (def == null) return;
            float yaw = def.randomYaw ? Random.value * 360f : 0f;
            _system.Add(new FoliageInstance(_selectedType, _hit, _hitNormal, yaw, def.RandomScale()));
        }

        /// <summary>Spawn several instances inside the brush over the terrain, each respecting scatter spacing
        /// and tilted to its own ground normal.</summary>
        private void Scatter()
        {
            FoliageDef def = catalog != null ? catalog.Get(_selectedType) : null;
            ITerrainHeightProvider provider = terrain != null ? terrain.HeightProvider : null;
            if (def == null || provider == null) return;

            for (int i = 0; i < Mathf.Max(1, scatterPerFrame); i++)
            {
                // Points are uniform over the brush disc, centred on the cursor hit.
                Vector2 offset = Random.insideUnitCircle * brushRadius;
                float wx = _hit.x + offset.x, wz = _hit.z + offset.y;
                float h = provider.SampleHeight(wx, wz);
                Vector3 pos = new Vector3(wx, h, wz);
                // A spacing of zero turns the check off, so trees may stack; the check also counts
                // trees of every type.
                if (def.scatterSpacing > 0f && _system.AnyWithin(pos, def.scatterSpacing)) continue;
                Vector3 n = SampleNormal(provider, wx, wz);
                float yaw = def.randomYaw ? Random.value * 360f : 0f;
                _system.Add(new FoliageInstance(_selectedType, pos, n, yaw, def.RandomScale()));
            }
        }

        /// <summary>
        /// CPU ray march into the terrain: walk the camera ray, find the segment where it
        /// passes below the surface, binary-refine to the crossing, and return the world point on the ground
        /// plus its normal. It never depends on a render pass or a terrain Collider.
        /// </summary>
        private bool TryCursorOnTerrain(out Vector3 hit, out Vector3 normal)
        {
            hit = default;
            normal = Vector3.up;
            if (targetCamera == null || terrain == null) return false;
            ITerrainHeightProvider provider = terrain.HeightProvider;
            if (provider == null) return false;

            // Without a mouse the ray is cast from the screen's bottom-left corner.
            Vector3 screen = Mouse.current != null ? (Vector3)Mouse.current.position.ReadValue() : Vector3.zero;
            return RayMarch(targetCamera.ScreenPointToRay(screen), provider, out hit, out normal);
        }

        /// <summary>Ray/terrain intersection by coarse march + binary refine; surface normal by central difference.</summary>
        private static bool RayMarch(Ray ray, ITerrainHeightProvider provider, out Vector3 hit, out Vector3 normal)
        {
            hit = default;
            normal = Vector3.up;
            float prevT = 0f;
            // Positive while the point is above the ground; the march looks for the first change
            // to zero or below.
            float prevAboveGround = ray.origin.y - provider.SampleHeight(ray.origin.x, ray.origin.z);
            float t = 0f;
            // The step is half the current height above ground, between 0.5 and 25 m, so it
            // shrinks near the surface and is less likely to skip a thin ridge.
            float step = Mathf.Clamp(Mathf.Abs(prevAboveGround) * 0.5f, 0.5f, 25f);

            // A ray that finds no ground within 5000 m counts as no hit.
            while (t < 5000f)
            {
                t += step;
                Vector3 p = ray.GetPoint(t);
                float aboveGround = p.y - provider.SampleHeight(p.x, p.z);
                // A ray that starts below the ground never has prevAboveGround > 0, so it needs to climb
                // out first before any hit counts.
                if (aboveGround <= 0f && prevAboveGround > 0f)
                {
                    float lo = prevT, hi = t;
                    // Twelve halvings cut the bracket by 4096, so a 25 m step narrows to about 6
                    // mm.
                    for (int i = 0; i < 12; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 pm = ray.GetPoint(mid);
                        if (pm.y - provider.SampleHeight(pm.x, pm.z) > 0f) lo = mid; else hi = mid;
                    }
                    Vector3 crossing = ray.GetPoint((lo + hi) * 0.5f);
                    // The height is sampled again so the hit lies exactly on the surface and not
                    // on the ray.
                    hit = new Vector3(crossing.x, provider.SampleHeight(crossing.x, crossing.z), crossing.z);
                    normal = SampleNormal(provider, crossing.x, crossing.z);
                    return true;
                }
                prevAboveGround = aboveGround;
                prevT = t;
                // Once below ground, aboveGround is negative and the step falls to its 0.5 m floor.
                step = Mathf.Clamp(aboveGround * 0.5f, 0.5f, 25f);
            }
            return false;
        }

        /// <summary>Central-difference surface normal from the prototype terrain (no Collider hit needed).</summary>
        private static Vector3 SampleNormal(ITerrainHeightProvider provider, float x, float z)
        {
            const float s = 0.5f;
            float hl = provider.SampleHeight(x - s, z), hr = provider.SampleHeight(x + s, z);
            float hd = provider.SampleHeight(x, z - s), hu = provider.SampleHeight(x, z + s);
            return new Vector3(hl - hr, 1f, hd - hu).normalized;
        }
    }
}
