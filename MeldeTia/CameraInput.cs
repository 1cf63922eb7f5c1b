/*
 * Carries camera input from a set of providers to the CameraController. Awake builds the GameInput
 * and registers the keyboard-and-mouse provider. Each Update then picks a provider, reads one
 * CameraInputState snapshot, forwards it to the controller and sets the hardware cursor. The
 * Camera action map follows the component's enabled state, and disabling frees and shows the
 * cursor.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    public class CameraInput : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private CameraController cameraController;

        [Header("Mouse & Keyboard")]
        [SerializeField] private KeyboardMouseCameraInput.Settings mouseKeyboardSettings = new KeyboardMouseCameraInput.Settings();

        private GameInput _input;

        /// <summary>
        /// List order is priority: the first available provider that shows activity wins.
        /// </summary>
        private readonly List<ICameraInputProvider> _providers = new List<ICameraInputProvider>();
        private ICameraInputProvider _activeProvider;

        private Vector2 _pointerScreenPosition;
        public Vector2 PointerScreenPosition => _pointerScreenPosition;

        private void Awake()
        {
            _input = new GameInput();

            // Mouse & keyboard is currently the only camera input device. Additional
            // providers (e.g. a gamepad) can be added to _providers alongside it.
            _providers.Add(new KeyboardMouseCameraInput(_input, mouseKeyboardSettings));
            // A provider is active from the start, so Update can call Read even before any
            // activity is seen.
            _activeProvider = _providers[0];
        }

        private void OnEnable()
        {
            _input.Camera.Enable();
        }

        private void OnDisable()
        {
            _input.Camera.Disable();
            ApplyCursorState(visible: true, CursorLockMode.None);
        }

        private void OnDestroy()
        {
            // Releases the input actions created in Awake; this runs after OnDisable has turned
            // off the map.
            _input.Dispose();
        }

        private void Update()
        {
            SelectActiveProvider();
            CameraInputState state = _activeProvider.Read();
            ApplyState(state);
        }

        /// <summary>
        /// When no available provider shows activity, the previous one stays active, so an idle
        /// frame does not switch devices.
        /// </summary>
        private void SelectActiveProvider()
        {
            foreach (ICameraInputProvider provider in _providers)
            {
                if (!provider.IsAvailable)
                {
                    continue;
                }

                if (provider.HasActivity)
                {
                    _activeProvider = provider;
                    return;
                }
            }
        }

        private void ApplyState(CameraInputState state)
        {
            // These are set every frame, so a state with zero input also clears motion in the
            // controller.
            cameraController.SetMoveInput(state.Move);
            cameraController.SetFastMove(state.FastMove);
            cameraController.SetLookInput(state.Look);

            // The toggle is handled before the zoom check, so zoom in the same frame already uses
            // the new mode.
            if (state.ToggleModePressed)
            {
                cameraController.ToggleMode();
            }

            if (cameraController.ControlMode == CameraControlMode.Move &&
                Mathf.Abs(state.ZoomDelta) > Mathf.Epsilon)
            {
                // Scroll zoom is gated by mode here because AddZoom itself does not check the
                // mode.
                cameraController.AddZoom(state.ZoomDelta);
            }

            // Panning works in any camera mode.
            if (state.PanDelta.sqrMagnitude > Mathf.Epsilon)
            {
                cameraController.Pan(state.PanDelta);
            }

            // Stored for other code to read through PointerScreenPosition.
            _pointerScreenPosition = state.PointerScreenPosition;

            UpdateCursorVisuals(state);
        }

        private void UpdateCursorVisuals(CameraInputState state)
        {
            if (state.UsesVirtualCursor)
            {
                // The virtual cursor replaces the hardware cursor.
                ApplyCursorState(visible: false, CursorLockMode.None);
                return;
            }

            // When the state asks to hide the pointer, the cursor is both hidden and locked;
            // otherwise it is shown and free.
            ApplyCursorState(
                visible: !state.HidePointer,
                lockMode: state.HidePointer ? CursorLockMode.Locked : CursorLockMode.None);
        }

        // Thin indirection over the static global cursor state; kept as its own method so it's the
        // single place a state change flows through.
        private void ApplyCursorState(bool visible, CursorLockMode lockMode)
        {
            Cursor.visible = visible;
            Cursor.lockState = lockMode;
        }
    }
}
