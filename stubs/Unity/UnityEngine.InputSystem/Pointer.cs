// Stand-in for the Unity engine: the Input System's pointer.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A mouse, pen or touch pointer. None is connected here, so current is null.</summary>
    public class Pointer
    {
        public static Pointer current { get; }

        public Vector2Control position { get; } = new Vector2Control();

        public ButtonControl press { get; } = new ButtonControl();
    }
}
