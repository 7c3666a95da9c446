// Stand-in for the Unity engine: the Input System's touch control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>One finger's slot on a touchscreen, lifted.</summary>
    public class TouchControl
    {
        public ButtonControl press { get; } = new ButtonControl();

        public Vector2Control position { get; } = new Vector2Control();
    }
}
