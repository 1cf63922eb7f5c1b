using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MeldeTia
{
    /// <summary>
    /// Round hue wheel: a ring whose angle is hue (h in [0,1)). Clicking/dragging
    /// the ring picks its hue and draws a handle marker at that angle. No numbers.
    /// Build() creates the ring + handle children on the passed RectTransform.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ColorWheelControl : MonoBehaviour,
        IPointerDownHandler, IDragHandler
    {
        // ---- public API ---------------------------------------------------

        /// <summary>Raised when the user picks a hue on the ring.</summary>
        public event Action<float> HueChanged;

        // ---- state --------------------------------------------------------

        private RectTransform _rt;
        private RectTransform _handle;
        private float _size;
        private float _hue;
        private static Sprite _ringSprite;

        // ---- wiring -------------------------------------------------------

        private void Init(RectTransform handle, float size)
        {
            _rt = (RectTransform)transform;
            _handle = handle;
            _size = size;
        }

        /// <summary>Move the hue handle to the given hue (0..1). Does not fire
        /// HueChanged unless notify==true.</summary>
        public void SetHue(float hue, bool notify)
        {
            // Mathf.Repeat wraps any input into [0,1), so -0.25 becomes 0.75 and 1.0 becomes 0;
            // PlaceHandle and listeners never see hue outside that range.
            _hue = Mathf.Repeat(hue, 1f);
            PlaceHandle();
            if (notify)
            {
                HueChanged?.Invoke(_hue);
            }
        }

        // ---- pointer events -----------------------------------------------

        public void OnPointerDown(PointerEventData e)
        {
            PickFrom(e);
        }

        public void OnDrag(PointerEventData e)
        {
            PickFrom(e);
        }

        private void PickFrom(PointerEventData e)
        {
            // Handlers can run on a wheel that was never given Init (added by hand rather than via
            // Build), so the transform is fetched lazily here.
            if (_rt == null)
            {
                _rt = (RectTransform)transform;
            }

            Vector2 local;
            // Returns false when the press cannot be projected onto the wheel's plane; the event
            // is then ignored rather than picking a hue from a bogus point.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _rt, e.position, e.pressEventCamera, out local))
            {
                return;
            }
            // Atan2 of (0,0) is defined but arbitrary, so a press within 0.01 units of the pivot
            // leaves the hue unchanged.
            if (local.sqrMagnitude < 0.0001f)
            {
                return;                              // dead centre carries no angle
            }
            // Atan2 gives -PI..PI with 0 along +x, counter-clockwise; dividing by 2PI yields
            // -0.5..0.5, which SetHue wraps, so straight down (-PI/2) becomes hue 0.75.
            float angle = Mathf.Atan2(local.y, local.x);
            SetHue(angle / (2f * Mathf.PI), notify: true);
        }

        private void PlaceHandle()
        {
            if (_handle == null)
            {
                return;
            }
            // Radius assumes the wheel's pivot is its centre, matching the Atan2 origin in
            // PickFrom.
            float half = _size * 0.5f;
            // 0.8 of the half-size is the midpoint of the 0.62..0.97 band used for the ring
            // sprite, e.g. size 200 puts the handle 80 units out.
            float mid = half * 0.8f;                 // middle of the ring band
            float a = _hue * 2f * Mathf.PI;
            _handle.anchoredPosition = new Vector2(
                Mathf.Cos(a) * mid,
                Mathf.Sin(a) * mid);
        }

        // ---- static builder -----------------------------------------------

        /// <summary>Create a ring child of <paramref name="parent"/> sized
        /// <paramref name="size"/> and wire its hue callback.</summary>
        public static ColorWheelControl Build(
            RectTransform parent, float size, Action<float> onHue)
        {
            var go = new GameObject("ColorWheel", typeof(RectTransform), typeof(Image),
                                    typeof(ColorWheelControl), typeof(LayoutElement));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(size, size);

            var le = go.GetComponent<LayoutElement>();
            le.preferredWidth = le.minWidth = size;
            le.preferredHeight = le.minHeight = size;

            var img = go.GetComponent<Image>();
            img.sprite = RingSprite();
            img.raycastTarget = true;

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            var h = handle.GetComponent<RectTransform>();
            h.SetParent(rt, false);
            // Centre anchors make anchoredPosition an offset from the wheel's centre, which
            // PlaceHandle relies on.
            h.anchorMin = h.anchorMax = new Vector2(0.5f, 0.5f);
            h.sizeDelta = new Vector2(9f, 9f);
            var hi = handle.GetComponent<Image>();
            hi.color = Color.white;
            // Off so the handle never swallows the pointer events meant for the ring beneath it.
            hi.raycastTarget = false;

            var cw = go.GetComponent<ColorWheelControl>();
            // No SetHue call here, so the handle sits at the centre until a hue is set or picked.
            cw.Init(h, size);
            if (onHue != null)
            {
                cw.HueChanged += onHue;
            }

            return cw;
        }

        // Lazy, one-time hue ring sprite — created once and
        // reused by every wheel in the scene.
        private static Sprite RingSprite()
        {
            if (_ringSprite == null)
            {
                // A 128 px texture stretched to the wheel size; bilinear filtering hides the
                // scaling.
                Texture2D tex = CreateHueRing(128, 0.62f, 0.97f);
                _ringSprite = Sprite.Create(
                    tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f));
            }
            return _ringSprite;
        }

        // RGBA32 full-saturation hue ring on transparency, with the band
        // between innerFrac and outerFrac of the half-size.
        private static Texture2D CreateHueRing(int size, float innerFrac,
                                               float outerFrac)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "HueRing",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            var px = new Color32[size * size];
            // Centre at (size-1)/2 so pixel centres are symmetric: 63.5 for 128 px, giving outer
            // radius about 61.6 and inner about 39.4.
            float c = (size - 1) * 0.5f;
            float outerR = c * outerFrac, innerR = c * innerFrac;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - c, dy = y - c;
                    float rad = Mathf.Sqrt(dx * dx + dy * dy);
                    int i = y * size + x;
                    // One pixel of slack on each side lets the alpha ramp below reach the edges
                    // instead of being cut off hard.
                    if (rad <= outerR + 1f && rad >= innerR - 1f)
                    {
                        Color ring = Color.HSVToRGB(
                            Mathf.Repeat(Mathf.Atan2(dy, dx) / (2f * Mathf.PI), 1f),
                            1f, 1f);
                        // Alpha is 1 inside the band and falls linearly to 0 over the pixel beyond
                        // each edge, antialiasing both rims.
                        ring.a = Mathf.Clamp01(Mathf.Min(outerR - rad, rad - innerR) + 1f);
                        px[i] = ring;
                    }
                    else px[i] = new Color32(0, 0, 0, 0);
                }
            tex.SetPixels32(px); tex.Apply();
            return tex;
        }
    }
}
