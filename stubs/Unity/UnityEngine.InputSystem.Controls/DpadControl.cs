// Stand-in for the Unity engine: the Input System's d-pad control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A d-pad, released.</summary>
    public class DpadControl
    {
        public ButtonControl left { get; } = new ButtonControl();

        public ButtonControl right { get; } = new ButtonControl();
    }
}
