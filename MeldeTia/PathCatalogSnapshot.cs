/*
 * Copies the per-type path settings out of a PathCatalog into a fixed array of value structs,
 * which callers then read by index. From walks indices 0 to Count-1. For each PathType it takes
 * WantsMesh and surfaceLift from the type itself, and the curb width and height from
 * PathCrossSection. Null types become zeroed entries.
 */
namespace MeldeTia {

    /// Light background-safe path catalog data.

    public sealed class PathCatalogSnapshot {
        /// <summary>
        /// The settings kept for each catalog index. A default value has WantsMesh false and all
        /// sizes zero.
        /// </summary>
        public readonly struct TypeData {
            public readonly bool WantsMesh;
            public readonly float SurfaceLift;
            public readonly float CurbWidth;
            public readonly float CurbHeight;

            public TypeData(bool wantsMesh, float surfaceLift, float curbWidth, float curbHeight) {
                WantsMesh = wantsMesh;
                SurfaceLift = surfaceLift;
                CurbWidth = curbWidth;
                CurbHeight = curbHeight;
            }
        }

        private readonly TypeData[] _types;

        public int Count { get { return _types.Length; } }

        public PathCatalogSnapshot(TypeData[] types) {
            // A null array is treated as an empty catalog, so Count is 0 rather than a null
            // dereference.
            _types = types ?? System.Array.Empty<TypeData>();
        }

        public TypeData Get(int index) {
            // An out-of-range index returns the zeroed default instead of throwing, so callers see
            // it as a type that wants no mesh.
            if (index<0 || index>=_types.Length) return default(TypeData);
            return _types[index];
        }

        public static PathCatalogSnapshot From(PathCatalog catalog) {
            // A null catalog gives an empty snapshot, and the loop never dereferences it.
            int count = catalog != null ? catalog.Count : 0;
            TypeData[] types = new TypeData[count];
            for (int i=0;i<count;i++) {
                PathType t = catalog.Get(i);
                types[i] = t != null
                    ? new TypeData(t.WantsMesh, t.surfaceLift, PathCrossSection.CurbWidth(t), PathCrossSection.CurbHeight(t))
                    : default(TypeData);
            }
            return new PathCatalogSnapshot(types);
        }
    }

}
