/*
 * Draws the build tool's previews in two ways, using the sibling controller. Update publishes
 * global shader values for the map grid, and LateUpdate rebuilds and submits the grid mesh every
 * frame. The endCameraRendering callback then draws the controller's scene shapes in
 * immediate-mode GL. Both drawing paths call EnsureMaterials first, because the materials are
 * created lazily. When the grid is hidden or the component is disabled, the global grid color is
 * set to fully transparent.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia
{
    /// <summary>
    /// Rend les previews de la session de tracé (ghost, marqueur, gizmos de l'outil
    /// actif) en GL immédiat après le rendu de la caméra, et la grille de
    /// construction en mesh. Ne rend rien sans <see cref="BuildToolController"/>.
    /// </summary>
    [RequireComponent(typeof(BuildToolController))]
    public sealed class BuildToolVisualizer : MonoBehaviour
    {
        private static readonly int GridColorId = Shader.PropertyToID("_BuildGridColor");
        private static readonly int GridCursorId = Shader.PropertyToID("_BuildGridCursor");
        private static readonly int GridParamsId = Shader.PropertyToID("_BuildGridParams");
        private static readonly int GridFrameId = Shader.PropertyToID("_BuildGridFrame");

        private readonly GLShapeDrawer _drawer = new GLShapeDrawer();
        private readonly GLShapeDrawer _gridDrawer = new GLShapeDrawer();
        private BuildToolController _controller;
        private Material _lineMaterial;
        private Material _gridMaterial;
        private Mesh _gridMesh;

        private void Awake() => _controller = GetComponent<BuildToolController>();

        private void Update()
        {
            // The map grid needs all four conditions: a controller, ShowGrid set, a hovered cell,
            // and level 0. If any one fails, only the color is cleared and the other globals keep
            // their last values.
            bool mapGridVisible = _controller != null
                && _controller.ShowGrid
                && _controller.HasHoverCell
                && _controller.CurrentLevel == 0;
            if (!mapGridVisible)
            {
                Shader.SetGlobalColor(GridColorId, new Color(0f, 0f, 0f, 0f));
                return;
            }

            Vector3Int cell = _controller.HoverCell;
            float radius = Mathf.Max(0f, _controller.GridFalloffRadius);
            // The fade band always ends at least 0.01 past the radius. For example, radius 3 with
            // fade 0 gives an end of 3.01, so the band never has zero width.
            float end = radius + Mathf.Max(0.01f, _controller.GridFalloffFade);
            Shader.SetGlobalColor(GridColorId, _controller.GridColor);
            Shader.SetGlobalVector(GridCursorId, new Vector4(cell.x, cell.z, radius, end));
            Shader.SetGlobalVector(GridParamsId,
                new Vector4(1f, Mathf.Max(0.001f, _controller.GridLineThickness) * 0.5f, 0f, 0f));

            Building building = _controller.ActiveBuilding;
            float yawRadians = building != null ? building.Yaw * Mathf.Deg2Rad : 0f;
            Vector3 buildingOrigin = building != null ? building.Origin : Vector3.zero;
            // The frame packs the building origin's x and z with the cosine and sine of its yaw.
            // With no active building this becomes origin zero with cos 1 and sin 0.
            Shader.SetGlobalVector(GridFrameId, new Vector4(buildingOrigin.x, buildingOrigin.z,
                Mathf.Cos(yawRadians), Mathf.Sin(yawRadians)));
        }

        private void LateUpdate()
        {
            if (_controller == null)
                return;
            EnsureMaterials();

            if (_gridMesh == null)
                _gridMesh = new Mesh { name = "BuildGrid", hideFlags = HideFlags.HideAndDontSave };
            // The mesh is refilled from whatever the controller draws this frame. An empty result
            // skips the draw call entirely.
            _gridDrawer.Begin();
            _controller.DrawBuildGrid(_gridDrawer);
            _gridDrawer.FillMesh(_gridMesh);
            if (_gridMesh.vertexCount == 0)
                return;
            // The mesh is drawn only for the controller's camera. If that camera is null, Unity
            // draws it for every camera.
            Graphics.DrawMesh(_gridMesh, Matrix4x4.identity, _gridMaterial, 0, _controller.Camera);
        }

        private void OnEnable() => RenderPipelineManager.endCameraRendering += OnEndCameraRendering;

        private void OnDisable()
        {
            RenderPipelineManager.endCameraRendering -= OnEndCameraRendering;
            // Clearing the color here stops the grid from staying visible once Update no longer
            // runs.
            Shader.SetGlobalColor(GridColorId, new Color(0f, 0f, 0f, 0f));
        }

        private void OnDestroy()
        {
            if (_lineMaterial != null) Destroy(_lineMaterial);
            if (_gridMaterial != null) Destroy(_gridMaterial);
            if (_gridMesh != null) Destroy(_gridMesh);
        }

        private void OnEndCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            if (_controller == null)
                return;
            Camera viewer = _controller.Camera;
            // Gizmos are drawn only for the controller's camera. When no camera is assigned, every
            // camera that finishes rendering gets them.
            if (viewer != null && camera != viewer)
                return;

            EnsureMaterials();
            _lineMaterial.SetPass(0);

            // Loading this camera's projection and view lets the drawer emit world-space vertices.
            // PopMatrix restores the previous GL state afterwards.
            GL.PushMatrix();
            GL.LoadProjectionMatrix(camera.projectionMatrix);
            GL.modelview = camera.worldToCameraMatrix;
            _drawer.Begin();
            _controller.DrawScene(_drawer);
            _drawer.Flush();
            GL.PopMatrix();
        }

        private void EnsureMaterials()
        {
            if (_lineMaterial != null)
                return;
            // The line material blends by alpha, skips culling, does not write depth, and
            // depth-tests with LessEqual. Because the grid material is created in the same branch,
            // checking _lineMaterial alone is enough to know both exist.
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            _lineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _lineMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            _lineMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            _lineMaterial.SetInt("_Cull", (int)CullMode.Off);
            _lineMaterial.SetInt("_ZWrite", 0);
            _lineMaterial.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            _gridMaterial = new Material(Shader.Find("MeldeTia/BuildGridDepth"))
            {
                hideFlags = HideFlags.HideAndDontSave
            };
        }
    }
}
