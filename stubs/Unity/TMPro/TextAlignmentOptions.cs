// Stand-in for the Unity engine: TextMeshPro's text alignment.
namespace TMPro
{
    /// <summary>Where a text sits in its box; held as state.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }
}
