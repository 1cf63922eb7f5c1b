/*
 * Keeps a dictionary of terrain chunks keyed by level and grid position, and rebuilds the drawn
 * set on each Update. Each rebuild walks down from the root, refines where the camera is close,
 * and falls back to the parent when any of its four children still lacks height data. Nodes
 * without height that are met during the walk are queued, sorted nearest-first, and baked (height,
 * then paint) within a per-frame budget. After that, colliders are maintained or purged, and nodes
 * not visited for more than 45 frames are released with their textures, collider and grass. The
 * frame counter is the shared state: every visited node is stamped with it, and eviction compares
 * against it. RefreshRegion and RefreshAll re-fill existing nodes after edits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Camera-driven quadtree of terrain chunks. Each update selects the finest ready nodes around the
    /// camera, bakes a limited number of pending nodes nearest-first, maintains colliders and evicts
    /// nodes that haven't been visited for a while.
    /// </summary>
    public partial class TerrainQuadtree
    {
        /// <summary>
        /// A node last stamped at frame 100 survives through frame 145 (threshold 100) and is
        /// released at frame 146 (threshold 101).
        /// </summary>
        private const int EvictGraceFrames = 45;

        private readonly TerrainConfig _config;
        private readonly ITerrainHeightProvider _source;
        private readonly Transform _parent;
        private readonly TerrainEditData _editData;
        private Vector3 _camPos;
        private int _frame;

        public ITerrainPaintOverlay PaintOverlay;

        /// <summary>
        /// Owns every chunk that has GPU resources; ReleaseNode is the only place entries are
        /// removed.
        /// </summary>
        private readonly Dictionary<NodeKey, TerrainChunk> _nodes = new Dictionary<NodeKey, TerrainChunk>();
        /// <summary>
        /// Rebuilt by each SelectPass with the finest height-ready nodes that cover the camera's
        /// neighbourhood.
        /// </summary>
        private readonly List<TerrainChunk> _selected = new List<TerrainChunk>();
        /// <summary>
        /// Filled during selection and drained nearest-first by DrainBuilds; SelectPass clears it
        /// on every pass.
        /// </summary>
        private readonly List<NodeKey> _pendingBuild = new List<NodeKey>();
        private readonly List<NodeKey> _pendingCollider = new List<NodeKey>();
        /// <summary>
        /// Holds keys to remove so the dictionary is not changed while it is being enumerated.
        /// </summary>
        private readonly List<NodeKey> _scratch = new List<NodeKey>();

        public bool CollidersEnabled = true;

        /// <summary>
        /// editData may be null; it is passed as-is to ChunkPaintTexture.Refresh.
        /// </summary>
        public TerrainQuadtree(TerrainConfig config, ITerrainHeightProvider source, Transform parent, TerrainEditData editData = null)
        {
            _config = config;
            _source = source;
            _parent = parent;
            _editData = editData;
        }

        public IReadOnlyList<TerrainChunk> SelectedNodes => _selected;
        public int NodeCount => _nodes.Count;
        public int SelectedCount => _selected.Count;
        public int PendingBuildCount => _pendingBuild.Count;

        /// <summary>
        /// Scans every node on each read.
        /// </summary>
        public int ColliderCount
        {
            get
            {
                int n = 0;
                foreach (TerrainChunk chunk in _nodes.Values)
                {
                    if (chunk.HasCollider) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// With drainAll set, every queued node is baked at once and a second SelectPass runs, so
        /// the newly ready nodes are selected in the same call instead of on the next one.
        /// </summary>
        public void Update(Vector3 cameraPosition, bool drainAll = false)
        {
            _camPos = cameraPosition;
            _frame++;

            SelectPass();
            DrainBuilds(drainAll);
            if (drainAll) SelectPass();

            // Colliders run after building so they see this frame's height data; eviction runs
            // last so nodes touched by this frame's selection are not released.
            if (CollidersEnabled) UpdateColliders();
            else PurgeColliders();

            Evict();
        }

        private void SelectPass()
        {
            _selected.Clear();
            _pendingBuild.Clear();
            Select(0, 0, 0);
        }

        /// <summary>
        /// The root at (0, 0, 0) covers the whole world, and each child halves the node size. Every
        /// visited node gets the current frame stamp, which is what keeps it alive through Evict.
        /// </summary>
        private void Select(int level, int x, int y)
        {
            float size = _config.NodeSize(level);
            Vector3 origin = NodeOrigin(level, x, y, size);
            TerrainChunk node = EnsureNode(level, x, y, origin, size);
            node.LastSeenFrame = _frame;

            // Splits only while the camera's XZ distance to the node square is below size times
            // splitFactor; for example, with size 512 and splitFactor 1.5 a camera within 768 m of
            // the square refines it.
            if (level < _config.maxLevel && NearestDist(origin, size) < size * _config.splitFactor)
            {
                int cx = x * 2;
                int cy = y * 2;
                int childLevel = level + 1;

                // Non-short-circuit so every missing child gets queued for building.
                if (ChildReady(childLevel, cx, cy) & ChildReady(childLevel, cx + 1, cy) & ChildReady(childLevel, cx, cy + 1) & ChildReady(childLevel, cx + 1, cy + 1))
                {
                    Select(childLevel, cx, cy);
                    Select(childLevel, cx + 1, cy);
                    Select(childLevel, cx, cy + 1);
                    Select(childLevel, cx + 1, cy + 1);
                    return;
                }
            }

            // A node is reached here either because it is not split or because one of its children
            // is not ready, in which case this coarser node is drawn instead.
            if (node.HeightReady)
            {
                _selected.Add(node);
                return;
            }
            // If the node has no height yet, it is queued and nothing is drawn for it this frame.
            _pendingBuild.Add(new NodeKey(level, x, y));
        }

        /// <summary>
        /// Creates and stamps the child even when it is not ready, so a child still waiting to be
        /// baked is not evicted.
        /// </summary>
        private bool ChildReady(int level, int x, int y)
        {
            float size = _config.NodeSize(level);
            Vector3 origin = NodeOrigin(level, x, y, size);
            TerrainChunk node = EnsureNode(level, x, y, origin, size);
            node.LastSeenFrame = _frame;
            if (node.HeightReady) return true;
            _pendingBuild.Add(new NodeKey(level, x, y));
            return false;
        }

        /// <summary>
        /// Creates nodes lazily with the config's maxHeight; the key and the node's grid position
        /// always carry the same level, x and y.
        /// </summary>
        private TerrainChunk EnsureNode(int level, int x, int y, Vector3 origin, float size)
        {
            NodeKey key = new NodeKey(level, x, y);
            if (_nodes.TryGetValue(key, out TerrainChunk node)) return node;
            node = new TerrainChunk(level, new Vector2Int(x, y), origin, size, _config.maxHeight);
            _nodes.Add(key, node);
            return node;
        }

        /// <summary>
        /// Sorting first means that, with a small budget, the nodes closest to the camera are baked
        /// first.
        /// </summary>
        private void DrainBuilds(bool drainAll)
        {
            if (_pendingBuild.Count == 0) return;
            SortNearest(_pendingBuild);

            int budget = drainAll ? _pendingBuild.Count : _config.nodeBuildsPerFrame;
            while (budget-- > 0 && _pendingBuild.Count > 0)
            {
                NodeKey key = _pendingBuild[0];
                _pendingBuild.RemoveAt(0);
                // The node may have been evicted, or may have been baked already under a duplicate
                // key, so both cases are skipped.
                if (_nodes.TryGetValue(key, out TerrainChunk node) && !node.HeightReady)
                {
                    ChunkHeightTexture.Bake(node, _config, _source);
                    // The infinite bounds make the paint refresh cover the whole new node.
                    ChunkPaintTexture.Refresh(node, _config, _editData, PaintOverlay,
                        float.NegativeInfinity, float.NegativeInfinity, float.PositiveInfinity, float.PositiveInfinity);
                    node.LastSeenFrame = _frame;
                }
            }
        }

        /// <summary>
        /// The root is stamped on every update, so it is never evicted; subtrees the camera has
        /// left age out and are released.
        /// </summary>
        private void Evict()
        {
            int threshold = _frame - EvictGraceFrames;
            _scratch.Clear();
            foreach (KeyValuePair<NodeKey, TerrainChunk> pair in _nodes)
            {
                if (pair.Value.LastSeenFrame < threshold) _scratch.Add(pair.Key);
            }
            foreach (NodeKey key in _scratch)
            {
                ReleaseNode(key);
            }
        }

        /// <summary>
        /// Edges that only touch still count as overlapping: a node spanning x 0..64 is refreshed
        /// for a region starting at minX 64.
        /// </summary>
        public void RefreshRegion(float minX, float minZ, float maxX, float maxZ, bool height, bool paint, bool colliders = true)
        {
            foreach (TerrainChunk node in _nodes.Values)
            {
                float x0 = node.WorldOrigin.x;
                float z0 = node.WorldOrigin.z;
                float x1 = x0 + node.Size;
                float z1 = z0 + node.Size;
                if (x1 < minX || x0 > maxX || z1 < minZ || z0 > maxZ) continue;
                RefreshNode(node, height, paint, colliders, minX, minZ, maxX, maxZ);
            }
        }

        public void RefreshAll(bool height, bool paint, bool colliders = true)
        {
            foreach (TerrainChunk node in _nodes.Values)
            {
                RefreshNode(node, height, paint, colliders,
                    float.NegativeInfinity, float.NegativeInfinity, float.PositiveInfinity, float.PositiveInfinity);
            }
        }

        /// <summary>
        /// Height is refilled only on nodes that already have height data. A collider is rebaked in
        /// place, and when Rebake returns false it is released and baked again. Paint is refreshed
        /// whether or not height is ready. Any height or paint change marks grass as stale.
        /// </summary>
        private void RefreshNode(TerrainChunk node, bool height, bool paint, bool colliders, float minX, float minZ, float maxX, float maxZ)
        {
            if (height && node.HeightReady)
            {
                ChunkHeightTexture.Refill(node, _config, _source, minX, minZ, maxX, maxZ);
                if (colliders && node.HasCollider && !TerrainColliderBaker.Rebake(node.Collider, node, _config, _source))
                {
                    ReleaseCollider(node);
                    node.Collider = TerrainColliderBaker.Bake(node, _config, _source, _parent);
                }
            }
            if (paint)
            {
                ChunkPaintTexture.Refresh(node, _config, _editData, PaintOverlay, minX, minZ, maxX, maxZ);
            }
            if ((height || paint) && node.HasGrass)
            {
                node.GrassReady = false;
            }
        }

        /// <summary>
        /// The grid starts at minus WorldHalf on both axes, and y maps to world Z; for example,
        /// with WorldHalf 1024 and size 512, x = 3 gives origin X 3 * 512 - 1024 = 512.
        /// </summary>
        private Vector3 NodeOrigin(int level, int x, int y, float size)
        {
            return new Vector3(x * size - _config.WorldHalf, 0f, y * size - _config.WorldHalf);
        }

        /// <summary>
        /// The camera is clamped into the square to find its nearest point, so the result is 0
        /// inside the node. For example, a camera at (10, 5) and a node at 0..8 give a nearest
        /// point of (8, 5) and a distance of 2.
        /// </summary>
        private float NearestDist(Vector3 origin, float size)
        {
            float nx = Mathf.Clamp(_camPos.x, origin.x, origin.x + size);
            float nz = Mathf.Clamp(_camPos.z, origin.z, origin.z + size);
            float dx = _camPos.x - nx;
            float dz = _camPos.z - nz;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private void SortNearest(List<NodeKey> keys)
        {
            keys.Sort((a, b) => KeyDist(a).CompareTo(KeyDist(b)));
        }

        private float KeyDist(NodeKey k)
        {
            float size = _config.NodeSize(k.Level);
            return NearestDist(NodeOrigin(k.Level, k.X, k.Y, size), size);
        }

        /// <summary>
        /// Runs on every update while colliders are disabled.
        /// </summary>
        private void PurgeColliders()
        {
            if (_pendingCollider.Count > 0) _pendingCollider.Clear();
            foreach (TerrainChunk node in _nodes.Values)
            {
                if (node.HasCollider) ReleaseCollider(node);
            }
        }

        private void ReleaseNode(NodeKey key)
        {
            if (!_nodes.TryGetValue(key, out TerrainChunk node)) return;
            ReleaseCollider(node);
            ChunkHeightTexture.Release(node);
            ChunkPaintTexture.Release(node);
            TerrainGrassChunk.Release(node);
            _nodes.Remove(key);
        }

        private static void ReleaseCollider(TerrainChunk node)
        {
            if (node.Collider == null) return;
            TerrainColliderBaker.Release(node.Collider);
            node.Collider = null;
        }

        /// <summary>
        /// Keys are copied first because ReleaseNode removes entries from _nodes.
        /// </summary>
        public void Dispose()
        {
            _scratch.Clear();
            foreach (NodeKey key in _nodes.Keys)
            {
                _scratch.Add(key);
            }
            foreach (NodeKey key in _scratch)
            {
                ReleaseNode(key);
            }
            _nodes.Clear();
            _selected.Clear();
            _pendingBuild.Clear();
            _pendingCollider.Clear();
        }

        private bool IsMissing(NodeKey k)
        {
            return !_nodes.ContainsKey(k);
        }

        /// <summary>
        /// Equality covers all three fields; the hash mixes them with the multiplier 397.
        /// </summary>
        private readonly struct NodeKey : IEquatable<NodeKey>
        {
            public readonly int Level;
            public readonly int X;
            public readonly int Y;

            public NodeKey(int level, int x, int y)
            {
                Level = level;
                X = x;
                Y = y;
            }

            public bool Equals(NodeKey o)
            {
                return Level == o.Level && X == o.X && Y == o.Y;
            }

            public override bool Equals(object o)
            {
                return o is NodeKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return (Level * 397 ^ X) * 397 ^ Y;
            }
        }
    }
}
