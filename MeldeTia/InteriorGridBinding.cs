using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Binds a building's interior light grid texture and its mapping parameters onto a
    /// material property block. Nothing is bound when the view has no grid texture.
    /// </summary>
    public static class InteriorGridBinding
    {
        static readonly int GridId = Shader.PropertyToID("_InteriorLightGrid");
        static readonly int ParamsId = Shader.PropertyToID("_InteriorGridParams");

        public static void Bind(MaterialPropertyBlock block, BuildingView view)
        {
            // An absent texture leaves the block's existing values as they are, so a building
            // without a grid keeps whatever the block held before.
            if (block == null || view == null || view.InteriorGridTexture == null) return;
            block.SetTexture(GridId, view.InteriorGridTexture);
            block.SetVector(ParamsId, view.InteriorGridParams);
        }
    }
}
