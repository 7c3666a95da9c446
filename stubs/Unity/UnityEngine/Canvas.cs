// Stand-in for the Unity engine: a UI canvas.
namespace UnityEngine
{
    /// <summary>The root of a UI tree; nothing is drawn, so it holds no state the game reads.</summary>
    public class Canvas : Behaviour
    {
    }
}
