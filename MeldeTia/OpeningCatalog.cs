using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// An ordered registry of every OpeningDef. Openings store the list position, and saves store the id
    /// beside it, so a reordered catalog still loads.
    /// </summary>
    [CreateAssetMenu(fileName = "OpeningCatalog", menuName = "MeldeTia/Building/Opening Catalog")]
    public class OpeningCatalog : ScriptableObject
    {
        [SerializeField] List<OpeningDef> openings = new List<OpeningDef>();

        public int Count { get { return openings.Count; } }

        /// <summary>
        /// Out-of-range indices return null instead of throwing.
        /// </summary>
        public OpeningDef Get(int i)
        {
            if (i < 0 || i >= openings.Count) return null;
            return openings[i];
        }

        public string GetId(int i)
        {
            OpeningDef def = Get(i);
            return def != null ? def.id : null;
        }

        /// <summary>
        /// -1 for an unknown or empty id.
        /// </summary>
        public int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < openings.Count; i++)
            {
                if (openings[i] != null && openings[i].id == id) return i;
            }

            return -1;
        }
    }
}
