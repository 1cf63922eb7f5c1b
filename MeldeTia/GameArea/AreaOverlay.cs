/*
 * Draws a translucent overlay of owned chunks and of the chunks that can be unlocked next, with
 * the hovered unlockable chunk highlighted. Graphics.DrawMesh draws for a single frame, so Render
 * has to be called every frame. It rebuilds the cached mesh only when the system's ChangeVersion
 * or the hover state changes. Each vertex follows the terrain height when a TerrainController is
 * active and otherwise uses the system's flat DrawHeight.
 */
using System.Collections.Generic;
using MeldeTia.Terrain;
using UnityEngine;

namespace MeldeTia.GameArea
{
    [AddComponentMenu("")]
    public class AreaOverlay : MonoBehaviour
    {
        [SerializeField] private Color ownedColor = new(0.2f, 0.9f, 0.3f, 0.12f);
        [SerializeField] private Color unlockableColor = new(1f, 0.85f, 0.2f, 0.30f);
        [SerializeField] private Color hoverColor = new(1f, 1f, 1f, 0.55f);
        [SerializeField, Tooltip("Lift above the terrain so the overlay doesn't z-fight the ground, in metres.")]
        private float heightOffset = 0.06f;

        private Material _material;
        private Mesh _mesh;
        /// <summary>
        /// Starts at -1 so the first Render builds the mesh, unless ChangeVersion itself is -1.
        /// </summary>
        private int _builtVersion = -1;
        private bool _builtHasHover;
        private Vector2Int _builtHover = new(int.MinValue, int.MinValue);
        /// <summary>
        /// Fallback height, copied from the system at each rebuild and read by P when no terrain is
        /// active.
        /// </summary>
        private float _drawHeight;

        public void Render(GameAreaSystem system, bool hasHover, Vector2Int hover)
        {
            if (system == null) return;
            EnsureResources();

            // The hover cell is compared only while hasHover is true, so cursor moves with no
            // hover cause no rebuild.
            if (system.ChangeVersion != _builtVersion || hasHover != _builtHasHover ||
                (hasHover && hover != _builtHover))
            {
                BuildMesh(system, hasHover, hover);
                _builtVersion = system.ChangeVersion;
                _builtHasHover = hasHover;
                _builtHover = hover;
            }

            // An empty mesh, such as one from an invalid grid, is skipped rather than drawn.
            if (_mesh.vertexCount > 0)
                Graphics.DrawMesh(_mesh, Matrix4x4.identity, _material, gameObject.layer);
        }

        private void BuildMesh(GameAreaSystem system, bool hasHover, Vector2Int hover)
        {
            AreaGrid grid = system.Grid;
            // Clearing comes before the validity check so an invalid grid leaves no stale quads on
            // screen.
            _mesh.Clear();
            if (!grid.IsValid) return;

            _drawHeight = system.DrawHeight;

            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();

            // Each chunk gets its own four vertices, one colour per vertex, and two triangles that
            // share the min corner.
            void Quad(Vector2Int chunk, Color color)
            {
                Vector2 a = grid.CellMin(chunk), b = grid.CellMax(chunk);
                int i = verts.Count;
                verts.Add(P(a.x, a.y)); verts.Add(P(b.x, a.y));
                verts.Add(P(b.x, b.y)); verts.Add(P(a.x, b.y));
                for (int k = 0; k < 4; k++) colors.Add(color);
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
                tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
            }

            // Owned first, so unlockables draw on top of an edge shared with ground you already own.
            foreach (Vector2Int c in system.OwnedChunks)
                Quad(c, ownedColor);

            // The set removes duplicates, so a chunk next to several owned chunks is drawn once;
            // CanUnlock alone decides which neighbours qualify.
            var unlockable = new HashSet<Vector2Int>();
            foreach (Vector2Int c in system.OwnedChunks)
                foreach (Vector2Int d in AreaGrid.Neighbours)
                {
                    Vector2Int n = c + d;
                    if (system.CanUnlock(n)) unlockable.Add(n);
                }
            foreach (Vector2Int c in unlockable)
                Quad(c, hasHover && c == hover ? hoverColor : unlockableColor);

            // Vertices are set before triangles because the triangle indices must refer to
            // vertices that already exist.
            _mesh.SetVertices(verts);
            _mesh.SetColors(colors);
            _mesh.SetTriangles(tris, 0);
            _mesh.RecalculateBounds();
        }

        private Vector3 P(float x, float z)
        {
            // Height is sampled at the corners only, so each quad stays a flat plane between its
            // four terrain samples.
            float y = TerrainController.Active != null
                ? TerrainController.Active.SampleHeight(x, z)
                : _drawHeight;
            return new Vector3(x, y + heightOffset, z);
        }

        private void EnsureResources()
        {
            if (_mesh == null)
                _mesh = new Mesh { name = "AreaOverlay", hideFlags = HideFlags.HideAndDontSave };

            if (_material == null)
            {
                // Falls back to a second built-in shader when the first one cannot be found.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
                _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
        }

        /// <summary>
        /// The mesh and material are created at runtime with HideAndDontSave, so they are destroyed
        /// explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (_mesh != null) Destroy(_mesh);
            if (_material != null) Destroy(_material);
        }
    }
}
