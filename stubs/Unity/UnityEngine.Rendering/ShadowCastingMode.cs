// Stand-in for the Unity engine: how a renderer casts shadows.
namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows; held as state.</summary>
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}
