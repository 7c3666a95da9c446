// Stand-in for the Unity engine: the 2D sprite namespace.
namespace UnityEngine.U2D
{
    /// <summary>A sprite atlas; src only imports its namespace.</summary>
    public class SpriteAtlas : UnityEngine.Object
    {
    }
}
