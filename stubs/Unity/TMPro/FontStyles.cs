// Stand-in for the Unity engine: TextMeshPro's font styles.
using System;

namespace TMPro
{
    /// <summary>Style flags of a text; held as state.</summary>
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1
    }
}
