// Stand-in for the Unity engine: a sprite renderer, state only.
namespace UnityEngine
{
    /// <summary>Draws a sprite: sprite, tint, draw mode, size and shader user value, held as state.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public SpriteDrawMode drawMode { get; set; }

        public Vector2 size { get; set; } = Vector2.one;

        // The per-renderer value the sprite shader would read; only stored.
        private uint shaderUserValue;

        public void SetShaderUserValue(uint value)
        {
            shaderUserValue = value;
        }
    }
}
