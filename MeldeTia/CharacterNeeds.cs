using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Per-character need state: a satisfaction value (0..1) for each tracked NeedDef, all drifting DOWN over
    /// time at their decay rate. A need is tracked from the moment it is seeded in Initialize.
    ///
    /// Reusable by AI characters: MostUrgent picks the need to go satisfy, GET/SATISFY read and top it up.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Character Needs")]
    public sealed class CharacterNeeds : MonoBehaviour
    {
        readonly Dictionary<NeedDef, float> _satisfaction = new Dictionary<NeedDef, float>();
        readonly List<NeedDef> _order = new List<NeedDef>();     // stable display order (insertion)
        /// <summary>
        /// Values are written back through the dictionary, so keys are copied first to avoid
        /// modifying it during enumeration.
        /// </summary>
        readonly List<NeedDef> _keys = new List<NeedDef>();      // scratch for iterating while editing dict
        bool _ready;

        public bool Ready { get { return _ready; } }

        public IReadOnlyList<NeedDef> TrackedNeeds { get { return _order; } }

        /// <summary>
        /// Seed every need in the catalog with a random satisfaction in its [startMin,startMax] range.
        /// </summary>
        public void Initialize(NeedCatalog catalog, System.Random rng)
        {
            _satisfaction.Clear();
            _order.Clear();
            if (catalog != null)
            {
                for (int i = 0; i < catalog.Count; i++)
                {
                    NeedDef n = catalog.Get(i);
                    // Null entries and duplicate catalog entries are skipped, so each need is
                    // tracked once.
                    if (n == null || _satisfaction.ContainsKey(n)) continue;
                    // A seeded generator gives repeatable starting values; otherwise Unity's
                    // global random is used.
                    float r = rng != null ? (float)rng.NextDouble() : Random.value;
                    _satisfaction[n] = Mathf.Lerp(n.startMin, n.startMax, r);
                    _order.Add(n);
                }
            }
            // Ready is set even for a null or empty catalog, so callers must also check the count.
            _ready = true;
        }

        void Update()
        {
            if (!_ready || _satisfaction.Count == 0) return;
            float dt = Time.deltaTime;
            _keys.Clear();
            foreach (NeedDef k in _satisfaction.Keys) _keys.Add(k);
            foreach (NeedDef k in _keys)
                _satisfaction[k] = Mathf.Clamp01(_satisfaction[k] - k.decayPerSecond * dt);
        }

        /// <summary>
        /// Untracked or null needs read as fully satisfied (1), so they never look urgent.
        /// </summary>
        public float Get(NeedDef need) { return need != null && _satisfaction.TryGetValue(need, out float v) ? v : 1f; }

        /// <summary>
        /// Untracked needs are ignored; the result is clamped to 0..1, so negative amounts also
        /// work.
        /// </summary>
        public void Satisfy(NeedDef need, float amount)
        {
            if (need != null && _satisfaction.TryGetValue(need, out float v))
                _satisfaction[need] = Mathf.Clamp01(v + amount);
        }

        /// the lowest need currently below its seek threshold, or null
        public NeedDef MostUrgent()
        {
            NeedDef best = null;
            float bestV = float.MaxValue;
            foreach (KeyValuePair<NeedDef, float> kv in _satisfaction)
            {
                // Ties keep the first need found; dictionary enumeration order is not the display
                // order.
                if (kv.Value < kv.Key.seekThreshold && kv.Value < bestV) { bestV = kv.Value; best = kv.Key; }
            }
            return best;
        }
    }
}
