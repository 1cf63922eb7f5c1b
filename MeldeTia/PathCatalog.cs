using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// An ordered registry of every PathType. Segments store the list position, and saves store the id
    /// beside it, so a reordered catalog still loads.
    /// </summary>
    [CreateAssetMenu(fileName = "PathCatalog", menuName = "MeldeTia/Paths/Path Catalog")]
    public class PathCatalog : ScriptableObject
    {
        [SerializeField] List<PathType> types = new List<PathType>();

        public int Count { get { return types.Count; } }

        /// <summary>
        /// Out-of-range indices return null instead of throwing.
        /// </summary>
        public PathType Get(int i)
        {
            if (i < 0 || i >= types.Count) return null;
            return types[i];
        }

        public string GetId(int i)
        {
            PathType type = Get(i);
            return type != null ? type.id : null;
        }

        /// <summary>
        /// -1 for an unknown or empty id.
        /// </summary>
        public int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < types.Count; i++)
            {
                if (types[i] != null && types[i].id == id) return i;
            }

            return -1;
        }
    }
}
