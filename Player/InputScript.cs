using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeTia.Player
{
    /// <summary>
    /// Plays an input script, one command a line, on the stand-in's devices:
    /// frames N | mouse X Y | press B | release B (left, right, middle) | scroll N |
    /// key down K | key up K | key tap K (K the control name without "Key": g, leftShift, digit1, escape) |
    /// click NAME (the Button of the UI object so named, e.g. Btn_Wall; the name may hold spaces) |
    /// drag NAME X Y (presses and drags the UI object so named, or a path such as Opt_Sat/Slider, at X, Y from 0
    /// to 1 from its bottom left).
    /// Blank lines and lines starting with # are skipped.
    /// </summary>
    internal static class InputScript
    {
        public static void Play(TextReader reader)
        {
            string line;
            int number = 0;
            while ((line = reader.ReadLine()) != null)
            {
                number++;
                string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#")) continue;
                if (!Run(words)) Console.Error.WriteLine("input line " + number + ": cannot read '" + line.Trim() + "'");
            }
        }

        private static bool Run(string[] w)
        {
            switch (w[0])
            {
                case "frames" when w.Length == 2 && int.TryParse(w[1], out int frames):
                    GameHost.RunFrames(frames);
                    return true;
                case "mouse" when w.Length == 3:
                    Mouse.current.MoveTo(new Vector2(Number(w[1]), Number(w[2])));
                    return true;
                case "press" when w.Length == 2:
                case "release" when w.Length == 2:
                    Mouse.current.SetButton(w[1], w[0] == "press");
                    return true;
                case "scroll" when w.Length == 2:
                    Mouse.current.Scroll(Number(w[1]));
                    return true;
                case "key" when w.Length == 3 && w[1] == "tap":
                    Keyboard.current.SetKey(w[2], true);
                    GameHost.RunFrames(1);
                    Keyboard.current.SetKey(w[2], false);
                    return true;
                case "key" when w.Length == 3 && (w[1] == "down" || w[1] == "up"):
                    Keyboard.current.SetKey(w[2], w[1] == "down");
                    return true;
                case "click" when w.Length >= 2:
                    GameHost.Click(string.Join(" ", w, 1, w.Length - 1));
                    return true;
                case "drag" when w.Length >= 4:
                    GameHost.Drag(string.Join(" ", w, 1, w.Length - 3), Number(w[w.Length - 2]), Number(w[w.Length - 1]));
                    return true;
                default:
                    return false;
            }
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
