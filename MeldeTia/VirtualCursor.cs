/*
 * Moves an on-screen cursor image from a directional input vector, keeping a screen-space position
 * and mapping it onto a canvas. Start centres it, each Update integrates the latest SetMoveInput
 * value and clamps to the screen, then ApplyPosition converts the point into the canvas's local
 * space.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MeldeTia
{
    public class VirtualCursor : MonoBehaviour
    {
        [SerializeField] RectTransform cursorRect;
        [SerializeField] Canvas canvas;
        [SerializeField] float cursorSpeed = 900f;

        Vector2 _cursorPosition;
        Vector2 _moveInput;

        public Vector2 ScreenPosition => _cursorPosition;
        public bool IsVisible => cursorRect != null && cursorRect.gameObject.activeSelf;

        private void Start()
        {
            _cursorPosition = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            ApplyPosition();
        }

        private void Update()
        {
            // Unscaled time keeps the cursor moving while the game's time scale is zero.
            _cursorPosition += _moveInput * cursorSpeed * Time.unscaledDeltaTime;
            _cursorPosition.x = Mathf.Clamp(_cursorPosition.x, 0f, Screen.width);
            _cursorPosition.y = Mathf.Clamp(_cursorPosition.y, 0f, Screen.height);
            ApplyPosition();
        }

        public void SetMoveInput(Vector2 input) => _moveInput = input;

        public void SetVisible(bool visible)
        {
            // Calls SetActive only when the state actually changes.
            if (cursorRect != null && cursorRect.gameObject.activeSelf != visible)
            {
                cursorRect.gameObject.SetActive(visible);
            }
        }

        private void ApplyPosition()
        {
            if (canvas == null || cursorRect == null)
            {
                return;
            }

            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvas.transform as RectTransform,
                _cursorPosition,
                canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera,
                out Vector2 localPoint);

            // Assigning anchoredPosition assumes the cursor's anchors sit at the canvas centre,
            // which matches the pivot-relative localPoint.
            cursorRect.anchoredPosition = localPoint;
        }
    }
}
