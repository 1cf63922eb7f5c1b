using UnityEngine;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// Keeps a chunk's UnityEngine.TerrainCollider in sync with its heights through
    /// TerrainData.SetHeights. Heights are sampled from the source across the chunk,
    /// in parallel, and normalised by the configured maximum height.
    /// </summary>
    public static class TerrainColliderBaker
    {
        // A new collider object under parent at the chunk's origin: a TerrainCollider over its own
        // TerrainData of nodeResolution samples, chunk-sized and maxHeight tall, filled by Rebake.
        public static GameObject Bake(TerrainChunk chunk, TerrainConfig config, ITerrainHeightProvider source, Transform parent)
        {
            var go = new GameObject($"TerrainCollider L{chunk.Level} {chunk.Coord.x},{chunk.Coord.y}");
            go.transform.SetParent(parent, false);
            go.transform.position = chunk.WorldOrigin;
            var data = new TerrainData { heightmapResolution = config.nodeResolution };
            data.size = new Vector3(chunk.Size, config.maxHeight, chunk.Size);
            go.AddComponent<TerrainCollider>().terrainData = data;
            Rebake(go, chunk, config, source);
            return go;
        }

        public static bool Rebake(GameObject colliderObject, TerrainChunk chunk, TerrainConfig config, ITerrainHeightProvider source)
        {
            // The rebake fails when there is no collider object, no TerrainCollider or no
            // TerrainData, and the caller gets false.
            if (colliderObject == null || !colliderObject.TryGetComponent<TerrainCollider>(out var col) || col.terrainData == null) return false;

            int res = config.nodeResolution;
            var data = col.terrainData;
            // SetHeights below writes a full res x res block from (0,0), so a TerrainData of any
            // other resolution is refused rather than half written.
            if (data.heightmapResolution != res) return false;

            var heights = new float[res, res];
            FillHeights(heights, chunk, config, source, res);
            data.SetHeights(0, 0, heights);
            return true;
        }

        static void FillHeights(float[,] heights, TerrainChunk chunk, TerrainConfig config, ITerrainHeightProvider source, int res)
        {
            // World spacing between samples. A 64 m chunk at res 65 gives a 1 m step.
            float step = chunk.Size / (res - 1);
            // TerrainData heights are normalised to 0..1, so every world height is divided by
            // maxHeight and clamped.
            float invMax = 1f / config.maxHeight;
            float ox = chunk.WorldOrigin.x, oz = chunk.WorldOrigin.z;
            // Each row is filled in parallel, so source.SampleHeight must be safe to call from
            // several threads at once.
            System.Threading.Tasks.Parallel.For(0, res, z =>
            {
                float wz = oz + z * step;
                for (int x = 0; x < res; x++)
                    heights[z, x] = Mathf.Clamp01(source.SampleHeight(ox + x * step, wz) * invMax);
            });
        }

        // Destroys the collider's TerrainData and then the collider object itself.
        public static void Release(GameObject colliderObject)
        {
            if (colliderObject == null) return;
            // The TerrainData is destroyed first. Destroying the object alone would leave the data
            // asset orphaned.
            if (colliderObject.TryGetComponent<TerrainCollider>(out var col) && col.terrainData != null)
                TerrainObjects.Destroy(col.terrainData);
            TerrainObjects.Destroy(colliderObject);
        }
    }
}
