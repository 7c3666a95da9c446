// Stand-in for the Unity engine: the Input System's stick control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A thumbstick, at rest.</summary>
    public class StickControl : Vector2Control
    {
        public AxisControl x { get; } = new AxisControl();
    }
}
