using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia.Terrain
{
    public partial class TerrainQuadtree
    {
        private readonly HashSet<TerrainChunk> _wantCollider = new HashSet<TerrainChunk>();

        /// <summary>
        /// Keeps colliders on the selected nodes near the camera and small enough, baking at most
        /// colliderBakesPerFrame a frame, nearest first; nodes that no longer qualify lose theirs.
        /// The queue outlives the frame, so a node evicted while queued is skipped.
        /// </summary>
        private void UpdateColliders()
        {
            _wantCollider.Clear();
            foreach (TerrainChunk node in _selected)
            {
                if (node.Size > _config.colliderMaxNodeSize || NearestDist(node.WorldOrigin, node.Size) > _config.colliderRange) continue;
                _wantCollider.Add(node);
                NodeKey key = new NodeKey(node.Level, node.Coord.x, node.Coord.y);
                if (!node.HasCollider && !_pendingCollider.Contains(key)) _pendingCollider.Add(key);
            }

            foreach (TerrainChunk node in _nodes.Values)
            {
                if (node.HasCollider && !_wantCollider.Contains(node)) ReleaseCollider(node);
            }

            SortNearest(_pendingCollider);
            int budget = _config.colliderBakesPerFrame;
            while (budget > 0 && _pendingCollider.Count > 0)
            {
                NodeKey key = _pendingCollider[0];
                _pendingCollider.RemoveAt(0);
                if (IsMissing(key)) continue;
                TerrainChunk node = _nodes[key];
                if (node.HasCollider || !node.HeightReady || !_wantCollider.Contains(node)) continue;
                node.Collider = TerrainColliderBaker.Bake(node, _config, _source, _parent);
                budget--;
            }
        }
    }
}
