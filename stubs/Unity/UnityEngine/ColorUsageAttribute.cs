// Stand-in for the Unity engine: the [ColorUsage] attribute (editor metadata, held for the code's sake only).
using System;

namespace UnityEngine
{
    /// <summary>Inspector hint: the colour picker's alpha and HDR options.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ColorUsageAttribute : PropertyAttribute
    {
        public ColorUsageAttribute(bool showAlpha, bool hdr)
        {
        }
    }
}
