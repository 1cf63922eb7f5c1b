/*
 * Keeps one runtime water material and a hidden flat grid mesh, and moves that grid under each
 * rendering camera at sea level. OnEnable claims the static Active slot, resolves the shader,
 * builds the material, the surface object and the grid, syncs the material, then subscribes to
 * beginCameraRendering. OnDisable undoes each step. Before each camera other than preview and
 * reflection cameras renders, the handler rebuilds the grid if radius or resolution changed,
 * recentres it on the camera, re-copies every inspector value and sets the global _WaterLevel and
 * _WaterActive that any shader can read. IsUnderwater is a strict Y comparison against seaLevel.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Water
{
    /// <summary>
    /// Water singleton. Builds a flat water grid at <see cref="seaLevel"/> that follows each camera,
    /// syncs it with the <c>MeldeTia/Water</c> material from the inspector, and publishes the sea
    /// level globally so the terrain/road/building passes (and this surface) can treat anything
    /// below it as submerged.
    /// </summary>
    [ExecuteAlways]
    [AddComponentMenu("Cinema Empire/Water Controller")]
    public class WaterController : MonoBehaviour
    {
        /// <summary>
        /// The camera handler reads this on every render, both for the surface height and the
        /// global _WaterLevel, so edits take effect on the next frame without re-enabling.
        /// </summary>
        [Tooltip("World Y the water surface sits at. Terrain above this becomes shoreline; below it floods.")]
        [SerializeField] float seaLevel = 25f;
        /// <summary>
        /// The grid spans 2×radius per side, centred under the camera; the default 3000 gives a
        /// 6000 m square. A change triggers a rebuild in the camera handler.
        /// </summary>
        [Tooltip("Half-extent of the follow-camera water grid (metres). Large enough to reach the horizon.")]
        [SerializeField] float radius = 3000f;
        /// <summary>
        /// BuildGrid clamps to 2..400 as well, so values set from code outside the inspector range
        /// are still bounded. At 200 the mesh has 201² = 40,401 vertices and 80,000 triangles.
        /// </summary>
        [Tooltip("Grid subdivisions per axis. Only affects the long swell; the look is per-pixel.")]
        [Range(8, 400)]
        [SerializeField] int resolution = 200;

        /// <summary>
        /// If neither this nor Shader.Find yields a shader, OnEnable logs an error and disables the
        /// component before anything is created or subscribed.
        /// </summary>
        [Tooltip("MeldeTia/Water. Left empty, it's looked up by name at startup.")]
        [SerializeField] Shader waterShader;

        [Header("Colour & Depth")]
        [SerializeField] Color shallowColor = new Color(0.10f, 0.55f, 0.62f);
        [SerializeField] Color deepColor = new Color(0.00f, 0.16f, 0.34f);
        [Tooltip("Distance over which the body fades from shallow to fully-deep colour (metres).")]
        [SerializeField] float depthFade = 6f;
        [Tooltip("Shoreline soft-fade width where the water meets land (metres).")]
        [SerializeField] float edgeSoftness = 0.5f;

        [Header("Refraction & Ripples")]
        [Range(0f, 2f)] [SerializeField] float refractStrength = 0.5f;
        [SerializeField] float rippleScale = 0.15f;
        [SerializeField] float rippleSpeed = 0.4f;
        [Range(0f, 3f)] [SerializeField] float normalStrength = 0.6f;

        [Header("Reflection & Fresnel")]
        [SerializeField] Color skyColor = new Color(0.6f, 0.8f, 0.95f);
        [SerializeField] float fresnelPower = 5f;
        [Range(0f, 1f)] [SerializeField] float fresnelStrength = 0.6f;

        [Tooltip("How strongly the on-screen scene (buildings, terrain) reflects on the surface, via a cheap screen-space mirror of the opaque texture. 0 = sky/probe reflection only (no scene reflection).")]
        [Range(0f, 1f)] [SerializeField] float sceneReflectionStrength = 0.6f;
        [Tooltip("How much the surface ripples distort the screen-space scene reflection.")]
        [SerializeField] float sceneReflectionDistortion = 1f;
        [Tooltip("How far (metres) the reflection ray marches looking for on-screen geometry to reflect. Larger reaches taller/further buildings but costs a touch more per step.")]
        [SerializeField] float sceneReflectionDistance = 300f;

        [Header("Sun Specular")]
        [SerializeField] float specularSharpness = 300f;
        [SerializeField] float specularStrength = 1.5f;

        [Header("Sparkle")]
        [Tooltip("World scale of the tiny twinkling sun glints. Larger = finer sparkle.")]
        [SerializeField] float sparkleScale = 1.2f;
        [SerializeField] float sparkleSpeed = 1.0f;
        [Range(0f, 2f)] [SerializeField] float sparkleSpread = 0.5f;
        [SerializeField] float sparkleStrength = 1.0f;

        [Header("Foam")]
        [SerializeField] Color foamColor = Color.white;
        [SerializeField] float foamDistance = 1.5f;
        [SerializeField] float foamScale = 0.5f;
        [SerializeField] float foamSpeed = 0.3f;
        [Range(0f, 1f)] [SerializeField] float foamCutoff = 0.5f;
        [Range(0.01f, 0.5f)] [SerializeField] float foamSoftness = 0.12f;

        [Header("Swell")]
        [SerializeField] float waveAmplitude = 0.15f;
        [SerializeField] float waveLength = 60f;
        [SerializeField] float waveSpeed = 0.4f;

        /// <summary>
        /// Each ID must match the property name in the water shader, since SyncMaterial writes only
        /// through these IDs.
        /// </summary>
        static readonly int IdShallow = Shader.PropertyToID("_ShallowColor");
        static readonly int IdDeep = Shader.PropertyToID("_DeepColor");
        static readonly int IdDepthFade = Shader.PropertyToID("_DepthFade");
        static readonly int IdEdgeSoft = Shader.PropertyToID("_EdgeSoftness");
        static readonly int IdRefract = Shader.PropertyToID("_RefractStrength");
        static readonly int IdRippleScale = Shader.PropertyToID("_RippleScale");
        static readonly int IdRippleSpeed = Shader.PropertyToID("_RippleSpeed");
        static readonly int IdNormalStr = Shader.PropertyToID("_NormalStrength");
        static readonly int IdSky = Shader.PropertyToID("_SkyColor");
        static readonly int IdFresPow = Shader.PropertyToID("_FresnelPower");
        static readonly int IdFresStr = Shader.PropertyToID("_FresnelStrength");
        /// <summary>
        /// The sceneReflection fields feed these three _SSR properties, so the inspector names and
        /// the shader names differ.
        /// </summary>
        static readonly int IdSSRStr = Shader.PropertyToID("_SSRStrength");
        static readonly int IdSSRDistort = Shader.PropertyToID("_SSRDistortion");
        static readonly int IdSSRMaxDist = Shader.PropertyToID("_SSRMaxDistance");
        static readonly int IdSpecPow = Shader.PropertyToID("_SpecPower");
        static readonly int IdSpecStr = Shader.PropertyToID("_SpecStrength");
        static readonly int IdSparkleScale = Shader.PropertyToID("_SparkleScale");
        static readonly int IdSparkleSpeed = Shader.PropertyToID("_SparkleSpeed");
        static readonly int IdSparkleSpread = Shader.PropertyToID("_SparkleSpread");
        static readonly int IdSparkleStr = Shader.PropertyToID("_SparkleStrength");
        static readonly int IdFoam = Shader.PropertyToID("_FoamColor");
        static readonly int IdFoamDist = Shader.PropertyToID("_FoamDepth");
        /// <summary>
        /// Note the mapping: foamDistance is written to _FoamDepth and foamScale to
        /// _FoamNoiseScale.
        /// </summary>
        static readonly int IdFoamScale = Shader.PropertyToID("_FoamNoiseScale");
        static readonly int IdFoamSpeed = Shader.PropertyToID("_FoamSpeed");
        static readonly int IdFoamCutoff = Shader.PropertyToID("_FoamCutoff");
        static readonly int IdFoamSoft = Shader.PropertyToID("_FoamSoftness");
        static readonly int IdWaveAmp = Shader.PropertyToID("_WaveAmp");
        static readonly int IdWaveLen = Shader.PropertyToID("_WaveLen");
        static readonly int IdWaveSpeed = Shader.PropertyToID("_WaveSpeed");
        /// <summary>
        /// These two go out through Shader.SetGlobalFloat rather than the material, so shaders
        /// other than the water can read them.
        /// </summary>
        static readonly int IdWaterLevel = Shader.PropertyToID("_WaterLevel");
        static readonly int IdWaterActive = Shader.PropertyToID("_WaterActive");

        /// <summary>The live water instance, or null if no WaterController is in the scene.</summary>
        public static WaterController Active { get; private set; }

        /// <summary>World Y of the water surface.</summary>
        public float SeaLevel => seaLevel;

        /// <summary>True if a world position is below the water surface.</summary>
        public bool IsUnderwater(Vector3 worldPos) => worldPos.y < seaLevel;

        /// <summary>
        /// Created in OnEnable and destroyed in OnDisable; it is null outside that window, which
        /// makes SyncMaterial a no-op.
        /// </summary>
        Material _material;
        Transform _surface;
        /// <summary>
        /// The -1 sentinels record the dimensions the current mesh was built with, so the camera
        /// handler can spot inspector changes and rebuild.
        /// </summary>
        int _builtResolution = -1;
        float _builtRadius = -1f;

        void OnEnable()
        {
            // Set before the shader check. With several enabled controllers, the last one enabled
            // holds the slot, and OnDisable clears it only if it still points here.
            Active = this;

            var sh = waterShader != null ? waterShader : Shader.Find("MeldeTia/Water");
            if (sh == null)
            {
                Debug.LogError("[Water] Shader 'MeldeTia/Water' not found. Assign it on the WaterController or ensure it's included in the build.");
                enabled = false;
                return;
            }

            // HideAndDontSave keeps the material out of the hierarchy and out of scene saves,
            // which is why OnDisable destroys it by hand.
            _material = new Material(sh) { name = "Water (runtime)", hideFlags = HideFlags.HideAndDontSave };

            var go = new GameObject("WaterSurface") { hideFlags = HideFlags.HideAndDontSave };
            // The world position is overwritten for every camera, but the parent's rotation and
            // scale still apply to the grid.
            go.transform.SetParent(transform, false);
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mf.sharedMesh = BuildGrid(radius, resolution);
            mr.sharedMaterial = _material;
            // The surface neither casts nor receives shadows and ignores reflection probes.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _surface = go.transform;

            // These record what the mesh was just built from. Without them, the first camera
            // render would see a mismatch and rebuild immediately.
            _builtResolution = resolution;
            _builtRadius = radius;
            SyncMaterial();

            // Subscribing last means the handler only runs once the surface, mesh and material all
            // exist.
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        }

        void OnDisable()
        {
            if (Active == this) Active = null;
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            // Clearing the global flag lets shaders that read _WaterActive stop treating the scene
            // as having water, even though _WaterLevel keeps its last value.
            Shader.SetGlobalFloat(IdWaterActive, 0f);
            // DestroyImmediate is used because with ExecuteAlways this also runs in the editor
            // outside play mode.
            // The grid mesh is hidden and unsaved too, so it goes with the surface.
            if (_surface != null) DestroyImmediate(_surface.GetComponent<MeshFilter>().sharedMesh);
            // The mesh is destroyed on the line above first, because it is reached through this
            // object's MeshFilter.
            if (_surface != null) DestroyImmediate(_surface.gameObject);
            if (_material != null) DestroyImmediate(_material);
            // Nulling both lets the handler's _surface check and SyncMaterial's _material check
            // skip cleanly until the next OnEnable.
            _surface = null;
            _material = null;
        }

        // Re-sync each camera so the inspector is live in play-mode and the editor.
        void OnBeginCameraRendering(ScriptableRenderContext context, Camera cam)
        {
            // Preview and reflection cameras neither move nor rebuild the grid. Scene-view and
            // game cameras each recentre it in turn before they render.
            if (_surface == null || cam.cameraType == CameraType.Preview || cam.cameraType == CameraType.Reflection)
                return;

            // Approximately avoids rebuilding for float noise in radius. The old mesh is destroyed
            // before being replaced, so rebuilds don't accumulate hidden meshes.
            if (_builtResolution != resolution || !Mathf.Approximately(_builtRadius, radius))
            {
                DestroyImmediate(_surface.GetComponent<MeshFilter>().sharedMesh);
                _surface.GetComponent<MeshFilter>().sharedMesh = BuildGrid(radius, resolution);
                _builtResolution = resolution;
                _builtRadius = radius;
            }

            // Only X and Z follow the camera, and Y is pinned to seaLevel. A camera at (100, 50,
            // -20) with the default sea level puts the grid centre at (100, 25, -20).
            var p = cam.transform.position;
            _surface.position = new Vector3(p.x, seaLevel, p.z);
            // Re-syncing per camera keeps inspector edits live in play mode and in the editor.
            SyncMaterial();

            // Written per camera, so the value is current before that camera's passes draw.
            Shader.SetGlobalFloat(IdWaterLevel, seaLevel);
            Shader.SetGlobalFloat(IdWaterActive, 1f);
        }

        /// <summary>
        /// Copies every serialized look and swell field into the runtime material.
        /// </summary>
        void SyncMaterial()
        {
            if (_material == null) return;
            _material.SetColor(IdShallow, shallowColor);
            _material.SetColor(IdDeep, deepColor);
            _material.SetFloat(IdDepthFade, depthFade);
            _material.SetFloat(IdEdgeSoft, edgeSoftness);
            _material.SetFloat(IdRefract, refractStrength);
            _material.SetFloat(IdRippleScale, rippleScale);
            _material.SetFloat(IdRippleSpeed, rippleSpeed);
            _material.SetFloat(IdNormalStr, normalStrength);
            _material.SetColor(IdSky, skyColor);
            _material.SetFloat(IdFresPow, fresnelPower);
            _material.SetFloat(IdFresStr, fresnelStrength);
            _material.SetFloat(IdSSRStr, sceneReflectionStrength);
            _material.SetFloat(IdSSRDistort, sceneReflectionDistortion);
            _material.SetFloat(IdSSRMaxDist, sceneReflectionDistance);
            _material.SetFloat(IdSpecPow, specularSharpness);
            _material.SetFloat(IdSpecStr, specularStrength);
            _material.SetFloat(IdSparkleScale, sparkleScale);
            _material.SetFloat(IdSparkleSpeed, sparkleSpeed);
            _material.SetFloat(IdSparkleSpread, sparkleSpread);
            _material.SetFloat(IdSparkleStr, sparkleStrength);
            _material.SetColor(IdFoam, foamColor);
            _material.SetFloat(IdFoamDist, foamDistance);
            _material.SetFloat(IdFoamScale, foamScale);
            _material.SetFloat(IdFoamSpeed, foamSpeed);
            _material.SetFloat(IdFoamCutoff, foamCutoff);
            _material.SetFloat(IdFoamSoft, foamSoftness);
            _material.SetFloat(IdWaveAmp, waveAmplitude);
            _material.SetFloat(IdWaveLen, waveLength);
            _material.SetFloat(IdWaveSpeed, waveSpeed);
        }

        // res×res quads over [-r,r]² in XZ, Y=0 (the vertex shader adds the swell).
        static Mesh BuildGrid(float r, int res)
        {
            // For res 200 and r 3000, step is 6000/200 = 30 m, the vertex array holds 40,401
            // entries, and the triangle array holds 240,000 indices.
            res = Mathf.Clamp(res, 2, 400);
            int span = res + 1;
            var verts = new Vector3[span * span];
            var tris = new int[res * res * 6];
            float step = (2f * r) / res;

            // Vertices are row-major, so the vertex at column x and row z sits at index z*span +
            // x, which the triangle loop relies on.
            for (int z = 0; z <= res; z++)
                for (int x = 0; x <= res; x++)
                    verts[z * span + x] = new Vector3(-r + x * step, 0f, -r + z * step);

            int t = 0;
            for (int z = 0; z < res; z++)
            {
                for (int x = 0; x < res; x++)
                {
                    // iR is the next vertex in the row, iU the one in the next row, and iUR is
                    // diagonal. Both triangles wind clockwise seen from above, so front faces
                    // point up.
                    int i = z * span + x;
                    int iR = i + 1, iU = i + span, iUR = iU + 1;
                    tris[t++] = i; tris[t++] = iU; tris[t++] = iR;
                    tris[t++] = iR; tris[t++] = iU; tris[t++] = iUR;
                }
            }

            // 16-bit indices stop at 65,535 vertices. Any res of 254 or more (255² = 65,025)
            // switches to 32-bit.
            var mesh = new Mesh
            {
                name = "WaterGrid",
                hideFlags = HideFlags.HideAndDontSave,
                indexFormat = span * span > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                vertices = verts,
                triangles = tris
            };
            // The flat vertices would give zero-height bounds. The explicit 8 m height leaves ±4 m
            // for the vertex shader's swell, so culling doesn't drop the displaced surface.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(2f * r, 8f, 2f * r));
            return mesh;
        }
    }
}
