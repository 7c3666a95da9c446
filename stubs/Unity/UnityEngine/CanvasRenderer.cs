// Stand-in for the Unity engine: a canvas renderer.
namespace UnityEngine
{
    /// <summary>The UI drawing of a graphic; nothing is drawn, so it has no state the game reads.</summary>
    public class CanvasRenderer : Component
    {
    }
}
