/*
 * Draws terrain chunks with one Graphics.RenderMesh call per visible chunk, reusing a single
 * template mesh, one RenderParams and one MaterialPropertyBlock across all calls. The constructor
 * builds the template and a fallback paint texture from the config. Render computes the camera
 * frustum planes once, then for each chunk fills the property block with its textures and
 * placement values and passes the chunk's WorldBounds. Dispose destroys only the template mesh and
 * the fallback texture; the material and the chunk textures are left alone.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Renders every terrain chunk with <see cref="Graphics.RenderMesh"/>. All chunks share one
    /// unit template mesh. Each instance gets its own _ChunkOrigin/_ChunkSize/_TexelUV material
    /// overrides and the chunk's height, normal and paint textures. Chunks without a height
    /// texture, or outside the camera frustum, are skipped.
    /// </summary>
    public class TerrainChunkRenderer
    {
        readonly TerrainConfig _config;
        readonly Material _material;
        readonly Mesh _template;
        /// <summary>
        /// UV distance between neighbouring template vertices. With nodeResolution 65 it is 1/64.
        /// </summary>
        readonly float _texelUV;

        // 1x1 black fallback, bound for chunks that have no paint texture.
        readonly Texture2D _emptyPaint;
        /// <summary>
        /// A struct kept in a non-readonly field, so camera, matProps and worldBounds can be
        /// assigned in place on each call.
        /// </summary>
        RenderParams _renderParams;
        /// <summary>
        /// Shared by every draw. Each chunk overwrites the same properties just before its own
        /// RenderMesh call.
        /// </summary>
        readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

        static readonly int HeightMapId   = Shader.PropertyToID("_HeightMap");
        static readonly int NormalMapId   = Shader.PropertyToID("_NormalMap");
        static readonly int ChunkOriginId = Shader.PropertyToID("_ChunkOrigin");
        static readonly int ChunkSizeId   = Shader.PropertyToID("_ChunkSize");
        static readonly int TexelUVId     = Shader.PropertyToID("_TexelUV");
        static readonly int MaxHeightId   = Shader.PropertyToID("_MaxHeight");
        static readonly int PaintMapId    = Shader.PropertyToID("_PaintMap");

        readonly Plane[] _frustum = new Plane[6];

        public TerrainChunkRenderer(TerrainConfig config, Material material)
        {
            _config = config;
            _material = material;
            _template = ChunkMeshFactory.BuildNodeTemplate(config);
            // Matches the template grid, which has nodeResolution-1 quads per side.
            _texelUV = 1f / (config.nodeResolution - 1);
            _emptyPaint = new Texture2D(1, 1, TextureFormat.RGBA32, false, true) { name = "TerrainPaint (empty)" };
            _emptyPaint.filterMode = FilterMode.Point;
            _emptyPaint.hideFlags = HideFlags.DontSave;
            _emptyPaint.SetPixel(0, 0, new Color(0f, 0f, 0f, 1f));
            _emptyPaint.Apply();
            _renderParams = new RenderParams(_material)
            {
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = true,
                lightProbeUsage = LightProbeUsage.BlendProbes,
                reflectionProbeUsage = ReflectionProbeUsage.BlendProbes
            };
        }

        public void Render(Camera camera, System.Collections.Generic.IReadOnlyList<TerrainChunk> nodes)
        {
            if (_material == null || camera == null) return;

            GeometryUtility.CalculateFrustumPlanes(camera, _frustum);
            _renderParams.camera = camera;

            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                // A chunk with no height texture is not ready to draw. The frustum test uses
                // WorldBounds, which spans heights 0 to maxHeight.
                if (node.HeightTexture == null || !GeometryUtility.TestPlanesAABB(_frustum, node.WorldBounds)) continue;

                _mpb.SetTexture(HeightMapId, node.HeightTexture);
                _mpb.SetTexture(NormalMapId, node.NormalTexture);
                _mpb.SetTexture(PaintMapId, node.PaintTexture != null ? node.PaintTexture : _emptyPaint);

                _mpb.SetVector(ChunkOriginId, new Vector4(node.WorldOrigin.x, node.WorldOrigin.z, 0f, 0f));
                _mpb.SetFloat(ChunkSizeId, node.Size);
                _mpb.SetFloat(TexelUVId, _texelUV);
                _mpb.SetFloat(MaxHeightId, _config.maxHeight);

                _renderParams.matProps = _mpb;
                // Gives Unity the chunk's own bounds instead of the template mesh's very large
                // bounds.
                _renderParams.worldBounds = node.WorldBounds;
                // The identity matrix leaves the unit mesh untransformed. Placement comes from
                // _ChunkOrigin and _ChunkSize in the material.
                Graphics.RenderMesh(_renderParams, _template, 0, Matrix4x4.identity);
            }
        }

        public void Dispose()
        {
            // These are the only two objects this renderer creates.
            if (_emptyPaint != null) TerrainObjects.Destroy(_emptyPaint);
            if (_template != null) TerrainObjects.Destroy(_template);
        }
    }
}
