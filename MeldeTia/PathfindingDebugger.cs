/*
 * Debug component that, once B sets a start point on the pointer's floor plane, keeps asking for
 * paths from that start to the current pointer position and draws the latest result as gizmos.
 * Update keeps at most one request in flight: it takes a finished request's result, then starts a
 * new one toward wherever the pointer is now, so the drawn path trails the pointer by one request.
 * The plane's height comes from the controller's current floor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    /// <summary>
    /// Scene-view debug: press <b>B</b> to mark a start at the pointer; the path from it to the
    /// pointer is then recomputed continuously. Path is drawn with OnDrawGizmos.
    /// </summary>
    public class PathfindingDebugger : MonoBehaviour
    {
        /// <summary>
        /// When left unassigned, Awake falls back to the main camera and the first controller found
        /// in the scene.
        /// </summary>
        [SerializeField] private BuildToolController controller;
        [SerializeField] private Camera viewCamera;

        private Vector3 _start;
        private bool _hasStart;
        private List<Vector3> _path;
        /// <summary>
        /// The in-flight request, or null when none is pending.
        /// </summary>
        private PathRequest _pending;

        private void Awake()
        {
            if (viewCamera == null) viewCamera = Camera.main;
            if (controller == null) controller = FindFirstObjectByType<BuildToolController>();
        }

        private void Update()
        {
            // With no controller, no pathfinder or no pointer hit, nothing in this frame runs,
            // including the B key and collection of a finished request.
            if (controller == null || controller.Pathfinder == null || !TryPointer(out Vector3 goal))
                return;

            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.bKey.wasPressedThisFrame)
            {
                _start = goal;
                _hasStart = true;
            }

            // The result is taken before a new request starts, so a pending request is never
            // replaced.
            if (_pending != null && _pending.IsDone)
            {
                _path = _pending.Result;
                _pending = null;
            }

            if (_hasStart && _pending == null)
                _pending = controller.Pathfinder.FindPathAsync(_start, goal);
        }

        private bool TryPointer(out Vector3 point)
        {
            point = default;
            if (viewCamera == null || Mouse.current == null)
                return false;

            float floorY = controller != null ? controller.CurrentFloorY : 0f;
            Ray ray = viewCamera.ScreenPointToRay(Mouse.current.position.ReadValue());
            var plane = new Plane(Vector3.up, new Vector3(0f, floorY, 0f));
            if (!plane.Raycast(ray, out float entry))
                return false;

            point = ray.GetPoint(entry);
            return true;
        }

        private void OnDrawGizmos()
        {
            if (_hasStart)
            {
                Gizmos.color = Color.green;
                // Gizmos are lifted 0.1 units so they draw above the floor surface.
                Gizmos.DrawSphere(_start + Vector3.up * 0.1f, 0.25f);
            }

            if (_path == null || _path.Count == 0)
                return;

            Gizmos.color = Color.cyan;
            // Stopping at Count - 1 gives n - 1 segments for n points.
            for (int i = 0; i < _path.Count - 1; i++)
                Gizmos.DrawLine(_path[i] + Vector3.up * 0.1f, _path[i + 1] + Vector3.up * 0.1f);

            foreach (Vector3 p in _path)
                Gizmos.DrawSphere(p + Vector3.up * 0.1f, 0.12f);
        }
    }
}
