// Stand-in for the Unity engine: the [Range] attribute (editor metadata, held for the code's sake only).
using System;

namespace UnityEngine
{
    /// <summary>Inspector hint: a slider between min and max (no clamping at run time).</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }
}
