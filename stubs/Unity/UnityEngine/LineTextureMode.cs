// Stand-in for the Unity engine: how a line renderer maps its texture.
namespace UnityEngine
{
    /// <summary>How a texture runs along a line; held as state.</summary>
    public enum LineTextureMode
    {
        Stretch
    }
}
