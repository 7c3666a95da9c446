// Stand-in for the Unity engine: a text asset.
namespace UnityEngine
{
    /// <summary>A text resource; the game only loads and holds it.</summary>
    public class TextAsset : Object
    {
    }
}
