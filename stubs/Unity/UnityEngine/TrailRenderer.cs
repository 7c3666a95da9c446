// Stand-in for the Unity engine: a trail renderer, state only.
namespace UnityEngine
{
    /// <summary>Draws a trail behind a moving object: its settings, held as state.</summary>
    public class TrailRenderer : Renderer
    {
        public Gradient colorGradient { get; set; } = new Gradient();

        public bool emitting { get; set; } = true;

        public float time { get; set; } = 5f;

        public float widthMultiplier { get; set; } = 1f;

        /// <summary>Drops the trail drawn so far; there is none here.</summary>
        public void Clear()
        {
        }
    }
}
