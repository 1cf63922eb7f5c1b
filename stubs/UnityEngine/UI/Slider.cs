// Stand-in for the Unity UI package, written for this project: a value between a minimum and a maximum.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// The value stays clamped to [minValue, maxValue]; a change raises onValueChanged (unless set without
    /// notifying) and moves the fill's and the handle's anchors along x from the left, as the control shows it.
    /// A press or drag sets the value from the pointer's place along the slider's rectangle.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Slider : Selectable, IPointerDownHandler, IDragHandler
    {
        private float _minValue;
        private float _maxValue = 1f;
        private float _value;
        private RectTransform _fillRect;
        private RectTransform _handleRect;

        public enum Direction
        {
            LeftToRight,
        }

        public RectTransform fillRect
        {
            get => _fillRect;
            set { _fillRect = value; UpdateVisuals(); }
        }

        public RectTransform handleRect
        {
            get => _handleRect;
            set { _handleRect = value; UpdateVisuals(); }
        }

        public Direction direction { get; set; } = Direction.LeftToRight;

        public float minValue
        {
            get => _minValue;
            set { _minValue = value; Set(_value, true); }
        }

        public float maxValue
        {
            get => _maxValue;
            set { _maxValue = value; Set(_value, true); }
        }

        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        public void SetValueWithoutNotify(float input) => Set(input, false);

        public void OnPointerDown(PointerEventData eventData) => OnDrag(eventData);

        public void OnDrag(PointerEventData eventData)
        {
            var rect = (RectTransform)transform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            Rect area = rect.Rectangle;
            if (area.width > 0f) value = Mathf.Lerp(_minValue, _maxValue, Mathf.Clamp01((local.x - area.x) / area.width));
        }

        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, _minValue, _maxValue);
            bool changed = clamped != _value;
            _value = clamped;
            UpdateVisuals();
            if (changed && notify) onValueChanged.Invoke(clamped);
        }

        private void UpdateVisuals()
        {
            float t = Mathf.Approximately(_minValue, _maxValue) ? 0f : (_value - _minValue) / (_maxValue - _minValue);
            if (_fillRect != null)
            {
                _fillRect.anchorMin = new Vector2(0f, _fillRect.anchorMin.y);
                _fillRect.anchorMax = new Vector2(t, _fillRect.anchorMax.y);
            }

            if (_handleRect != null)
            {
                _handleRect.anchorMin = new Vector2(t, _handleRect.anchorMin.y);
                _handleRect.anchorMax = new Vector2(t, _handleRect.anchorMax.y);
            }
        }
    }
}
