// Stand-in for the Unity engine: the Input System's axis control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>One axis of a control, at rest.</summary>
    public class AxisControl
    {
        public float ReadValue()
        {
            return 0f;
        }
    }
}
