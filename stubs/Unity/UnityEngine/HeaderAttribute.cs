// Stand-in for the Unity engine: the [Header] attribute (editor metadata, held for the code's sake only).
using System;

namespace UnityEngine
{
    /// <summary>Inspector hint: a heading above the field.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : PropertyAttribute
    {
        public HeaderAttribute(string header)
        {
        }
    }
}
