// Stand-in for the Unity engine: TextMeshPro's wrapping modes.
namespace TMPro
{
    /// <summary>Whether a text wraps; held as state.</summary>
    public enum TextWrappingModes
    {
        Normal
    }
}
