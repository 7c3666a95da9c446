// Stand-in for the Unity engine: the Input System's keyboard.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A keyboard. None is connected until the start connects one to hold its keys; a reset disconnects it.</summary>
    public class Keyboard
    {
        static Keyboard()
        {
            EngineLoop.Resetting += () => current = null;
        }

        public static Keyboard current { get; private set; }

        public KeyControl leftArrowKey { get; } = new KeyControl();

        public KeyControl rightArrowKey { get; } = new KeyControl();

        public KeyControl aKey { get; } = new KeyControl();

        public KeyControl dKey { get; } = new KeyControl();

        public KeyControl eKey { get; } = new KeyControl();

        public KeyControl spaceKey { get; } = new KeyControl();

        /// <summary>The connected keyboard, connected now if none was.</summary>
        public static Keyboard Connect()
        {
            return current ??= new Keyboard();
        }
    }
}
