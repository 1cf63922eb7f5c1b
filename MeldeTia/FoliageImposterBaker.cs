using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MeldeTia
{
    /// <summary>
    /// Bakes each foliage type once into a billboard picture for the far belt: one instance is built,
    /// measured by its renderers' bounds, drawn side-on into a texture as tall as the resolution and as
    /// wide as the model, then destroyed. Results are kept per type until invalidated.
    /// </summary>
    public sealed class FoliageImposterBaker : IDisposable
    {
        /// <summary>
        /// A baked billboard: the picture and the model's size at scale 1, from the ground up.
        /// </summary>
        public struct Imposter
        {
            public bool Valid;
            public Texture Texture;
            public float WorldHeight;
            public float WorldHalfWidth;
        }

        private readonly int _resolution;
        private readonly Dictionary<FoliageDef, Imposter> _baked = new Dictionary<FoliageDef, Imposter>();
        private readonly CommandBuffer _cmd = new CommandBuffer { name = "Foliage Imposter Bake" };

        public FoliageImposterBaker(int resolution)
        {
            _resolution = Mathf.Max(8, resolution);
        }

        public Imposter Get(FoliageDef def, Func<GameObject> factory)
        {
            if (def == null) return default;
            if (_baked.TryGetValue(def, out Imposter cached)) return cached;

            GameObject model = factory != null ? factory() : null;
            Imposter imposter = model != null ? Bake(model) : default;
            if (model != null) Object.DestroyImmediate(model);
            if (imposter.Valid) _baked[def] = imposter;
            return imposter;
        }

        private Imposter Bake(GameObject model)
        {
            Transform root = model.transform;
            Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return default;
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);

            // Measured from the pivot, which stands on the ground.
            float height = bounds.center.y + bounds.extents.y - root.position.y;
            float halfWidth = Mathf.Max(bounds.extents.x, bounds.extents.z);
            if (height <= 0.001f || halfWidth <= 0.001f) return default;

            int width = Mathf.Clamp(Mathf.RoundToInt(_resolution * 2f * halfWidth / height), 1, _resolution * 4);
            var texture = new RenderTexture(width, _resolution, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = model.name + " (imposter)",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave,
            };
            texture.Create();

            // Side-on from -Z, framing the model from its base to its top and across its width.
            Vector3 centre = new Vector3(bounds.center.x, root.position.y + height * 0.5f, bounds.center.z);
            Vector3 eye = centre - Vector3.forward * (bounds.extents.z + 10f);
            Matrix4x4 view = Matrix4x4.TRS(eye, Quaternion.identity, new Vector3(1f, 1f, -1f)).inverse;
            Matrix4x4 projection = GL.GetGPUProjectionMatrix(
                Matrix4x4.Ortho(-halfWidth, halfWidth, -height * 0.5f, height * 0.5f, 0.1f, 20f + 2f * bounds.extents.z), true);

            _cmd.Clear();
            _cmd.SetRenderTarget(texture);
            _cmd.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, 0f));
            _cmd.SetViewProjectionMatrices(view, projection);
            foreach (Renderer r in renderers)
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                Material[] materials = r.sharedMaterials;
                for (int s = 0; s < filter.sharedMesh.subMeshCount && s < materials.Length; s++)
                    _cmd.DrawMesh(filter.sharedMesh, r.transform.localToWorldMatrix, materials[s], s, 0, null);
            }

            Graphics.ExecuteCommandBuffer(_cmd);
            return new Imposter { Valid = true, Texture = texture, WorldHeight = height, WorldHalfWidth = halfWidth };
        }

        /// <summary>Drops a type's picture, so the next Get bakes it again.</summary>
        public void Invalidate(FoliageDef def)
        {
            if (def == null || !_baked.TryGetValue(def, out Imposter imposter)) return;
            Release(imposter);
            _baked.Remove(def);
        }

        public void Dispose()
        {
            foreach (Imposter imposter in _baked.Values) Release(imposter);
            _baked.Clear();
            _cmd.Dispose();
        }

        private static void Release(Imposter imposter)
        {
            if (imposter.Texture is RenderTexture rt)
            {
                rt.Release();
                Object.Destroy(rt);
            }
        }
    }
}
