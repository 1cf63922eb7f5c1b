using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// An ordered registry of every SurfaceStyleDef. Painted surfaces store the list position, and saves store the id
    /// beside it, so a reordered catalog still loads.
    /// </summary>
    [CreateAssetMenu(fileName = "SurfaceStyleCatalog", menuName = "MeldeTia/Building/Surface Style Catalog")]
    public class SurfaceStyleCatalog : ScriptableObject
    {
        [SerializeField] List<SurfaceStyleDef> styles = new List<SurfaceStyleDef>();

        public int Count { get { return styles.Count; } }

        /// <summary>
        /// Out-of-range indices return null instead of throwing.
        /// </summary>
        public SurfaceStyleDef Get(int i)
        {
            if (i < 0 || i >= styles.Count) return null;
            return styles[i];
        }

        public string GetId(int i)
        {
            SurfaceStyleDef def = Get(i);
            return def != null ? def.id : null;
        }

        /// <summary>
        /// -1 for an unknown or empty id.
        /// </summary>
        public int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < styles.Count; i++)
            {
                if (styles[i] != null && styles[i].id == id) return i;
            }

            return -1;
        }
    }
}
