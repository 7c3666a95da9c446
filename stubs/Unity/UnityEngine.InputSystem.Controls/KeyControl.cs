// Stand-in for the Unity engine: the Input System's key control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A keyboard key, released.</summary>
    public class KeyControl : ButtonControl
    {
    }
}
