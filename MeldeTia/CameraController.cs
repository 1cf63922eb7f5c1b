/*
 * Drives an orbiting camera around a focal point on the XZ plane. External code feeds input
 * through the setters, which hold their values until overwritten, while Pan and AddZoom change the
 * targets at once. Each LateUpdate moves the target focal point, applies look and zoom input in
 * Move mode, eases the current values toward their targets, then places the camera. Only target
 * values are clamped; current values just follow them.
 */
using MeldeTia.GameArea;
using UnityEngine;

namespace MeldeTia
{
    public class CameraController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Camera targetCamera;

        [Header("Mode")]
        [SerializeField] private CameraControlMode controlMode;

        [Header("Movement")]
        [SerializeField] private float moveSpeed = 20f;
        /// <summary>
        /// Applied on top of moveSpeed while fast move is held, before the zoom-based scaling.
        /// </summary>
        [SerializeField] private float fastMoveMultiplier = 2.5f;
        [SerializeField] private float acceleration = 12f;

        [Header("Rotation")]
        [SerializeField] private float yawSpeed = 120f;
        [SerializeField] private float pitchSpeed = 90f;

        /// <summary>
        /// Pitch is in degrees, where a higher value looks more steeply down; both look input and
        /// smoothing respect this range.
        /// </summary>
        [SerializeField] private float minPitch = 25f;
        [SerializeField] private float maxPitch = 75f;

        [Header("Zoom")]
        [SerializeField] private float zoomSpeed = 20f;

        /// <summary>
        /// Zoom is the camera's distance from the focal point in world units.
        /// </summary>
        [SerializeField] private float minZoom = 8f;
        [SerializeField] private float maxZoom = 80f;

        [Header("Pan")]
        [Tooltip("World units moved per pixel of mouse drag, scaled by zoom distance.")]
        [SerializeField] private float panSpeed = 0.0025f;

        [Header("Bounds")]
        [Tooltip("Clamp the camera focal point to the GameAreaSystem (owned land, then the area rectangle) if one exists; otherwise fall back to the manual min/max below (when 'Use Bounds' is on).")]
        [SerializeField] private bool useBounds = true;
        /// <summary>
        /// Only X and Z are used: the Y of each vector bounds world Z. These apply only when no
        /// GameAreaSystem is active.
        /// </summary>
        [SerializeField] private Vector2 minBounds = new Vector2(-100f, -100f);
        [SerializeField] private Vector2 maxBounds = new Vector2(100f, 100f);

        [Header("Smoothing")]
        [SerializeField] private float positionSmoothTime = 0.08f;
        [SerializeField] private float rotationSmoothSpeed = 16f;
        [SerializeField] private float zoomSmoothSpeed = 16f;

        /// <summary>
        /// Each target/current pair works the same way: input writes the target, and SmoothCamera
        /// moves the current value toward it every frame.
        /// </summary>
        private Vector3 _targetFocalPosition;
        private Vector3 _currentFocalPosition;
        /// <summary>
        /// Velocity state owned by Vector3.SmoothDamp, which carries it from one frame to the next.
        /// </summary>
        private Vector3 _positionVelocity;

        private float _targetPitch = 55f;
        private float _currentPitch = 55f;

        /// <summary>
        /// Yaw is never wrapped, so it can grow past 360; LerpAngle still eases along the shortest
        /// arc.
        /// </summary>
        private float _targetYaw;
        private float _currentYaw;

        private float _targetZoom = 35f;
        private float _currentZoom = 35f;

        private Vector2 _moveInput;
        private Vector2 _lookInput;
        private float _zoomInput;
        private bool _fastMove;

        public CameraControlMode ControlMode => controlMode;

        /// <summary>
        /// Unity editor callback that runs when the component is added or reset.
        /// </summary>
        private void Reset()
        {
            targetCamera = Camera.main;
        }

        private void Awake()
        {
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }

            // The focal point starts at this object's position. Current values are copied from the
            // targets so the first frames do not ease in from zero.
            _targetFocalPosition = transform.position;
            _currentFocalPosition = _targetFocalPosition;

