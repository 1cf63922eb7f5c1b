using UnityEngine;
using UnityEngine.Rendering;

namespace MeldeTia.Terrain
{
    /// <summary>
    /// GPU data for one quadtree node's grass, stored on <see cref="TerrainChunk"/>.
    ///
    /// Buffer sizing: a node's pool holds as many blades as the scatter grid has cells; it is
    /// reallocated whenever the requested capacity changes. The indirect-args buffer's instance count
    /// field is fed by the append counter via GraphicsBuffer.CopyCount.
    /// </summary>
    public static class TerrainGrassChunk
    {
        /// <summary>
        /// 48 bytes per blade; the scatter shader's struct must match this stride exactly.
        /// </summary>
        public const int InstanceStride = 3 * 4 * 4; // 12 floats per blade

        /// <summary>
        /// Allocates the node's instance pool and indirect-args buffer for <paramref name="capacity"/>
        /// blades; reallocates both if the existing pool has a different size, and resets the append
        /// counter. When the pool already fits, only the counter is reset.
        /// </summary>
        public static void EnsureBuffers(TerrainChunk node, int capacity)
        {
            // Zero or negative capacity would make GraphicsBuffer creation fail, so at least one
            // slot is always kept.
            capacity = Mathf.Max(1, capacity);
            if (node.GrassInstances == null || node.GrassCapacity != capacity)
            {
                // Both buffers are recreated together, so the args buffer is never left tied to a
                // freed pool.
                Release(node);
                node.GrassInstances = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.Append,
                    capacity, InstanceStride);
                // args: indexCount, instanceCount (copied back from the counter each rebuild), startIndex,
                // baseVertex, startInstance
                node.GrassArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, 5 * 4);
                node.GrassCapacity = capacity;
            }

            // Runs every call, so a rescatter appends from zero instead of after the previous
            // blades.
            node.GrassInstances.SetCounterValue(0);
        }

        /// <summary>
        /// Releases both buffers and clears the build-state fields. GraphicsBuffers hold native GPU
        /// resources that the garbage collector will not reliably return promptly, so this must run
        /// wherever a node's grass leaves the picture.
        /// </summary>
        public static void Release(TerrainChunk node)
        {
            if (node.GrassInstances != null)
            {
                node.GrassInstances.Release();
                node.GrassInstances = null;
            }

            if (node.GrassArgs != null)
            {
                node.GrassArgs.Release();
                node.GrassArgs = null;
            }

            // GrassGen is left as is; GrassReady being false is enough to make the node
            // non-current.
            node.GrassCapacity = 0;
            node.GrassReady = false;
        }
    }
}
