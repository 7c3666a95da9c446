// Stand-in for the Unity engine: the Input System's keyboard.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A keyboard. None is connected here, so current is null.</summary>
    public class Keyboard
    {
        public static Keyboard current { get; }

        public KeyControl leftArrowKey { get; } = new KeyControl();

        public KeyControl rightArrowKey { get; } = new KeyControl();

        public KeyControl aKey { get; } = new KeyControl();

        public KeyControl dKey { get; } = new KeyControl();

        public KeyControl eKey { get; } = new KeyControl();

        public KeyControl spaceKey { get; } = new KeyControl();
    }
}
