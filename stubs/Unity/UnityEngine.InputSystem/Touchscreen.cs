// Stand-in for the Unity engine: the Input System's touchscreen.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A touchscreen. None is connected until the start connects one to drag a finger on it; a reset disconnects it.</summary>
    public class Touchscreen : Pointer
    {
        static Touchscreen()
        {
            EngineLoop.Resetting += () => current = null;
        }

        public new static Touchscreen current { get; private set; }

        public IReadOnlyList<TouchControl> touches { get; } = new[] { new TouchControl(), new TouchControl() };

        /// <summary>The connected touchscreen, connected now if none was.</summary>
        public static Touchscreen Connect()
        {
            return current ??= new Touchscreen();
        }
    }
}
