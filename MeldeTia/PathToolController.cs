/*
 * Edits a path network on terrain from keyboard and mouse input, and sets global shader values for
 * a build-grid overlay. Each active frame, Update reads the mode and toggle keys, raymarches the
 * mouse ray onto the terrain, snaps the hit to a doorway, the grid or an angle, finds the hovered
 * node, then sends left or right clicks to the action of the current mode. The network is built
 * lazily from the serialized data on first access and packed back before serialization. The static
 * Active flag is shared by every instance, so any instance can switch the tool on or off for all
 * of them.
 */
using MeldeTia.GameArea;
using System;
using System.Collections.Generic;
using MeldeTia.Terrain;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace MeldeTia
{
    /// <summary>
    /// Keeps tool state between frames: mode, path type, snap toggles, the chain's active node and
    /// the edit selection. Edits in this class go through Network, so OnBeforeSerialize can pack
    /// them into data.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Path Tool Controller")]
    public class PathToolController : MonoBehaviour, ISerializationCallbackReceiver
    {
        /// <summary>
        /// Digit keys 1 to 5 pick these in declaration order in HandleModeKeys. SetMode also drops
        /// the active chain and the selection.
        /// </summary>
        public enum PathMode { PlacePath, EditNode, Delete, DissolveNode, DeleteSegment }

        /// <summary>
        /// OnEnable fills targetCamera from Camera.main and terrain from the first
        /// TerrainController found, when they are null.
        /// </summary>
        [Header("References (auto-found if empty)")]
        [SerializeField] Camera targetCamera;
        /// <summary>
        /// When null, height sampling falls back to TerrainController.Active, and then to a height
        /// of 0.
        /// </summary>
        [SerializeField] TerrainController terrain;
        /// <summary>
        /// May be null: CurrentTypeWidth then returns 4, CycleType does nothing and WidthAlong
        /// passes a null type.
        /// </summary>
        [SerializeField] PathCatalog catalog;

        [Header("Snapping (metres / degrees)")]
        [Tooltip("Snap a placed node onto a building doorway within this distance (metres), so paths link to doors.")]
        [SerializeField] float doorwaySnapDistance = 3f;
        [Tooltip("Pick radius for selecting a node/segment in Edit and Delete modes.")]
        [SerializeField] float pickRadius = 4f;
        [Tooltip("Cell size when grid-snap is on, in metres.")]
        [SerializeField] float gridSize = 2f;
        [Tooltip("Angle increment when angle-snap is on, in degrees.")]
        [SerializeField] float angleStepDegrees = 15f;

        [Header("Width")]
        [Tooltip("Smallest allowed path width, in metres.")]
        [SerializeField] float minWidth = 0.5f;

        /// <summary>
        /// Serialized form of the network. Network reads it once, and OnBeforeSerialize writes it
        /// back.
        /// </summary>
        [SerializeField, HideInInspector] PathNetworkData data = new PathNetworkData();
        /// <summary>
        /// Null means the next Network access rebuilds the network from data.
        /// </summary>
        [NonSerialized] PathNetwork _network;

        PathMode _mode = PathMode.PlacePath;
        /// <summary>
        /// Index into catalog. SetSelectedType only floors it at 0, and CycleType wraps it by the
        /// catalog count.
        /// </summary>
        int _selectedType;
        bool _straight = true;
        bool _gridSnap = true;
        bool _angleSnap;

        // Cached shift state so grid-snap suppression is known outside Update.
        bool _shiftHeld;

        /// <summary>
        /// 0 means "use the type's default width". Positive values are at least minWidth (see
        /// CurrentWidth).
        /// </summary>
        float _currentWidth;
        /// <summary>
        /// Last node of the chain being placed; the next segment starts here. Null means the next
        /// click starts a new chain.
        /// </summary>
        PathNode _activeNode;
        /// <summary>
        /// Target of the edit-mode drag, tangent and flag actions. It is cleared on mode change, on
        /// deserialize and when the node is deleted or dissolved.
        /// </summary>
        PathNode _selectedNode;
        PathNode _hoveredNode;
        /// <summary>
        /// Handed to PathDoorwayDirectory.Collect on each active frame and cleared while the tool
        /// is inactive.
        /// </summary>
        readonly List<PathDoorway> _doorways = new List<PathDoorway>();
        bool _overDoorway;

        /// <summary>
        /// _hit holds the snapped cursor, not the raw terrain hit. It keeps its old value while
        /// _hasHit is false.
        /// </summary>
        bool _hasHit;
        Vector3 _hit;

        // ====== Public state ======
        public static bool Active { get; private set; }
        public static bool SuppressCameraZoom { get; private set; }

        public PathNetwork Network
        {
            get
            {
                // Built on first access. If data is null, the network stays empty.
                if (_network == null) { _network = new PathNetwork(); data?.ApplyTo(_network, catalog); }
                return _network;
            }
        }

        public PathCatalog Catalog => catalog;
        public TerrainController Terrain => terrain;
        public PathMode Mode => _mode;
        public int SelectedType => _selectedType;
        public bool Straight => _straight;
        public bool GridSnap => _gridSnap;
        public bool AngleSnap => _angleSnap;
        public PathNode ActiveNode => _activeNode;
        public PathNode SelectedNode => _selectedNode;
        public PathNode HoveredNode => _hoveredNode;
        public bool ShowNodeMarkers => Active;              // hide when paths not edited
        public bool HasCursor => _hasHit && Active;
        public Vector3 CursorWorld => _hit;
        /// <summary>
        /// Hidden while a node is hovered, because a click there reuses that node instead of
        /// creating one.
        /// </summary>
        public bool ShowPlacementGhost => HasCursor && _mode == PathMode.PlacePath && _hoveredNode == null;
        public IReadOnlyList<PathDoorway> Doorways => _doorways;
        public bool OverDoorway => _overDoorway;
        public float GridSize => gridSize;
        /// <summary>
        /// Same condition SnapCursor uses for grid rounding, with a held Shift as the suppression.
        /// </summary>
        public bool GridSnapActive => _gridSnap && !_shiftHeld && gridSize > 0.01f;
        public bool ShowGrid => HasCursor && _mode == PathMode.PlacePath && GridSnapActive;

        public float CurrentWidth
        {
            // 0 = use the type's default width. A positive value is a user's explicit choice, floored at minWidth.
            get => _currentWidth;
            // With minWidth 0.5: setting 0.2 gives 0.5, setting -1 gives 0 (type default), and
            // setting 3 gives 3.
            set => _currentWidth = value <= 0f ? 0f : Mathf.Max(minWidth, value);
        }

        /// <summary>The selected type's authored default width (the fallback width when none is entered); falls
        /// back to the universal default when there is no catalog/type.</summary>
        public float CurrentTypeWidth()
        {
            PathType type = catalog != null ? catalog.Get(_selectedType) : null;
            // Universal fallback of 4 m when there is no catalog or no type at the index.
            return type != null ? type.width : 4f;
        }

        /// <summary>The terrain height source, resolved each use so a <see cref="TerrainController"/>
        /// that becomes available after this controller's <see cref="OnEnable"/> is still picked up.</summary>
        public ITerrainHeightProvider HeightProvider
        {
            get
            {
                // Prefers the assigned terrain, then TerrainController.Active. A null result makes
                // TryCursorOnTerrain report no hit.
                if (terrain != null) return terrain.HeightProvider;
                return TerrainController.Active != null ? TerrainController.Active.HeightProvider : null;
            }
        }

        // ====== ISerializationCallbackReceiver ======
        public void OnBeforeSerialize()
        {
            // Packs only if a live network exists. Otherwise data is left as it was deserialized.
            if (_network != null) data.Pack(_network, catalog);
        }

        public void OnAfterDeserialize()
        {
            // Drops the live network so the next access rebuilds it from the newly deserialized
            // data. The chain and selection nodes belong to the discarded network, so they are
            // cleared too.
            _network = null;
            _activeNode = null;
            _selectedNode = null;
        }

        void OnEnable()
        {
            if (targetCamera == null) targetCamera = Camera.main;
            if (terrain == null) terrain = FindFirstObjectByType<TerrainController>();
        }

        void OnDisable()
        {
            // Active is static, so disabling this component turns the tool off for every instance.
            if (Active) Active = false;
            SuppressCameraZoom = false;
        }

        /// <summary>The node within pick radius of the current cursor hit, or null if none or if it is
        /// runtime resize-locked.</summary>
        public PathNode NodeUnderCursor()
        {
            if (!_hasHit) return null;
            PathNode n = Network.FindNearestNode(_hit, pickRadius);
            // Returns null for locked nodes without AllowAttach, but only in Play.
            return RuntimeResizeLocked(n) ? null : n;
        }

        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // G toggles the tool. Leaving it ends the chain but keeps the selection.
            if (keyboard != null && keyboard.gKey.wasPressedThisFrame)
            {
                Active = !Active;
                if (!Active) _activeNode = null;
            }

            if (!Active)
            {
                // While inactive, all cursor state is cleared so HasCursor, ShowGrid and the ghost
                // report false, and no click is handled.
                _hasHit = false;
                _hoveredNode = null;
                _overDoorway = false;
                _shiftHeld = false;
                _doorways.Clear();
                SuppressCameraZoom = false;
                return;
            }

            // Mode keys run before cursor snapping and clicks, so a mode change or toggle pressed
            // this frame already affects this frame's snap and click.
            HandleModeKeys(keyboard);
            _shiftHeld = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            PathDoorwayDirectory.Collect(_doorways);
            _hasHit = TryCursorOnTerrain(out Vector3 cursor);
            _overDoorway = false;
            if (_hasHit)
            {
                // A doorway snap takes precedence over grid and angle snap. Shift disables doorway
                // and grid snap, but angle snap still applies inside SnapCursor.
                if (_mode == PathMode.PlacePath && !_shiftHeld && TrySnapDoorway(cursor, out Vector3 doorway))
                {
                    _hit = doorway;
                    _overDoorway = true;
                }
                else
                {
                    _hit = SnapCursor(cursor, _shiftHeld);
                }
            }

            // PlacePath hovers the node a click would reuse (by node width). DeleteSegment hovers
            // nothing. Other modes hover the nearest non-hidden node within pickRadius.
            if (!_hasHit) _hoveredNode = null;
            else if (_mode == PathMode.PlacePath) _hoveredNode = SnapNodeAt(_hit);
            else if (_mode == PathMode.DeleteSegment) _hoveredNode = null;
            else _hoveredNode = Network.FindNearestNode(_hit, pickRadius, n => !RuntimeHidden(n));

            Mouse mouse = Mouse.current;
            if (mouse == null) return;
            // Clicks over UI never reach the world. pressed is true only on the first frame; held
            // stays true while the button is down.
            bool overUI = IsPointerOverUI();
            bool pressed = mouse.leftButton.wasPressedThisFrame && !overUI;
            bool held = mouse.leftButton.isPressed && !overUI;
            bool rmb = mouse.rightButton.wasPressedThisFrame && !overUI;

            switch (_mode)
            {
                case PathMode.PlacePath:
                    // The right button is handled before the left press, so pressing both in one
                    // frame ends the old chain and starts a new one at the click.
                    if (rmb) EndChain();      // RMB ends the current chain
                    if (pressed && _hasHit) PlaceOrExtendAt(_hit);
                    break;
                case PathMode.EditNode:
                    EditModeInput(keyboard, pressed, held);
                    break;
                case PathMode.Delete:
                    if (pressed && _hasHit) DeleteAt(_hit);
                    break;
                case PathMode.DissolveNode:
                    if (pressed && _hasHit) DissolveNodeAt(_hit);
                    break;
                case PathMode.DeleteSegment:
                    if (pressed && _hasHit) DeleteSegmentAt(_hit);
                    break;
            }
        }

        // ====== Mode-specific input ======
        void HandleModeKeys(Keyboard keyboard)
        {
            if (keyboard == null) return;
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                // Esc ends the current chain if one exists, else exits PathTool entirely.
                if (_activeNode != null) _activeNode = null;
                else Active = false;
                return;
            }
            // Else-if chain: only one mode changes per frame, and the lowest digit wins.
            if (keyboard.digit1Key.wasPressedThisFrame) SetMode(PathMode.PlacePath);
            else if (keyboard.digit2Key.wasPressedThisFrame) SetMode(PathMode.EditNode);
            else if (keyboard.digit3Key.wasPressedThisFrame) SetMode(PathMode.Delete);
            else if (keyboard.digit4Key.wasPressedThisFrame) SetMode(PathMode.DissolveNode);
            else if (keyboard.digit5Key.wasPressedThisFrame) SetMode(PathMode.DeleteSegment);
            if (keyboard.tabKey.wasPressedThisFrame) CycleType();
            if (keyboard.xKey.wasPressedThisFrame) _straight = !_straight;
            if (keyboard.cKey.wasPressedThisFrame) _gridSnap = !_gridSnap;
            if (keyboard.vKey.wasPressedThisFrame) _angleSnap = !_angleSnap;
        }

        void EditModeInput(Keyboard keyboard, bool pressed, bool held)
        {
            // A press selects the node within pickRadius. With none in range, SelectNodeAt sets
            // the selection to null.
            if (pressed && _hasHit) SelectNodeAt(_hit);
            if (_selectedNode == null) return;
            bool shift = keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
            // The press that selects a node only selects it; the drag starts on the next frame.
            if (held && !pressed && _hasHit)
            {
                if (shift) SetSelectedTangentTo(_hit);
                else MoveSelectedTo(_hit);
            }
            if (keyboard != null && keyboard.tKey.wasPressedThisFrame) ClearSelectedTangent();
            if (keyboard != null && keyboard.bKey.wasPressedThisFrame) ToggleSelectedNodeSquareEnd();
            if (keyboard != null && (keyboard.deleteKey.wasPressedThisFrame || keyboard.backspaceKey.wasPressedThisFrame))
                DeleteSelected();
        }

        public void SetMode(PathMode mode)
        {
            _mode = mode;
            _activeNode = null;
            _selectedNode = null;
        }
        public void SetSelectedType(int index) => _selectedType = Mathf.Max(0, index);
        public void CycleType()
        {
            // With Count 3: 0→1→2→0. An out-of-range 7 becomes 8 % 3 = 2.
            if (catalog != null && catalog.Count > 0)
                _selectedType = (_selectedType + 1) % catalog.Count;
        }
        public void SetStraight(bool straight) => _straight = straight;
        public void SetGridSnap(bool on) => _gridSnap = on;
        public void SetAngleSnap(bool on) => _angleSnap = on;
        /// <summary>
        /// Clamped to 1–90 degrees on set.
        /// </summary>
        public float AngleStep { get => angleStepDegrees; set => angleStepDegrees = Mathf.Clamp(value, 1f, 90f); }

        public void SetActive(bool value)
        {
            Active = value;
            if (!value) _activeNode = null;
        }

        static bool IsPointerOverUI() => EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        /// <summary>Per-node marker visibility — hides runtime-hidden nodes.</summary>
        public bool IsNodeMarkerVisible(PathNode node) => node != null && !RuntimeHidden(node);
        // Runtime enforcement: Locked-but-NOT-AllowAttach nodes are hidden in Play.
        bool RuntimeHidden(PathNode node) => node != null && node.Locked && !node.AllowAttach
            && Application.isPlaying;

        /// <summary>Ends the current chain so the next placement click starts a fresh one.</summary>
        public void EndChain() => _activeNode = null;

        // ====== Per-node settings ======
        /// <summary>Sets the selected node's own width (m), floored at minWidth. 0 = use the
        /// type's default width. Returns false if no node selected.</summary>
        public bool SetSelectedNodeWidth(float width)
        {
            if (_selectedNode == null) return false;
            // Same rule as CurrentWidth. The node is marked dirty so the network registers the
            // change.
            _selectedNode.Width = width <= 0f ? 0f : Mathf.Max(minWidth, width);
            Network.MarkNodeDirty(_selectedNode);
            return true;
        }

        /// <summary>The selected node's runtime lock.</summary>
        public bool SelectedNodeLocked => _selectedNode != null && _selectedNode.Locked;

        public bool SetSelectedNodeLocked(bool locked)
        {
            if (_selectedNode == null) return false;
            // Unlike width, NonNavigable and SquareEnd, Locked and AllowAttach changes do not call
            // MarkNodeDirty.
            _selectedNode.Locked = locked;
            return true;
        }

        /// <summary>The selected node's attach exception — when true it stays visible and editable while
        /// runtime-locked.</summary>
        public bool SelectedNodeAllowAttach => _selectedNode != null && _selectedNode.AllowAttach;

        public bool SetSelectedNodeAllowAttach(bool allow)
        {
            if (_selectedNode == null) return false;
            _selectedNode.AllowAttach = allow;
            return true;
        }

        /// <summary>The selected node's non-navigable flag.</summary>
        public bool SelectedNodeNonNavigable => _selectedNode != null && _selectedNode.NonNavigable;

        public bool SetSelectedNodeNonNavigable(bool nonNavigable)
        {
            if (_selectedNode == null) return false;
            _selectedNode.NonNavigable = nonNavigable;
            Network.MarkNodeDirty(_selectedNode);
            return true;
        }

        /// <summary>The selected node's square-end flag.</summary>
        public bool SelectedNodeSquareEnd => _selectedNode != null && _selectedNode.SquareEnd;

        public bool SetSelectedNodeSquareEnd(bool square)
        {
            if (_selectedNode == null) return false;
            _selectedNode.SquareEnd = square;
            Network.MarkNodeDirty(_selectedNode);
            return true;
        }

        public bool ToggleSelectedNodeSquareEnd()
        {
            // Returns false when nothing is selected, without calling the setter.
            return _selectedNode != null && SetSelectedNodeSquareEnd(!_selectedNode.SquareEnd);
        }

        // ====== Mode actions ======
        /// <summary>Places at cursor or extends chain. Returns the new (or existing-snapped) node.</summary>
        public PathNode PlaceOrExtendAt(Vector3 point)
        {
            PathNode node = ResolveNodeAt(point, out bool isNew);
            if (node == null) return null;
            // The first click, or a click on the active node itself, only sets the chain start; no
            // segment is added.
            if (_activeNode == null || _activeNode == node)
            {
                _activeNode = node;          // first vertex of the chain (or clicked same node as active)
                return node;
            }
            // Tangents are baked for the chain's previous node only if it has none, so a tangent
            // the user set is kept. The end node is baked only if it was just created, so existing
            // nodes keep their shape.
            Network.AddSegment(_activeNode, node, _selectedType, _straight);
            if (!_activeNode.HasTangent) PathSpline.BakeTangent(Network, _activeNode);
            if (isNew) PathSpline.BakeTangent(Network, node);
            _activeNode = node;
            return node;
        }

        PathNode ResolveNodeAt(Vector3 point, out bool isNew)
        {
            PathNetwork network = Network;
            isNew = false;

            // Order of resolution: reuse an existing node within its half width, then split a
            // nearby segment, else create a fresh node.
            PathNode near = SnapNodeAt(point);
            if (near != null) return near;

            // Searches at unlimited range. The width test below decides whether the click is
            // actually on the segment.
            PathSegment seg = network.FindNearestSegment(point, float.MaxValue, out Vector3 onSeg);
            if (seg != null)
            {
                // Clicking on the segment body places a node that shares the segment's footprint width, so the
                // split doesn't suddenly narrow or widen the path at the click point.
                float segWidth = WidthAlong(seg, onSeg);
                // Example: a segment 4 m wide at the foot point splits only if the click is within
                // 2 m of it in XZ.
                if (WithinXZ(point, onSeg, 0.5f * segWidth))
                {
                    // The split happens at the projected foot point, not at the raw click. If
                    // SplitSegmentAt returns null, so does this method, and PlaceOrExtendAt does
                    // nothing.
                    PathNode split = network.SplitSegmentAt(seg, ClampToGround(onSeg));
                    if (split != null)
                    {
                        split.Width = segWidth;
                        isNew = true;
                    }
                    return split;
                }
            }

            PathNode fresh = network.AddNode(ClampToGround(point));
            // A fresh node takes the explicit width if one is set, else the type default.
            fresh.Width = _currentWidth > 0f ? _currentWidth : CurrentTypeWidth();
            isNew = true;
            return fresh;
        }

        PathNode SnapNodeAt(Vector3 point)
        {
            // Finds the nearest non-hidden node at any distance, then keeps it only within that
            // node's half width. A node 6 m wide therefore catches clicks up to 3 m away, whatever
            // pickRadius is.
            PathNode n = Network.FindNearestNode(point, float.MaxValue, node => !RuntimeHidden(node));
            if (n == null) return null;
            if (!WithinXZ(point, n.Position, NodeHalfWidth(n))) return null;
            return n;
        }

        /// <summary>Half the node's snap width: its own width, else the selected type's default width.</summary>
        float NodeHalfWidth(PathNode node)
        {
            // Widths of 0.01 or below count as unset and use the selected type's default.
            float w = (node != null && node.Width > 0.01f) ? node.Width : CurrentTypeWidth();
            return 0.5f * w;
        }

        static bool WithinXZ(Vector3 a, Vector3 b, float radius)
        {
            // Height is ignored; only the horizontal distance counts.
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>Width of the path segment at <paramref name="onSeg"/> — eased between the effective widths
        /// of the segment's two endpoints.</summary>
        float WidthAlong(PathSegment seg, Vector3 onSeg)
        {
            PathType type = catalog != null ? catalog.Get(seg.TypeIndex) : null;
            float wA = PathFootprint.EffectiveWidth(seg.A, type);
            float wB = PathFootprint.EffectiveWidth(seg.B, type);

            Vector3 a = seg.A.Position;
            Vector3 d = seg.B.Position - a;
            d.y = 0f;
            float lenSq = d.x * d.x + d.z * d.z;
            // Projects onSeg onto A→B in XZ and clamps the result to 0–1. A zero-length segment
            // gives t = 0, which is A's width.
            float t = lenSq > 1e-6f ? Mathf.Clamp01(((onSeg.x - a.x) * d.x + (onSeg.z - a.z) * d.z) / lenSq) : 0f;
            // Example: t = 0.25 gives k = 0.0625 × 2.5 = 0.156. With wA = 2 and wB = 6, the width
            // is 2 + 4 × 0.156 ≈ 2.63.
            float k = t * t * (3f - 2f * t);      // smoothstep ease
            return Mathf.Lerp(wA, wB, k);
        }

        // Mode actions no-op on runtime-locked geometry.
        bool RuntimeLocked(PathNode node) => node != null && node.Locked && Application.isPlaying;
        /// <summary>Like <see cref="RuntimeLocked"/> but exempts <see cref="PathNode.AllowAttach"/> nodes.</summary>
        bool RuntimeResizeLocked(PathNode node) => RuntimeLocked(node) && !node.AllowAttach;
        /// <summary>
        /// Both ends must be locked. A segment with one unlocked end can still be deleted.
        /// </summary>
        bool RuntimeLockedSegment(PathSegment seg) => seg != null && RuntimeLocked(seg.A) && RuntimeLocked(seg.B);

        public PathNode SelectNodeAt(Vector3 point)
        {
            PathNode n = Network.FindNearestNode(point, pickRadius);
            // Blocks every locked node in Play, AllowAttach ones included, which NodeUnderCursor
            // would return.
            _selectedNode = RuntimeLocked(n) ? null : n;  // never select a runtime-locked node
            return _selectedNode;
        }

        public void MoveSelectedTo(Vector3 point)
        {
            if (_selectedNode == null) return;
            Vector3 oldPosition = _selectedNode.Position;
            // Curve bounds are read before the move so the old area is dirtied as well as the new
            // one; otherwise stale geometry could remain where the path used to run.
            bool hasBounds = Network.GetIncidentCurveBounds(_selectedNode, out float oldMinX, out float oldMaxX,
                out float oldMinZ, out float oldMaxZ);
            _selectedNode.Position = ClampToGround(point);
            // The tangent is rebaked after every move, whether or not the node already had one.
            PathSpline.BakeTangent(Network, _selectedNode);
            Network.MarkNodeDirty(_selectedNode, oldPosition);
            if (hasBounds) Network.MarkRegionDirty(oldMinX, oldMaxX, oldMinZ, oldMaxZ);
        }

        public void SetSelectedTangentTo(Vector3 point)
        {
            if (_selectedNode == null) return;
            Vector3 t = point - _selectedNode.Position;
            t.y = 0f;
            // 0.04 is 0.2 m squared, so drags shorter than 0.2 m from the node are ignored.
            if (t.sqrMagnitude < 0.04f) return;  // ignore near-zero drags (no tangent)
            bool hasBounds = Network.GetIncidentCurveBounds(_selectedNode, out float oldMinX, out float oldMaxX,
                out float oldMinZ, out float oldMaxZ);
            // The tangent is the flat offset to the cursor, so its length follows the drag
            // distance.
            _selectedNode.Tangent = t;
            _selectedNode.HasTangent = true;
            Network.MarkNodeDirty(_selectedNode);
            if (hasBounds) Network.MarkRegionDirty(oldMinX, oldMaxX, oldMinZ, oldMaxZ);
        }

        public void ClearSelectedTangent()
        {
            // Nothing changes and nothing is dirtied when there is no tangent to clear.
            if (_selectedNode == null || !_selectedNode.HasTangent) return;
            bool hasBounds = Network.GetIncidentCurveBounds(_selectedNode, out float oldMinX, out float oldMaxX,
                out float oldMinZ, out float oldMaxZ);
            _selectedNode.HasTangent = false;
            Network.MarkNodeDirty(_selectedNode);
            if (hasBounds) Network.MarkRegionDirty(oldMinX, oldMaxX, oldMinZ, oldMaxZ);
        }

        public void DeleteSelected()
        {
            if (_selectedNode == null) return;
            // No lock check here; SelectNodeAt already refuses locked nodes in Play.
            Network.RemoveNode(_selectedNode);
            if (_activeNode == _selectedNode) _activeNode = null;
            _selectedNode = null;
        }

        public void DeleteAt(Vector3 point)
        {
            PathNetwork network = Network;
            // A node in range takes priority over segments. A locked node in range blocks the
            // segment fallback as well, because of the early return.
            PathNode nodeHit = network.FindNearestNode(point, pickRadius);
            if (nodeHit != null)
            {
                if (RuntimeLocked(nodeHit)) return;       // can't delete a runtime-locked node
                network.RemoveNode(nodeHit);
                if (_activeNode == nodeHit) _activeNode = null;
                if (_selectedNode == nodeHit) _selectedNode = null;
                return;
            }

            PathSegment seg = network.FindNearestSegment(point, pickRadius, out _);
            if (seg != null && !RuntimeLockedSegment(seg)) network.RemoveSegment(seg);
        }

        public void DissolveNodeAt(Vector3 point)
        {
            PathNetwork network = Network;
            // Hidden nodes are skipped in the search, and other locked nodes are then rejected in
            // Play.
            PathNode node = network.FindNearestNode(point, pickRadius, n => !RuntimeHidden(n));
            if (node == null || RuntimeLocked(node)) return;   // no-op on runtime-locked geometry
            PathSegment mergedSegment = network.DissolveNode(node);
            if (_activeNode == node) _activeNode = null;
            if (_selectedNode == node) _selectedNode = null;
            // When DissolveNode returns a merged segment, its ends are baked only if they have no
            // tangent of their own.
            if (mergedSegment != null)
            {
                if (!mergedSegment.A.HasTangent) PathSpline.BakeTangent(network, mergedSegment.A);
                if (!mergedSegment.B.HasTangent) PathSpline.BakeTangent(network, mergedSegment.B);
            }
        }

        public void DeleteSegmentAt(Vector3 point)
        {
            PathSegment seg = Network.FindNearestSegment(point, pickRadius, out _);
            if (seg != null && !RuntimeLockedSegment(seg)) Network.RemoveSegment(seg);
        }

        // ====== Cursor math ======
        public Vector3 ClampToGround(Vector3 p)
        {
            // Runtime net boundary clamp: a path node can never escape the playable map.
            if (Application.isPlaying && GameAreaSystem.Active != null)
                p = GameAreaSystem.Active.ClampInside(p);
            // The incoming y is discarded: the height always comes from the terrain at the
            // (possibly clamped) XZ.
            float h = SampleHeight(p.x, p.z);
            return new Vector3(p.x, h, p.z);
        }

        public Vector3 SnapCursor(Vector3 p) => SnapCursor(p, false);

        public Vector3 SnapCursor(Vector3 p, bool suppressGridSnap)
        {
            if (_gridSnap && !suppressGridSnap && gridSize > 0.01f)
            {
                // With gridSize 2: x = 3.1 gives Round(1.55) = 2, so 4; z = -0.9 gives
                // Round(-0.45) = 0, so 0.
                p.x = Mathf.Round(p.x / gridSize) * gridSize;
                p.z = Mathf.Round(p.z / gridSize) * gridSize;
            }
            // Runs after grid rounding and rotates the point about the active node while keeping
            // its distance, so the result can land off the grid.
            if (_angleSnap && _mode == PathMode.PlacePath && _activeNode != null && angleStepDegrees > 0.01f)
            {
                Vector3 o = _activeNode.Position;
                Vector3 d = new Vector3(p.x - o.x, 0f, p.z - o.z);
                float len = d.magnitude;
                if (len > 0.01f)
                {
                    // Atan2(x, z) measures the angle from +Z toward +X, which is why Sin gives x
                    // and Cos gives z below. With a 15° step, 37° becomes Round(2.47) × 15 = 30°.
                    float angle = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                    float snappedRad = Mathf.Round(angle / angleStepDegrees) * angleStepDegrees * Mathf.Deg2Rad;
                    p.x = o.x + Mathf.Sin(snappedRad) * len;
                    p.z = o.z + Mathf.Cos(snappedRad) * len;
                }
            }
            p.y = SampleHeight(p.x, p.z);
            return p;
        }

        bool TrySnapDoorway(Vector3 raw, out Vector3 point)
        {
            point = default;
            if (_doorways.Count == 0) return false;
            // Starts at the squared limit, so only doorways within range can win. Because the test
            // is `<=`, a later doorway at an equal distance replaces an earlier one.
            float best = doorwaySnapDistance * doorwaySnapDistance;
            bool found = false;
            Vector3 bestPoint = default;
            for (int i = 0; i < _doorways.Count; i++)
            {
                Vector3 p = _doorways[i].Point;
                float dx = p.x - raw.x, dz = p.z - raw.z;
                float d2 = dx * dx + dz * dz;
                if (d2 <= best) { best = d2; bestPoint = p; found = true; }
            }
            // The height comes from the terrain at the doorway's XZ, not from the doorway point's
            // own y.
            if (found) point = new Vector3(bestPoint.x, SampleHeight(bestPoint.x, bestPoint.z), bestPoint.z);
            return found;
        }

        float SampleHeight(float x, float z)
        {
            if (terrain != null) return terrain.SampleHeight(x, z);
            return TerrainController.Active != null ? TerrainController.Active.SampleHeight(x, z) : 0f;
        }

        /// <summary>Raymarch the mouse ray against the terrain height field; pick the first crossing.</summary>
        bool TryCursorOnTerrain(out Vector3 hit)
        {
            hit = default;
            if (targetCamera == null) return false;
            ITerrainHeightProvider provider = HeightProvider;   // refreshed each call
            if (provider == null) return false;
            var mouse = Mouse.current;
            // Without a mouse, the ray goes through the screen origin.
            Vector3 screenPos = mouse != null ? (Vector3)mouse.position.ReadValue() : Vector3.zero;
            Ray ray = targetCamera.ScreenPointToRay(screenPos);
            return RayMarch(ray, provider, out hit);
        }

        public static bool RayMarch(Ray ray, ITerrainHeightProvider provider, out Vector3 hit)
        {
            hit = default;

            // t is the last distance known to be above the terrain, and delta is the height above
            // the terrain. The step is half that height, clamped to 0.5–25 m, so it is long far
            // above the ground and short near it.
            float t = 0f;
            float prevDelta = ray.origin.y - provider.SampleHeight(ray.origin.x, ray.origin.z);
            float distance = 0f;
            float step = Mathf.Clamp(Mathf.Abs(prevDelta) * 0.5f, 0.5f, 25f);

            while (distance < 5000f)
            {
                distance += step;
                Vector3 p = ray.GetPoint(distance);
                float delta = p.y - provider.SampleHeight(p.x, p.z);
                // A hit needs a crossing from above to at-or-below. A ray that starts below the
                // ground only hits after rising above it and then coming back down.
                if (delta <= 0f && prevDelta > 0f)
                {
                    float lo = t, hi = distance;
                    // Twelve halvings shrink the bracket by 4096, so a 25 m step is narrowed to
                    // about 6 mm.
                    for (int i = 0; i < 12; i++)
                    {
                        float mid = (lo + hi) * 0.5f;
                        Vector3 m = ray.GetPoint(mid);
                        if (m.y - provider.SampleHeight(m.x, m.z) > 0f) lo = mid; else hi = mid;
                    }
                    Vector3 refined = ray.GetPoint((lo + hi) * 0.5f);
                    hit = new Vector3(refined.x, provider.SampleHeight(refined.x, refined.z), refined.z);
                    return true;
                }
                t = distance;
                prevDelta = delta;
                // Below the terrain, delta is negative and the step clamps to the 0.5 m minimum.
                step = Mathf.Clamp(delta * 0.5f, 0.5f, 25f);
            }
            return false;
        }

        public bool TryGetPendingPreview(out Vector3 from, out Vector3 to, out bool show)
        {
            from = to = default;
            show = false;
            // Returns the same value as show. from is the chain's active node, and to is the
            // snapped cursor.
            if (_mode != PathMode.PlacePath || _activeNode == null || !HasCursor) return false;
            from = _activeNode.Position;
            to = _hit;
            show = true;
            return true;
        }
    }

    /// <summary>Global shader params driving the build-grid overlay: <see cref="Show"/> sets the grid colour,
    /// cursor falloff, cell size and line width; <see cref="Hide"/> clears the colour.</summary>
    public static class PathGridOverlay
    {
        /// <summary>
        /// Property IDs are looked up once and reused for every Set call.
        /// </summary>
        static readonly int GridColorId    = Shader.PropertyToID("_BuildGridColor");
        static readonly int GridCursorId   = Shader.PropertyToID("_BuildGridCursor");
        static readonly int GridParamsId   = Shader.PropertyToID("_BuildGridParams");
        static readonly int GridFrameId    = Shader.PropertyToID("_BuildGridFrame");

        public static void Show(Vector3 cursorWorld, float cellSize, Color color, float falloffRadius,
                                float falloffFade, float lineWidth)
        {
            float cs = Mathf.Max(0.01f, cellSize);
            float fr = Mathf.Max(0f, falloffRadius);
            float ff = Mathf.Max(0.01f, falloffFade);
            Shader.SetGlobalColor(GridColorId, color);
            // Packs the cursor XZ, the inner falloff radius and the outer radius (radius plus
            // fade).
            Shader.SetGlobalVector(GridCursorId, new Vector4(cursorWorld.x, cursorWorld.z, fr, fr + ff));
            // The line width is floored at 0.001 and halved before it is sent.
            Shader.SetGlobalVector(GridParamsId, new Vector4(cs, Mathf.Max(0.001f, lineWidth) * 0.5f, 0f, 0f));
            Shader.SetGlobalVector(GridFrameId, new Vector4(0f, 0f, 1f, 0f));
        }

        public static void Hide()
        {
            // Only the colour is reset; the other globals keep the values from the last Show.
            Shader.SetGlobalColor(GridColorId, new Color(0f, 0f, 0f, 0f));
        }
    }
}
