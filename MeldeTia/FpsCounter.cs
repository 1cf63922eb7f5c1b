using TMPro;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Draws the current frame rate into a TMP label, smoothed so the readout is
    /// legible (raw 1/deltaTime would just jitter).
    /// </summary>
    public sealed class FpsCounter : MonoBehaviour
    {
        [Tooltip("TMP text element the FPS value is written to.")]
        [SerializeField] private TMP_Text _text;

        private float _smoothedFps;

        private void Reset()
        {
            _text = GetComponent<TMP_Text>();
        }

        private void Update()
        {
            if (_text == null)
            {
                return;
            }

            // The floor on deltaTime avoids dividing by zero, capping the instant rate at 100000.
            float instantFps = 1f / Mathf.Max(Time.unscaledDeltaTime, 0.00001f);
            // Unscaled time, so the readout stays live even when Time.timeScale is 0
            // (e.g. while a pause or modal view is up). Light smoothing keeps it legible.
            _smoothedFps = _smoothedFps <= 0f
                ? instantFps
                : Mathf.Lerp(_smoothedFps, instantFps, 0.1f);

            _text.text = $"{_smoothedFps:0} FPS";
        }
    }
}
