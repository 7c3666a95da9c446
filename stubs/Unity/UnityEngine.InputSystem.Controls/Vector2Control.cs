// Stand-in for the Unity engine: the Input System's two-axis control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A two-axis value, at rest.</summary>
    public class Vector2Control
    {
        public Vector2 ReadValue()
        {
            return Vector2.zero;
        }
    }
}
