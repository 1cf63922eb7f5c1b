/*
 * Turns mouse and keyboard state into a camera input snapshot for the camera controller. Movement
 * and modifier keys come from the GameInput action map, while pointer position, mouse motion,
 * buttons and wheel are read directly from the current devices. Mouse motion becomes rotation only
 * while the rotate modifier is held, and panning only while the pan modifier is held.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    public sealed class KeyboardMouseCameraInput : ICameraInputProvider
    {
        /// <summary>
        /// Wheel values whose size is at least NotchScaleThreshold are read as multiples of
        /// WheelDeltaPerNotch; smaller values are taken as already being notch counts.
        /// </summary>
        private const float WheelDeltaPerNotch = 120f;
        private const float NotchScaleThreshold = 10f;

        private readonly GameInput _input;
        private readonly Settings _settings;

        public KeyboardMouseCameraInput(GameInput input, Settings settings)
        {
            _input = input;
            // A null Settings falls back to defaults, so Read and ReadZoomStep always have values.
            _settings = settings ?? new Settings();
        }

        public bool IsAvailable => Mouse.current != null || Keyboard.current != null;

        /// <summary>
        /// Any mouse motion, held mouse button, wheel scroll or held key counts as activity.
        /// </summary>
        public bool HasActivity
        {
            get
            {
                if (Mouse.current != null)
                {
                    if (Mouse.current.delta.ReadValue() != Vector2.zero)
                    {
                        return true;
                    }

                    if (Mouse.current.leftButton.isPressed ||
                        Mouse.current.rightButton.isPressed ||
                        Mouse.current.middleButton.isPressed)
                    {
                        return true;
                    }

                    if (Mathf.Abs(Mouse.current.scroll.ReadValue().y) > Mathf.Epsilon)
                    {
                        return true;
                    }
                }

                return Keyboard.current != null && Keyboard.current.anyKey.isPressed;
            }
        }

        public CameraInputState Read()
        {
            // Button holds hide the pointer and rotate/pan with the *delta*; plain mouse motion
            // just moves a real cursor. Keyboard bindings come from GameInput.
            bool rotateHeld = _input.Camera.RotateModifier.IsPressed();
            bool panHeld = _input.Camera.PanModifier.IsPressed();
            // The same delta feeds Look, scaled by lookSensitivity, and PanDelta, in raw pixels;
            // if both modifiers are held, the camera receives both.
            Vector2 mouseDelta = Mouse.current != null ? Mouse.current.delta.ReadValue() : Vector2.zero;

            return new CameraInputState
            {
                Move = _input.Camera.Move.ReadValue<Vector2>(),
                FastMove = Keyboard.current != null && Keyboard.current.leftShiftKey.isPressed,
                ToggleModePressed = _input.Camera.ToggleMode.WasPressedThisFrame(),
                ZoomDelta = ReadZoomStep(),
                PointerScreenPosition = Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero,
                UsesVirtualCursor = false,
                Look = rotateHeld ? mouseDelta * _settings.lookSensitivity : Vector2.zero,
                PanDelta = panHeld ? mouseDelta : Vector2.zero,
                HidePointer = rotateHeld,
            };
        }

        private float ReadZoomStep()
        {
            if (Mouse.current == null)
            {
                return 0f;
            }

            // While this flag is set, the wheel belongs to the path tool and the camera does not
            // zoom.
            if (PathToolController.SuppressCameraZoom)
            {
                return 0f;
            }

            // Shift + wheel never zooms the camera.
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed))
            {
                return 0f;
            }

            float scrollY = Mouse.current.scroll.ReadValue().y;
            if (Mathf.Abs(scrollY) < Mathf.Epsilon)
            {
                return 0f;
            }

            // Normalize to notches first, but tolerate mice that already report one-notch values.
            float notchStep = Mathf.Abs(scrollY) >= NotchScaleThreshold
                ? scrollY / WheelDeltaPerNotch
                : scrollY;
            // For example, a raw 240 is 2 notches and zooms 16 at the default 8 per notch, while a
            // raw -1 stays at -1 notch and zooms -8.
            return notchStep * _settings.zoomStepPerNotch;
        }

        [Serializable]
        public class Settings
        {
            [Tooltip("Rotation per pixel of mouse drag.")]
            public float lookSensitivity = 0.08f;

            [Tooltip("Zoom-distance change per scroll notch.")]
            public float zoomStepPerNotch = 8f;
        }
    }
}
