// Stand-in for the Unity engine: a sprite, state only.
namespace UnityEngine
{
    /// <summary>A region of a texture, held as state.</summary>
    public class Sprite : Object
    {
        // For Addressables' blank placeholders and Create.
        internal Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public static Sprite Create(
            Texture2D texture,
            Rect rect,
            Vector2 pivot,
            float pixelsPerUnit = 100f,
            uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight,
            Vector4 border = default)
        {
            return new Sprite { texture = texture };
        }
    }
}
