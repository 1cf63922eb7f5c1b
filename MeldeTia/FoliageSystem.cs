using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// The single authoritative store of placed foliage instances. Editing, future baking/export, and any
    /// later world sim all read from here; only the renderer projects it into GPU instance table(s) (one
    /// per type). No GameObjects per tree, no per-tree colliders, no per-frame allocation. Mirrors the
    /// building system's shape so save/load and dirty hooks are consistent.
    /// </summary>
    public class FoliageSystem
    {
        // ---- Change tracking (for save/load & level export) ----
        // Separate channels so any subscriber gets the change kind it cares about:
        //  - Clear and NotifyChanged() bump Revision (structural: re-pack once).
        //  - Add bumps AddRevision and records the instance in AddedInstances.
        //  - Remove/RemoveWithin bump RemoveRevision and record the instances in RemovedInstances.
        //  - Transform edits (move / turn / scale) only bump EditRevision and are recorded in a dirty
        //    set, so the transform writer can re-pack just those instances instead of the whole table.
        public IReadOnlyList<FoliageInstance> Items => _items;
        public int Revision { get; private set; }          // structural only
        public int AddRevision { get; private set; }       // bumps on Add
        public int RemoveRevision { get; private set; }    // bumps on Remove/RemoveWithin
        public IReadOnlyList<FoliageInstance> AddedInstances => _added;
        /// <summary>
        /// The added, removed and dirty lists grow until their reader clears them; nothing here
        /// clears them on its own.
        /// </summary>
        public void ClearAdded() { _added.Clear(); }
        public IReadOnlyList<FoliageInstance> RemovedInstances => _removed;
        public void ClearRemoved() { _removed.Clear(); }
        public int EditRevision { get; private set; }      // transform edits
        // Per-instance edits since the last ClearDirty — lets the GPU writer update a few slots
        // instead of re-packing the whole table.
        public IReadOnlyList<FoliageInstance> DirtyInstances => _dirty;
        public void ClearDirty() { _dirty.Clear(); }

        private readonly List<FoliageInstance> _items = new List<FoliageInstance>();
        private readonly List<FoliageInstance> _dirty = new List<FoliageInstance>();
        private readonly List<FoliageInstance> _added = new List<FoliageInstance>();
        private readonly List<FoliageInstance> _removed = new List<FoliageInstance>();

        /// <summary>
        /// Null items are ignored. Duplicates are not checked, so the same instance can be added
        /// twice.
        /// </summary>
        public void Add(FoliageInstance item)
        {
            if (item == null) return;
            _items.Add(item);
            _added.Add(item);
            AddRevision++;
        }

        public void Remove(FoliageInstance item)
        {
            // Only an instance that was really in the list is recorded as removed, so a second
            // Remove of the same item does nothing.
            if (item != null && _items.Remove(item))
            {
                _removed.Add(item);
                RemoveRevision++;
            }
        }

        public void Clear()
        {
            // An empty system leaves Revision alone, so clearing an already empty store triggers
            // no re-pack.
            if (_items.Count == 0) return;
            // Cleared items are not copied into RemovedInstances; readers learn of a clear only
            // through Revision.
            _items.Clear();
            Revision++;
        }

        /// <summary>
        /// Structural change (add/remove/clear/load). Subscribers that watch Revision do a full re-pack.
        /// </summary>
        public void NotifyChanged()
        {
            Revision++;
        }

        /// <summary>
        /// Transform-only edit of a known instance (move / turn / scale). Does NOT bump Revision, so
        /// subscribers that re-pack on Revision leave everything alone. Records the change per
        /// instance and bumps EditRevision. A null instance falls back to a structural change.
        /// </summary>
        public void NotifyChanged(FoliageInstance inst)
        {
            if (inst == null)
            {
                NotifyChanged();
                return;
            }
            // Coalesce: the brush re-sends the same instance continuously while holding; one entry is enough.
            if (_dirty.Count == 0 || _dirty[_dirty.Count - 1] != inst) _dirty.Add(inst);
            EditRevision++;
        }

        /// <summary>Nearest instance within maxDistance of the point, or null.</summary>
        public FoliageInstance FindNearest(Vector3 point, float maxDistance)
        {
            FoliageInstance best = null;
            // A ties rule of <= means the last item at the same distance wins; a negative
            // maxDistance still squares to a positive range.
            float bestSq = maxDistance * maxDistance;
            for (int i = 0; i < _items.Count; i++)
            {
                float sq = (_items[i].Position - point).sqrMagnitude;
                if (sq <= bestSq) { bestSq = sq; best = _items[i]; }
            }
            return best;
        }

        /// <summary>True if any instance of ANY type lies within radius of the point — the spacing check
        /// so trees of different kinds still keep their distance.</summary>
        public bool AnyWithin(Vector3 point, float radius)
        {
            float r2 = radius * radius;
            for (int i = 0; i < _items.Count; i++)
            {
                float dx = _items[i].Position.x - point.x;
                float dz = _items[i].Position.z - point.z;
                // Height is ignored, so a tree directly above or below still counts as within
                // range.
                if (dx * dx + dz * dz <= r2) return true;
            }
            return false;
        }

        /// <summary>Removes every instance within radius of the point (XZ) and returns how many were removed.</summary>
        public int RemoveWithin(Vector3 point, float radius)
        {
            float r2 = radius * radius;
            int removed = 0;
            // Walking backwards keeps the remaining indices valid after each RemoveAt.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                float dx = _items[i].Position.x - point.x;
                float dz = _items[i].Position.z - point.z;
                if (dx * dx + dz * dz <= r2)
                {
                    _removed.Add(_items[i]);
                    _items.RemoveAt(i);
                    removed++;
                }
            }
            // One bump covers the whole stroke however many trees were removed; RemovedInstances
            // still lists each one.
            if (removed > 0) RemoveRevision++;
            return removed;
        }
    }
}
