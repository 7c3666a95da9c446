// Stand-in for the Unity engine: the mesh a sprite is drawn with.
namespace UnityEngine
{
    /// <summary>A full quad or a tight outline; held as state.</summary>
    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }
}
