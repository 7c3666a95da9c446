// Stand-in for the Unity engine: the Input System's button control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button, released.</summary>
    public class ButtonControl
    {
        public bool isPressed => false;

        public bool wasPressedThisFrame => false;
    }
}
