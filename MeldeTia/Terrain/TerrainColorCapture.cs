using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Captures the terrain's ground colour into a fixed-size render target
    /// that follows the camera, and publishes it as global shader state.
    /// </summary>
    public class TerrainColorCapture
    {
        // Per-draw chunk bindings, set through a MaterialPropertyBlock.
        static readonly int HeightMapId = Shader.PropertyToID("_HeightMap");
        static readonly int NormalMapId = Shader.PropertyToID("_NormalMap");
        static readonly int PaintMapId = Shader.PropertyToID("_PaintMap");
        static readonly int ChunkOriginId = Shader.PropertyToID("_ChunkOrigin");
        static readonly int ChunkSizeId = Shader.PropertyToID("_ChunkSize");
        static readonly int TexelUVId = Shader.PropertyToID("_TexelUV");
        static readonly int MaxHeightId = Shader.PropertyToID("_MaxHeight");

        static readonly int AlbedoArrayId = Shader.PropertyToID("_AlbedoArray");
        static readonly int NormalArrayId = Shader.PropertyToID("_NormalArray");

        static readonly int GroundTexId = Shader.PropertyToID("_GroundColorTex");
        static readonly int GroundVpId = Shader.PropertyToID("_GroundColorVP");
        static readonly int GroundParamsId = Shader.PropertyToID("_GroundColorParams");

        readonly TerrainConfig _config;
        readonly Material _material;
        readonly Mesh _template;
        readonly RenderTexture _rt;
        readonly Texture2D _emptyPaint;

        readonly float _size;
        readonly float _texelUV;
        readonly float _redrawThreshold;

        // Recorded once and replayed every refresh, instead of re-allocating a
        // command buffer each time the camera crosses the threshold.
        readonly CommandBuffer _cmd = new CommandBuffer { name = "Terrain Colour Capture" };
        readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        Vector2 _center;
        bool _captured;
        bool _dirty;

        public bool Ready => _material != null && _rt != null;
        public RenderTexture Texture => _rt;

        public string Status
        {
            get
            {
                if (_material == null) return "no 'MeldeTia/TerrainAlbedo' shader";
                if (_rt == null) return "no render texture";
                return _captured
                    ? $"active — {_rt.width}px over {_size:0} m"
                    : "waiting for first capture";
            }
        }

        public TerrainColorCapture(TerrainConfig config, Shader captureShader, int resolution, float worldSize)
        {
            _config = config;
            // The capture span never drops below 16 m, so the threshold and the ortho extents stay
            // non-zero.
            _size = Mathf.Max(16f, worldSize);

            // UV step of one grid cell of the node template mesh.
            _texelUV = 1f / (config.nodeResolution - 1);

            // Re-capture when the camera has moved ~2% of the capture span,
            // clamped to between 2 and 32 metres.
            _redrawThreshold = Mathf.Clamp(_size * 0.02f, 2f, 32f);

            if (captureShader != null)
            {
                _material = new Material(captureShader)
                {
                    name = "TerrainAlbedo (runtime)",
                    hideFlags = HideFlags.DontSave
                };
            }

            _template = ChunkMeshFactory.BuildNodeTemplate(config);

            // The size is snapped to a power of two and then held between 256 and 4096; a request
            // of 3000 becomes 2048, and 100 becomes 256.
            resolution = Mathf.Clamp(Mathf.ClosestPowerOfTwo(resolution), 256, 4096);
            _rt = new RenderTexture(resolution, resolution, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                name = "TerrainGroundColor",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                useMipMap = false,
                hideFlags = HideFlags.DontSave
            };
            _rt.Create();

            // Chunks without paint are bound to a 1x1 opaque-black texel instead.
            _emptyPaint = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false, linear: true)
            {
                name = "CapturePaint (empty)",
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.DontSave
            };
            _emptyPaint.SetPixel(0, 0, new Color(0f, 0f, 0f, 1f));
            _emptyPaint.Apply();
        }

        /// <summary>Mark the capture stale without waiting for the camera to move.</summary>
        public void Invalidate() => _dirty = true;

        /// <summary>
        /// Draw every node's mesh with the albedo material into the render
        /// target, then publish the capture as global shader state.
        ///
        /// <paramref name="arrays"/> supplies the 2D-array layer textures; when it
        /// is null or a texture is missing, null is bound instead.
        /// </summary>
        public void Capture(
            Vector3 cameraPosition,
            IReadOnlyList<TerrainChunk> nodes,
            TerrainLayerCatalog catalog,
            TerrainLayerArrays arrays)
        {
            // Without the material or target nothing is drawn, yet the params are still reset
            // every call.
            if (!Ready)
            {
                // Still publish an absent state rather than leaving a stale binding.
                Shader.SetGlobalVector(GroundParamsId, Vector4.zero);
                return;
            }

            Vector2 focus = new Vector2(cameraPosition.x, cameraPosition.z);

            // Skip until the camera has moved past the redraw threshold;
            // `Invalidate()` forces a recapture at once.
            if (_captured && !_dirty && Vector2.Distance(focus, _center) < _redrawThreshold)
            {
                return;
            }
            // A forced refresh clears the flag before drawing, so one Invalidate call causes
            // exactly one recapture.
            _dirty = false;

            _captured = true;
            _center = focus;

            float half = _size * 0.5f;
            Vector2 origin = focus - new Vector2(half, half);
            float maxX = origin.x + _size;
            float maxZ = origin.y + _size;

            TerrainSurface.Bind(_material, catalog);

            _material.SetTexture(AlbedoArrayId, arrays != null && arrays.Albedo != null ? arrays.Albedo : null);
            _material.SetTexture(NormalArrayId, arrays != null && arrays.Normal != null ? arrays.Normal : null);

            // Orthographic view straight down from above the highest terrain;
            // the -1 Z scale gives the view matrix camera-space handedness.
            Vector3 eye = new Vector3(focus.x, _config.maxHeight + 100f, focus.y);
            Quaternion rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
            Matrix4x4 view = Matrix4x4.TRS(eye, rotation, new Vector3(1f, 1f, -1f)).inverse;

            // The flag asks for a render-texture projection, which keeps the capture's Y
            // orientation consistent with the matrix published below on platforms that flip render
            // targets.
            Matrix4x4 projection = GL.GetGPUProjectionMatrix(
                Matrix4x4.Ortho(-half, half, -half, half, 0.1f, _config.maxHeight + 200f), true);

            _cmd.Clear();
            _cmd.SetRenderTarget(_rt);
            // Depth is cleared as well, and the flat ground tint fills any area that no chunk
            // covers.
            _cmd.ClearRenderTarget(true, true, new Color(0.18f, 0.22f, 0.13f, 1f));

            _cmd.SetViewProjectionMatrices(view, projection);

            for (int i = 0; i < nodes.Count; i++)
            {
                TerrainChunk node = nodes[i];
                // Chunks whose height data is not built yet are skipped, and the clear colour
                // shows through where they would be.
                if (node.HeightTexture == null)
                {
                    continue;
                }

                float x0 = node.WorldOrigin.x;
                float z0 = node.WorldOrigin.z;
                // This is a loose overlap test against the capture square, so a chunk that only
                // touches an edge is still drawn.
                if (x0 + node.Size < origin.x || x0 > maxX || z0 + node.Size < origin.y || z0 > maxZ)
                {
                    continue;
                }

                _mpb.SetTexture(HeightMapId, node.HeightTexture);
                _mpb.SetTexture(NormalMapId, node.NormalTexture);
                _mpb.SetTexture(PaintMapId, node.PaintTexture != null ? node.PaintTexture : _emptyPaint);
                _mpb.SetVector(ChunkOriginId, new Vector4(x0, z0, 0f, 0f));
                _mpb.SetFloat(ChunkSizeId, node.Size);
                _mpb.SetFloat(TexelUVId, _texelUV);
                _mpb.SetFloat(MaxHeightId, _config.maxHeight);

                // Every chunk reuses one template mesh drawn at identity, and the shader places it
                // through the chunk origin, size and height map.
                _cmd.DrawMesh(_template, Matrix4x4.identity, _material, 0, 0, _mpb);
            }

            Graphics.ExecuteCommandBuffer(_cmd);

            Shader.SetGlobalTexture(GroundTexId, _rt);
            // The published matrix is the GPU-adjusted projection times view, so samplers map
            // world positions into this texture's clip space with the same convention used to draw
            // it.
            Shader.SetGlobalMatrix(GroundVpId, projection * view);

            // A w of 1 tells samplers the capture is live. Zero, set on not-ready and on Dispose,
            // marks it absent.
            Shader.SetGlobalVector(GroundParamsId, new Vector4(0f, 0f, 0f, 1f));
        }

        public void Dispose()
        {
            // The absent state is published before the textures are destroyed, so shaders stop
            // sampling a released target.
            Shader.SetGlobalVector(GroundParamsId, Vector4.zero);

            _cmd.Dispose();
            if (_rt != null) { _rt.Release(); TerrainObjects.Destroy(_rt); }
            if (_material != null) TerrainObjects.Destroy(_material);
            if (_template != null) TerrainObjects.Destroy(_template);
            if (_emptyPaint != null) TerrainObjects.Destroy(_emptyPaint);
        }
    }
}
