/*
 * Immutable set of preview colours and sizes; Draw takes it as an in parameter, so it is passed
 * without copying the struct.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>Colors and sizes for tool previews, passed to BuildTool.Draw.</summary>
    public readonly struct GizmoStyle
    {
        public readonly float NodeRadius;
        public readonly float WallThickness;
        /// <summary>
        /// Tools use Preview for shapes being built and Highlight for existing items a click would
        /// act on.
        /// </summary>
        public readonly Color Preview;
        public readonly Color Highlight;

        public GizmoStyle(float nodeRadius, float wallThickness, Color preview, Color highlight)
        {
            NodeRadius = nodeRadius;
            WallThickness = wallThickness;
            Preview = preview;
            Highlight = highlight;
        }
    }
}
