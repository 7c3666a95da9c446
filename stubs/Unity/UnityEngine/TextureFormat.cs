// Stand-in for the Unity engine: pixel formats.
namespace UnityEngine
{
    /// <summary>A texture's pixel format; held as state.</summary>
    public enum TextureFormat
    {
        RGBA32 = 4
    }
}
