using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// All live interactables, for need-seeking AIs to find. Self-populating (an Interactable registers on
    /// enable), so it also catches interactables created at runtime.
    /// </summary>
    public static class InteractableRegistry
    {
        static readonly List<Interactable> _all = new List<Interactable>();

        public static IReadOnlyList<Interactable> All { get { return _all; } }

        public static void Register(Interactable interactable)
        {
            // Duplicates are refused so repeated enables cannot add an object twice.
            if (interactable != null && !_all.Contains(interactable)) _all.Add(interactable);
        }

        public static void Unregister(Interactable interactable)
        {
            _all.Remove(interactable);
        }

        /// the nearest interactable that satisfies the need, or null if none exist
        public static Interactable FindNearest(NeedDef need, Vector3 from)
        {
            Interactable best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < _all.Count; i++)
            {
                Interactable it = _all[i];
                if (it == null || !it.Satisfies(need)) continue;
                Vector3 p = it.UsePosition;
                // Distance is measured on the horizontal plane only, so height and level
                // differences are ignored.
                float dx = p.x - from.x, dz = p.z - from.z;
                // Squared distance is enough for comparison and avoids a square root.
                float d = dx * dx + dz * dz;
                if (d < bestSq) { bestSq = d; best = it; }
            }
            return best;
        }
    }
}
