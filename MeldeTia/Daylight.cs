/*
 * Global mutable daylight settings: an intensity and a warm-white color.
 */
using UnityEngine;

namespace MeldeTia
{


    public static class Daylight
    {
        public static float Intensity = 1f;
        public static Color Color = new Color(1f, 0.97f, 0.9f);
    }
}
