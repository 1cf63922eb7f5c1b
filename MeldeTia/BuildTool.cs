/*
 * Base for build tools. Initialize stores the shared context and must run before any hook that
 * reads Context. The pointer, hover, cancel and draw hooks do nothing by default, and deactivation
 * routes through OnCancel so an unfinished gesture is ended.
 */
using UnityEngine;

namespace MeldeTia
{
    public abstract class BuildTool
    {
        public abstract string DisplayName { get; }

        protected BuildToolContext Context { get; private set; }

        public virtual bool ShowHoverMarker => true;

        public void Initialize(BuildToolContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Casts the context's pointer ray onto the horizontal plane at the cell's height and
        /// floors the hit point, so (2.7, y, -0.3) becomes (2, y, -1). If the ray misses the plane,
        /// the cell is returned unchanged.
        /// </summary>
        protected Vector3Int FloorTileUnder(Vector3Int cell)
        {
            var plane = new Plane(Vector3.up, new Vector3(0f, cell.y, 0f));

            if (!plane.Raycast(Context.PointerRay, out var distance))
                return cell;

            var point = Context.PointerRay.GetPoint(distance);

            return new Vector3Int(Mathf.FloorToInt(point.x), cell.y, Mathf.FloorToInt(point.z));
        }

        public virtual void OnActivated()
        {
        }

        public virtual void OnDeactivated()
        {
            OnCancel();
        }

        public virtual void OnPointerDown(Vector3Int cell)
        {
        }

        public virtual void OnPointerDrag(Vector3Int cell)
        {
        }

        public virtual void OnPointerUp(Vector3Int cell)
        {
        }

        public virtual void OnHover(Vector3Int cell, bool hasCell)
        {
        }

        public virtual void OnCancel()
        {
        }

        public virtual void Draw(IShapeDrawer draw, in GizmoStyle style)
        {
        }
    }
}
