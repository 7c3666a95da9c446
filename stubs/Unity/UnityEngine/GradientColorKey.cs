// Stand-in for the Unity engine: a colour key of a Gradient.
using System;

namespace UnityEngine
{
    /// <summary>A colour at a time in 0..1.</summary>
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }
}
