// Stand-in for the Unity engine: the screen's size in pixels.
namespace UnityEngine
{
    /// <summary>The screen's size: a portrait phone's, which the start's taps are laid out on.</summary>
    public static class Screen
    {
        public static int width => 1080;

        public static int height => 1920;
    }
}
