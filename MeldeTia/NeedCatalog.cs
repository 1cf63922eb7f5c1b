using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// An ordered registry of every NeedDef. Every character tracks the needs in here, so a new need is a
    /// new NeedDef asset appended to this list.
    /// </summary>
    [CreateAssetMenu(fileName = "NeedCatalog", menuName = "MeldeTia/Characters/Need Catalog")]
    public class NeedCatalog : ScriptableObject
    {
        [SerializeField] List<NeedDef> needs = new List<NeedDef>();

        public int Count { get { return needs.Count; } }

        /// <summary>
        /// Out-of-range indices return null instead of throwing.
        /// </summary>
        public NeedDef Get(int i)
        {
            if (i < 0 || i >= needs.Count) return null;
            return needs[i];
        }

        public IReadOnlyList<NeedDef> Needs { get { return needs; } }
    }
}
