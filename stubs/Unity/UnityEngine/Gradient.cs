// Stand-in for the Unity engine: a colour gradient (state only).
using System;

namespace UnityEngine
{
    /// <summary>Colour and alpha keys along 0..1; held for the renderers, never drawn.</summary>
    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        private GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
