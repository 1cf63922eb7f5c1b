// Stand-in for the Unity engine, written for this project: a compute shader asset, blank (the game's kernels
// are GPU work and are not written): bindings are taken and dispatches compute nothing.
namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        internal ComputeShader()
        {
        }

        /// <summary>Every kernel name is taken as present (the game's compute shaders are not written).</summary>
        public bool HasKernel(string name) => true;

        public int FindKernel(string name) => 0;

        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer)
        {
        }

        public void SetTexture(int kernelIndex, int nameID, Texture texture)
        {
        }

        public void SetFloat(int nameID, float val)
        {
        }

        public void SetInt(int nameID, int val)
        {
        }

        public void SetVector(int nameID, Vector4 val)
        {
        }

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }
    }
}
