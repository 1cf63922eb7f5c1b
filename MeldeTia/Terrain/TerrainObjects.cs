using UnityEngine;

namespace MeldeTia.Terrain
{
    internal static class TerrainObjects
    {
        /// <summary>Destroy that works in edit mode too.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying) Object.Destroy(obj);
            else Object.DestroyImmediate(obj);
        }
    }
}
