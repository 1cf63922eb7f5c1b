using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Packs the catalog's per-layer albedo and normal-map into two Texture2DArrays (one slice per
    /// layer) so the terrain shader can sample any layer with a runtime index. Inactive (null) layers
    /// bind the white texture so array indexing stays aligned 1:1 with the catalog's per-layer bindings.
    /// </summary>
    public class TerrainLayerArrays
    {
        private static readonly int AlbedoArrayId = Shader.PropertyToID("_AlbedoArray");
        private static readonly int NormalArrayId = Shader.PropertyToID("_NormalArray");

        private Texture2DArray _albedo;
        private Texture2DArray _normal;
        private int _builtSignature;

        public bool IsBuilt => _albedo != null;
        public Texture2DArray Albedo => _albedo;
        public Texture2DArray Normal => _normal;

        /// <summary>True when the built arrays don't match the catalog's current layers/resolution.</summary>
        public bool NeedsRebuild(TerrainLayerCatalog catalog)
        {
            // No active layers means there is nothing to build, so this reports false even when
            // stale arrays are still held; Build handles that case by disposing them.
            if ((catalog != null ? catalog.ActiveCount : 0) <= 0) return false;
            return _albedo == null || Signature(catalog) != _builtSignature;
        }

        /// <summary>Cheap identity fingerprint of the layer set + array resolution (detects asset edits).</summary>
        private static int Signature(TerrainLayerCatalog catalog)
        {
            int count = catalog.ActiveCount;
            // The hash mixes the layer count, the clamped resolution and every layer's texture
            // instance IDs, so swapping a texture asset or changing the resolution changes it.
            // Distinct sets can still collide, which only means a rebuild is missed.
            int sig = count * 397 ^ ClampResolution(catalog.arrayResolution);
            for (int i = 0; i < count; i++)
            {
                TerrainLayer layer = catalog.GetActive(i);
                int albedoId = layer != null && layer.albedo != null ? layer.albedo.GetInstanceID() : 0;
                int normalId = layer != null && layer.normalMap != null ? layer.normalMap.GetInstanceID() : 0;
                // unchecked lets the multiply-add wrap silently if a checked build context is ever
                // used.
                sig = unchecked(sig * 31 + albedoId);
                sig = unchecked(sig * 31 + normalId);
            }
            return sig;
        }

        /// <summary>
        /// (Re)builds both arrays from the catalog and binds them to the material. Call after the layer
        /// set or resolution changes. The textures rarely change, so this is a rebuild-on-demand op,
        /// not per-frame work.
        /// </summary>
        public void Build(Material material, TerrainLayerCatalog catalog)
        {
            int count = catalog != null ? catalog.ActiveCount : 0;
            if (count <= 0)
            {
                Dispose();
                if (material != null)
                {
                    material.SetTexture(AlbedoArrayId, null);
                    material.SetTexture(NormalArrayId, null);
                }
                return;
            }

            int res = ClampResolution(catalog.arrayResolution);

            // Albedo is stored sRGB; normal maps as linear.
            Texture2DArray albedo = BuildArray(catalog, res, count, sRGB: true, albedo: true, name: "TerrainAlbedoArray");
            Texture2DArray normal = BuildArray(catalog, res, count, sRGB: false, albedo: false, name: "TerrainNormalArray");

            // The signature is taken only after a successful build; Dispose zeroes it, which
            // together with the null albedo check forces NeedsRebuild to report true.
            Dispose();
            _albedo = albedo;
            _normal = normal;
            _builtSignature = Signature(catalog);

            if (material != null)
            {
                material.SetTexture(AlbedoArrayId, _albedo);
                material.SetTexture(NormalArrayId, _normal);
            }
        }

        public void Dispose()
        {
            ReleaseArray(ref _albedo);
            ReleaseArray(ref _normal);
            _builtSignature = 0;
        }

        private static Texture2DArray BuildArray(TerrainLayerCatalog catalog, int res, int count, bool sRGB, bool albedo, string name)
        {
            // linear is the inverse of sRGB so that albedo texels are decoded as gamma colour
            // while normal data stays raw.
            Texture2DArray array = new Texture2DArray(res, res, count, TextureFormat.RGBA32, mipChain: true, linear: !sRGB)
            {
                name = name,
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 4,
                hideFlags = HideFlags.DontSave
            };

            // The blit goes through a render texture so that any source size or format is
            // resampled to res×res before being read back into a uniform RGBA32 slice.
            RenderTexture rt = new RenderTexture(res, res, 0, RenderTextureFormat.ARGB32,
                sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear)
            {
                hideFlags = HideFlags.DontSave
            };
            rt.Create();

            Texture2D readback = new Texture2D(res, res, TextureFormat.RGBA32, mipChain: false, linear: !sRGB)
            {
                hideFlags = HideFlags.DontSave
            };

            // RenderTexture.active is changed inside the loop, so it is saved here and restored
            // afterwards to leave the caller's render target untouched.
            RenderTexture previous = RenderTexture.active;
            for (int i = 0; i < count; i++)
            {
                TerrainLayer layer = catalog.GetActive(i);
                Texture source = albedo
                    ? (layer != null && layer.albedo != null ? layer.albedo : Texture2D.whiteTexture)
                    : (layer != null && layer.normalMap != null ? layer.normalMap : Texture2D.whiteTexture);

                Graphics.Blit(source, rt);
                RenderTexture.active = rt;
                // Mips are not generated per slice here; the single Apply after the loop builds
                // the whole array's mip chain at once.
                readback.ReadPixels(new Rect(0f, 0f, res, res), 0, 0, recalculateMipMaps: false);

                // The readback and the array are both RGBA32 at res×res, so the raw bytes of slice
                // 0 line up exactly with array slice i.
                array.SetPixelData(readback.GetRawTextureData<byte>(), mipLevel: 0, i, 0);
            }
            RenderTexture.active = previous;

            array.Apply(updateMipmaps: true, makeNoLongerReadable: false);

            // The scratch render texture and readback texture are freed here; only the returned
            // array outlives this call.
            rt.Release();
            TerrainObjects.Destroy(rt);
            TerrainObjects.Destroy(readback);
            return array;
        }

        private static void ReleaseArray(ref Texture2DArray array)
        {
            if (array == null) return;
            TerrainObjects.Destroy(array);
            array = null;
        }

        private static int ClampResolution(int res)
        {
            // The value is snapped to the nearest power of two, then clamped, so 1000 becomes 1024
            // and 5000 becomes 2048.
            return Mathf.Clamp(Mathf.ClosestPowerOfTwo(res), 64, 2048);
        }
    }
}
