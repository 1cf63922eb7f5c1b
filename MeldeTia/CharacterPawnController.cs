/*
 * Moves a player-controlled character to wherever a left click lands on a walkable surface. Each
 * click is picked against the navigation surfaces, clamped to the walk area, converted to start
 * and end cells, and sent to the pathfinder as a request that completes later. Update handles the
 * click, then collects any finished path for the follower, then ticks the follower, so a path that
 * is ready this frame starts moving at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    /// <summary>
    /// Drives an existing character GameObject around the pathfinding walkmap: click the floor (or any
    /// walkable surface — roof, balcony) and the character walks there by a route over the graph.
    /// Clicked points are clamped to the walk area.
    /// </summary>
    public sealed class CharacterPawnController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private WorldNavigation navigation;
        [SerializeField] private Camera viewCamera;

        [Header("Movement")]
        [SerializeField] private float moveSpeed = 4f;
        [SerializeField] private float turnSpeed = 540f;
        [SerializeField] private float arriveRadius = 0.15f;
        [SerializeField] private float heightLerp = 12f;

        [Header("Ground pick")]
        [SerializeField] private float maxPickDistance = 1000f;

        [Header("Start floor")]
        [Tooltip("Floor level the pawn starts on (0 = ground). Tracked automatically afterwards as it uses stairs.")]
        [SerializeField] private int startLevel;

        /// <summary>
        /// The follower also tracks which floor level the pawn is on; click routes start from that
        /// level.
        /// </summary>
        private PathFollower _follower;
        /// <summary>
        /// The latest outstanding path request; a new click replaces it, and the older result is
        /// dropped.
        /// </summary>
        private PathRequest _pending;

        private void Awake()
        {
            if (viewCamera == null)
            {
                viewCamera = Camera.main;
            }

            if (navigation == null)
            {
                navigation = Object.FindFirstObjectByType<WorldNavigation>();
            }

            // Inspector values are copied into the follower only here, so changes after Awake do
            // not reach it.
            _follower = new PathFollower(navigation)
            {
                MoveSpeed = moveSpeed,
                TurnSpeed = turnSpeed,
                ArriveRadius = arriveRadius,
                HeightLerp = heightLerp,
                Level = startLevel,
            };
        }

        private void Update()
        {
            HandleClick();
            CollectPath();
            _follower.Tick(transform);
        }

        /// <summary>Left click walks to the hit surface by a route over the walkmap graph.</summary>
        private void HandleClick()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || !mouse.leftButton.wasPressedThisFrame)
            {
                return;
            }

            if (navigation == null || navigation.Pathfinder == null)
            {
                return;
            }

            if (IsPointerOverUI() || viewCamera == null)
            {
                return;
            }

            // Rebuilding before the pick keeps surface picks and cell lookups in step with the
            // current walkmap.
            navigation.RebuildIfDirty();

            Ray ray = viewCamera.ScreenPointToRay(mouse.position.ReadValue());
            if (!navigation.TryPickSurface(ray, maxPickDistance, out Vector3 hit, out int hitLevel))
            {
                return;
            }

            hit = navigation.ClampToWalkArea(hit);

            Vector3 origin = transform.position;
            // The start uses the follower's tracked level and the end uses the level reported by
            // the pick, so a route can cross floors, for example from the ground to a balcony.
            Vector3Int start = navigation.CellOf(origin.x, _follower.Level, origin.z);
            Vector3Int end = navigation.CellOf(hit.x, hitLevel, hit.z);

            _pending = navigation.Pathfinder.FindPathAsync(start, end);
        }

        private void CollectPath()
        {
            if (_pending == null || !_pending.IsDone)
            {
                return;
            }

            List<Vector3> path = _pending.Result;
            _pending = null;

            // On an empty result, the follower keeps any path it already had.
            if (path == null || path.Count == 0)
            {
                return; // unreachable — the character just stays put
            }

            _follower.SetPath(path);
        }

        private static bool IsPointerOverUI()
        {
            // Clicks over UI elements are ignored, so pressing interface buttons does not also
            // move the pawn.
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }
    }
}
