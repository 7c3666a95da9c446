// Stand-in for the Unity engine: an alpha key of a Gradient.
using System;

namespace UnityEngine
{
    /// <summary>An alpha at a time in 0..1.</summary>
    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }
}
