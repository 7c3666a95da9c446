// Stand-in for the Unity engine: a texture, state only.
namespace UnityEngine
{
    /// <summary>An image's size, held as state.</summary>
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }
}
