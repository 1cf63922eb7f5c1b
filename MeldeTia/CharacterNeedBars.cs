/*
 * Draws a floating stack of need bars above a character, built once from the tracked needs of a
 * CharacterNeeds component and updated every frame. LateUpdate waits until the needs component is
 * ready and tracks at least one need, then calls Build, which lays out a dark back quad and a
 * coloured fill quad per need under one child root. Each later frame turns that root to match the
 * camera and stretches each fill's x scale to the need's clamped satisfaction. All bars in every
 * instance share one quad mesh and one material, and each bar gets its own colour through a
 * property block.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Floating need-indicator above a character: one thin bar per need, in the need's colour, shrinking as
    /// the need depletes. Bars are flat quads following the camera (billboarded).
    ///
    /// The bars are drawn with a single SHARED quad mesh and unlit material, with the colour set per bar
    /// through a property block.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Character Need Bars")]
    public sealed class CharacterNeedBars : MonoBehaviour
    {
        /// <summary>
        /// Cached shader property id, so setting the colour each time avoids a string lookup.
        /// </summary>
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        [Tooltip("Height of the bar stack above the character's origin (its feet), in metres.")]
        [SerializeField] float height = 2.2f;
        [SerializeField] float barWidth = 0.7f;
        [SerializeField] float barHeight = 0.09f;
        [SerializeField] float barGap = 0.04f;
        [SerializeField] Color backColor = new Color(0.04f, 0.05f, 0.07f, 1f);

        [SerializeField] CharacterNeeds needs;
        [SerializeField] Camera viewCamera;

        /// <summary>
        /// Static, so every CharacterNeedBars instance reuses the same mesh and material that
        /// EnsureShared creates.
        /// </summary>
        static Mesh _quad;       // one shared 1×1 quad
        static Material _material;

        readonly List<Transform> _fills = new List<Transform>();
        /// <summary>
        /// Index n here pairs with _fills[n], which LateUpdate relies on when it reads a need and
        /// rescales its fill.
        /// </summary>
        readonly List<NeedDef> _order = new List<NeedDef>();   // mirrors _fills: index i ↔ need i
        Transform _root;
        MaterialPropertyBlock _mpb;
        bool _built;

        void Awake()
        {
            if (needs == null) needs = GetComponent<CharacterNeeds>();
            _mpb = new MaterialPropertyBlock();
        }

        void LateUpdate()
        {
            if (needs == null) return;
            if (!_built)
            {
                // Build runs only once, so needs tracked after this point get no bar because
                // _order is not rebuilt.
                if (!needs.Ready || needs.TrackedNeeds.Count == 0) return;
                Build();
            }

            if (viewCamera == null)
                viewCamera = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
            // Copying the camera rotation keeps the quads parallel to the view plane.
            if (viewCamera != null) _root.rotation = viewCamera.transform.rotation;   // billboard

            for (int n = 0; n < _order.Count; n++)
            {
                float v = Mathf.Clamp01(needs.Get(_order[n]));
                Vector3 s = _fills[n].localScale;
                // Full satisfaction gives the full barWidth and empty gives 0.0001, which keeps
                // the x scale above zero.
                s.x = Mathf.Max(0.0001f, barWidth * v);
                _fills[n].localScale = s;
            }
        }

        void Build()
        {
            EnsureShared();
            _order.Clear();
            _order.AddRange(needs.TrackedNeeds);

            _root = new GameObject("NeedBars").transform;
            _root.SetParent(transform, false);
            _root.localPosition = Vector3.up * height;

            int count = _order.Count;
            // Example: 3 needs, 0.09 bars, 0.04 gaps give 0.27 + 0.08 = 0.35 total height.
            float stackHeight = count * barHeight + (count - 1) * barGap;
            // Continuing the example, 0.175 − 0.045 = 0.13, so bars centre at 0.13, 0 and −0.13,
            // which is symmetric about the root.
            float startY = stackHeight * 0.5f - barHeight * 0.5f;
            // The quad mesh spans x 0..1, so starting at −barWidth/2 centres each bar, and a fill
            // shrinks toward its left edge.
            float left = -barWidth * 0.5f;

            for (int i = 0; i < count; i++)
            {
                float y = startY - i * (barHeight + barGap);
                CreateQuad(new Vector3(left, y, 0f), new Vector3(barWidth, barHeight, 1f), backColor);
                Color fill = _order[i] != null ? _order[i].barColor : Color.white;
                // Root local −z faces the camera after billboarding, so the −0.004 offset puts the
                // fill just in front of its back quad.
                _fills.Add(CreateQuad(new Vector3(left, y, -0.004f), new Vector3(barWidth, barHeight, 1f), fill));
            }

            _built = true;
        }

        Transform CreateQuad(Vector3 localPos, Vector3 localScale, Color color)
        {
            var go = new GameObject("bar");
            Transform t = go.transform;
            t.SetParent(_root, false);
            t.localPosition = localPos;
            t.localScale = localScale;
            t.localRotation = Quaternion.identity;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _quad;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _material;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            // Reads the renderer's block into the shared _mpb first, so only the colour property
            // is overwritten before writing it back.
            mr.GetPropertyBlock(_mpb);
            _mpb.SetColor(BaseColorId, color);
            mr.SetPropertyBlock(_mpb);
            return t;
        }

        static void EnsureShared()
        {
            if (_quad == null)
            {
                _quad = new Mesh { name = "NeedBarQuad" };
                // Pivot on the left edge (x = 0) and vertically centred, which is what lets
                // scaling x shrink a bar from the right.
                _quad.vertices = new[]
                {
                    new Vector3(0f, -0.5f, 0f), new Vector3(1f, -0.5f, 0f),
                    new Vector3(1f, 0.5f, 0f),  new Vector3(0f, 0.5f, 0f),
                };
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad.RecalculateBounds();
            }

            if (_material == null)
            {
                Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
                // Used when the Universal Render Pipeline unlit shader cannot be found.
                if (sh == null) sh = Shader.Find("Unlit/Color");   // built-in fallback
                _material = new Material(sh) { name = "NeedBarMat", enableInstancing = true };
                // Turns culling off where the shader supports it, so the quads show from both
                // sides.
                if (_material.HasProperty("_Cull")) _material.SetFloat("_Cull", 0f);
            }
        }
    }
}
