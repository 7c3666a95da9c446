// Stand-in for the Unity engine: renderers, state only.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>What draws a GameObject: its switch, material, sorting and overrides, held as state.</summary>
    public class Renderer : Component
    {
        private readonly MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public int sortingOrder { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.CopyFrom(propertyBlock);
        }
    }
}
