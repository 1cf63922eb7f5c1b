using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    /// <summary>
    /// Tracé d'une ouverture de mur à cheval (porte, fenêtre). Pointer l'arête à
    /// percer, gauche : pose l'ouverture normale — la position est snappée le
    /// long du mur (ou libre avec Maj), dans la largeur du mur. Pas d'espace
    /// assez long ni chevauchement d'autre ouverture : la pose est refusée. Change
    /// le modèle choisi via <see cref="SelectedIndex"/>, ou Tab
    /// pour cycler dans le catalogue (Tab appartient à l'outil tant qu'il est
    /// actif : pas de frappe clavier globale).
    /// </summary>
    public class PlaceOpeningTool : BuildTool, IOpeningPreview
    {
        private const float Margin = 0.1f;        // socle minimum de chaque côté de la perce
        private const float LineTolerance = 0.5f; // ouvertures comparées à une arête à 50 cm près

        private int _selectedIndex;
        private bool _hasPreview;
        private bool _previewValid;
        private Vector3 _previewCenter;
        private Vector3 _previewDirection;

        public int SelectedIndex 
        { 
            get => _selectedIndex; 
            // Only negatives are clamped. An index past the catalog end is left for
            // OpeningCatalog.Get to resolve.
            set => _selectedIndex = Mathf.Max(0, value); 
        }

        public override string DisplayName => "Place Opening";

        public override void OnHover(Vector3Int cell, bool hasCell)
        {
            OpeningCatalog catalog = Context.OpeningCatalog;
            Keyboard keyboard = Keyboard.current;
            // Tab is read here, during hover, so cycling only happens while this tool is active
            // and the pointer is handled. The modulo wraps back to the first model.
            if (keyboard != null && keyboard.tabKey.wasPressedThisFrame
                               && catalog != null && catalog.Count > 0)
                _selectedIndex = (_selectedIndex + 1) % catalog.Count;
            _hasPreview = hasCell && TryResolve(cell.y, out _previewCenter,
                                                out _previewDirection, out _previewValid);
        }

        public override void OnPointerDown(Vector3Int cell)
        {
            OpeningDef def = Context.OpeningCatalog?.Get(_selectedIndex);
            if (def != null && TryResolve(cell.y, out Vector3 center,
                                          out Vector3 direction, out bool valid) && valid)
                Context.Openings.Add(new WallOpening(
                    center, def.defaultWidth, def.sill, def.DefaultHead, direction, _selectedIndex));
            // The preview is cleared even when the placement was refused, so a stale frame is not
            // shown until the next hover.
            _hasPreview = false;
        }

        public override void OnCancel() => _hasPreview = false;

        public bool TryGetOpeningPreview(out int catalogIndex, out Vector3 center,
                                         out Vector3 direction, out bool valid)
        {
            catalogIndex = _selectedIndex;
            center = _previewCenter;
            direction = _previewDirection;
            valid = _previewValid;
            return _hasPreview;
        }

        /// <summary>
        /// Résout la perce sous le pointeur : arête de mur snappée sous la souris,
        /// centre le long du mur (sauf Maj : libre), et validité (espace assez long,
        /// pas d'autre ouverture chevauchée). Faux si aucun plan de niveau ni mur.
        /// </summary>
        private bool TryResolve(int floorY, out Vector3 center, out Vector3 direction, out bool valid)
        {
            center = Vector3.zero;
            direction = Vector3.forward;
            valid = false;

            OpeningDef def = Context.OpeningCatalog?.Get(_selectedIndex);
            if (def == null || !TryPointerOnFloor(floorY, out Vector3 point))
                return false;

            WallNodeConnection connection =
                Context.Walls.FindNearestConnection(point, Context.PickDistance);
            if (connection == null)
                return false;

            // The direction runs from NodeA to NodeB, so "along" is measured from NodeA.
            Vector3 a = connection.NodeA.Position;
            Vector3 segment = connection.NodeB.Position - a;
            float length = segment.magnitude;
            // A zero-length edge has no direction, and dividing by it would give NaN.
            if (length < Mathf.Epsilon)
                return false;

            direction = segment / length;
            float half = def.defaultWidth * 0.5f;
            float span = half + Margin;

            float along = Vector3.Dot(point - a, direction);
            if (!FreePlacement())
                along = Mathf.Round(along - half) + half; // bord proche au mur
            // The clamp keeps the opening plus Margin inside the wall at both ends. On a wall
            // shorter than 2 * span the bounds cross, so the result is not meaningful; the check
            // below marks that case invalid.
            along = Mathf.Clamp(along, span, length - span);

            center = a + direction * along;
            // The preview is still returned when invalid, so it can be drawn in the refusal colour
            // rather than vanishing.
            valid = length >= span * 2f && !OverlapsExisting(connection, a, direction, along, half);
            return true;
        }

        /// <summary>Vrai si une ouverture de l'arête chevauche la plage [along − half, along + half].</summary>
        private bool OverlapsExisting(WallNodeConnection connection, Vector3 a,
                                      Vector3 direction, float along, float half)
        {
            // The buffer is reused across calls to avoid a fresh list every hover frame. The tool
            // assumes CollectFor fills it for this edge, with openings matched to within
            // LineTolerance.
            Context.Openings.CollectFor(connection, LineTolerance, _buffer);
            foreach (WallOpening opening in _buffer)
            {
                float otherAlong = Vector3.Dot(opening.Center - a, direction);
                float otherHalf = opening.Width * 0.5f;
                // Ranges that only touch (distance equal to the sum of half-widths) do not count
                // as overlapping, so two openings may sit edge to edge.
                if (Mathf.Abs(along - otherAlong) < half + otherHalf)
                    return true;
            }
            return false;
        }

        private readonly List<WallOpening> _buffer = new List<WallOpening>();

        private static bool FreePlacement()
        {
            Keyboard keyboard = Keyboard.current;
            return keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        }

        private bool TryPointerOnFloor(int floorY, out Vector3 point)
        {
            // The plane is taken at the hovered cell's floor height, not the pointer's, so the hit
            // stays on the current level.
            Plane plane = new Plane(Vector3.up, new Vector3(0f, floorY, 0f));
            if (plane.Raycast(Context.PointerRay, out float enter))
            {
                point = Context.PointerRay.GetPoint(enter);
                return true;
            }
            point = Vector3.zero;
            return false;
        }

        public override void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
            if (!_hasPreview)
                return;

            OpeningDef def = Context.OpeningCatalog?.Get(_selectedIndex);
            // Models that have a prefab get no outline here; this outline only covers models
            // without a prefab.
            if (def == null || def.prefab != null)
                return;

            Vector3 half = _previewDirection * (def.defaultWidth * 0.5f);
            Vector3 left = _previewCenter - half + Vector3.up * def.sill;
            Vector3 right = _previewCenter + half + Vector3.up * def.sill;
            Vector3 leftTop = left + Vector3.up * def.defaultHeight;
            Vector3 rightTop = right + Vector3.up * def.defaultHeight;

            // An invalid spot is drawn in Highlight, the same colour the stair tool uses for an
            // occupied cell.
            draw.Color = _previewValid ? style.Preview : style.Highlight;
            draw.Line(left, right);
            draw.Line(right, rightTop);
            draw.Line(rightTop, leftTop);
            draw.Line(leftTop, left);
        }
    }
}
