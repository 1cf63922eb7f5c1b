using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Retired per-cell floor paint renderer. It disables itself and its mesh renderer on Awake.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class FloorPaintRenderer : MonoBehaviour
    {
        private void Awake()
        {
            // Disabled, not deleted. Clear the mesh so a stale bake can't linger.
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                meshRenderer.enabled = false;
            }

            MeshFilter meshFilter = GetComponent<MeshFilter>();
            if (meshFilter != null && meshFilter.sharedMesh != null)
            {
                // The shared mesh is cleared in place, so any other filter using the same asset
                // also loses its geometry.
                meshFilter.sharedMesh.Clear();
            }

            // The component disables itself as well, so it gets no further update callbacks.
            enabled = false;
        }

        /// <summary>Kept so existing call sites still compile; does nothing while this renderer is retired.</summary>
        public void MarkDirty() { }
    }
}