            _currentYaw = _targetYaw;
            _currentPitch = _targetPitch;
            _currentZoom = _targetZoom;
        }

        /// <summary>
        /// LateUpdate runs after every Update, so input set in Update is used in the same frame.
        /// Move input is applied in both modes, while look and zoom input apply only in Move mode.
        /// </summary>
        private void LateUpdate()
        {
            MoveFocalPoint();

            if (controlMode == CameraControlMode.Move)
            {
                RotateAndTilt();
                Zoom();
            }

            SmoothCamera();
            ApplyCameraTransform();
        }

        public void SetMoveInput(Vector2 input)
        {
            _moveInput = input;
        }

        public void SetLookInput(Vector2 input)
        {
            _lookInput = input;
        }

        public void SetZoomInput(float input)
        {
            _zoomInput = input;
        }

        public void SetFastMove(bool value)
        {
            _fastMove = value;
        }

        public void ToggleMode()
        {
            controlMode = controlMode == CameraControlMode.Move ? CameraControlMode.Cursor : CameraControlMode.Move;
        }

        public void SetMode(CameraControlMode mode)
        {
            controlMode = mode;
        }

        private void MoveFocalPoint()
        {
            Vector3 forward = Quaternion.Euler(0f, _targetYaw, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, _targetYaw, 0f) * Vector3.right;

            Vector3 desiredMove =
                right * _moveInput.x +
                forward * _moveInput.y;

            // Only vectors longer than one are normalized, so a diagonal like (1,1) is not about
            // 1.41 times faster, yet partial analog input keeps its smaller magnitude.
            if (desiredMove.sqrMagnitude > 1f)
            {
                desiredMove.Normalize();
            }

            float speed = moveSpeed;

            if (_fastMove)
            {
                speed *= fastMoveMultiplier;
            }

            // When zoomed in close, move slower for precision. When zoomed out, move faster.
            float zoomNormalized = Mathf.InverseLerp(minZoom, maxZoom, _targetZoom);
            // At the default zoom of 35 within 8 to 80, InverseLerp gives 0.375 and the factor is
            // 1.05, so a base speed of 20 becomes 21 units per second, or 52.5 with fast move.
            speed *= Mathf.Lerp(0.6f, 1.8f, zoomNormalized);

            _targetFocalPosition += desiredMove * speed * Time.deltaTime;

            ClampToBounds();
        }

        public void Pan(Vector2 screenDelta)
        {
            if (screenDelta.sqrMagnitude < Mathf.Epsilon)
            {
                return;
            }

            Vector3 forward = Quaternion.Euler(0f, _targetYaw, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, _targetYaw, 0f) * Vector3.right;

            // Dragging the mouse right moves the world with it (so the focal point moves left),
            // matching how map/strategy games feel.
            Vector3 panMove =
                right * -screenDelta.x +
                forward * -screenDelta.y;

            // Scaling by zoom keeps drag speed steady on screen: at zoom 35 each pixel moves
            // 0.0875 units, so a 100 pixel drag moves 8.75 units.
            panMove *= panSpeed * _targetZoom;

            _targetFocalPosition += panMove;

            ClampToBounds();
        }

        /// <summary>
        /// Called after every change to the target focal point. Owned-land bounds come first, then
        /// the area rectangle; the manual bounds and the useBounds flag matter only when no area is
        /// active. Y is never clamped.
        /// </summary>
        private void ClampToBounds()
        {
            GameAreaSystem area = GameAreaSystem.Active;

            if (area != null)
            {
                if (area.TryGetOwnedBounds(
                    out float minX,
                    out float minZ,
                    out float maxX,
                    out float maxZ))
                {
                    _targetFocalPosition.x = Mathf.Clamp(
                        _targetFocalPosition.x,
                        minX,
                        maxX);

                    _targetFocalPosition.z = Mathf.Clamp(
                        _targetFocalPosition.z,
                        minZ,
                        maxZ);
                }
                else
                {
                    _targetFocalPosition.x = Mathf.Clamp(
                        _targetFocalPosition.x,
                        area.MinX,
                        area.MaxX);

                    _targetFocalPosition.z = Mathf.Clamp(
                        _targetFocalPosition.z,
                        area.MinZ,
                        area.MaxZ);
                }

                return;
            }

            if (!useBounds)
            {
                return;
            }

            _targetFocalPosition.x = Mathf.Clamp(
                _targetFocalPosition.x,
                minBounds.x,
                maxBounds.x);

            _targetFocalPosition.z = Mathf.Clamp(
                _targetFocalPosition.z,
                minBounds.y,
                maxBounds.y);
        }

        private void RotateAndTilt()
        {
            _targetYaw += _lookInput.x * yawSpeed * Time.deltaTime;

            // Positive vertical look lowers pitch, which gives a flatter view.
            _targetPitch -= _lookInput.y * pitchSpeed * Time.deltaTime;
            _targetPitch = Mathf.Clamp(_targetPitch, minPitch, maxPitch);
        }

        private void Zoom()
        {
            _targetZoom -= _zoomInput * zoomSpeed * Time.deltaTime;
            _targetZoom = Mathf.Clamp(_targetZoom, minZoom, maxZoom);
        }

        /// <summary>
        /// Unlike Zoom, this takes a ready-made delta with no speed or frame-time scaling and works
        /// in any mode. A positive delta moves the camera closer.
        /// </summary>
        public void AddZoom(float zoomDelta)
        {
            _targetZoom -= zoomDelta;
            _targetZoom = Mathf.Clamp(_targetZoom, minZoom, maxZoom);
        }

        private void SmoothCamera()
        {
            _currentFocalPosition = Vector3.SmoothDamp(
                _currentFocalPosition,
                _targetFocalPosition,
                ref _positionVelocity,
                positionSmoothTime);

            // Lerp with t equal to deltaTime times speed closes about 27 percent of the remaining
            // gap per frame at 60 fps and speed 16; a t above 1 clamps to 1 and snaps.
            _currentYaw = Mathf.LerpAngle(
                _currentYaw,
                _targetYaw,
                Time.deltaTime * rotationSmoothSpeed);

            _currentPitch = Mathf.Lerp(
                _currentPitch,
                _targetPitch,
                Time.deltaTime * rotationSmoothSpeed);

            _currentZoom = Mathf.Lerp(
                _currentZoom,
                _targetZoom,
                Time.deltaTime * zoomSmoothSpeed);
        }

        private void ApplyCameraTransform()
        {
            Quaternion rotation = Quaternion.Euler(_currentPitch, _currentYaw, 0f);
            // The offset sits behind the focal point along the view. At pitch 55 and zoom 35, the
            // camera is about 28.7 units above the focal point and 20.1 units back horizontally.
            Vector3 offset = rotation * new Vector3(0f, 0f, -_currentZoom);

            targetCamera.transform.position = _currentFocalPosition + offset;
            targetCamera.transform.rotation = rotation;
        }
    }
}
