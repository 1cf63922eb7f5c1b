using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// An ordered registry of every PlaceableObjectDef. Placed items store the list position, and saves
    /// store the id beside it, so a reordered catalog still loads.
    /// </summary>
    [CreateAssetMenu(fileName = "PlaceableObjectCatalog", menuName = "MeldeTia/Building/Placeable Object Catalog")]
    public class PlaceableObjectCatalog : ScriptableObject
    {
        [SerializeField] List<PlaceableObjectDef> objects = new List<PlaceableObjectDef>();

        public int Count { get { return objects.Count; } }

        /// <summary>
        /// Out-of-range indices return null instead of throwing.
        /// </summary>
        public PlaceableObjectDef Get(int i)
        {
            if (i < 0 || i >= objects.Count) return null;
            return objects[i];
        }

        public string GetId(int i)
        {
            PlaceableObjectDef def = Get(i);
            return def != null ? def.id : null;
        }

        /// <summary>
        /// -1 for an unknown or empty id.
        /// </summary>
        public int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] != null && objects[i].id == id) return i;
            }

            return -1;
        }
    }
}
