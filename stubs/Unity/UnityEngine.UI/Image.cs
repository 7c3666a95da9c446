// Stand-in for the Unity engine: a UI image, state only.
namespace UnityEngine.UI
{
    /// <summary>Shows a sprite: sprite, fill and aspect, held as state.</summary>
    public class Image : Graphic
    {
        private float fill = 1f;

        public Sprite sprite { get; set; }

        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }

        public bool preserveAspect { get; set; }
    }
}
