/*
 * Static slot that holds one doorway source; Register replaces any previous source, and Collect
 * fills a list from it.
 */
using System.Collections.Generic;

namespace MeldeTia
{
    public static class PathDoorwayDirectory
    {
        static IPathDoorwaySource _source;

        public static void Register(IPathDoorwaySource source)
        {
            _source = source;
        }

        public static void Unregister(IPathDoorwaySource source)
        {
            // Clears the slot only if this exact instance is registered, so a stale source cannot
            // remove a newer one.
            if (ReferenceEquals(_source, source))
            {
                _source = null;
            }
        }

        public static bool Collect(List<PathDoorway> result)
        {
            result.Clear();
            if (_source == null)
            {
                return false;
            }

            _source.CollectDoorways(result);
            return result.Count > 0;
        }
    }
}
