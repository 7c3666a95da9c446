// Stand-in for the Unity engine: how a sprite renderer lays out its sprite.
namespace UnityEngine
{
    /// <summary>Simple, nine-sliced or tiled drawing; held as state.</summary>
    public enum SpriteDrawMode
    {
        Simple,
        Sliced
    }
}
