// Stand-in for the Unity engine: the Input System's gamepad.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A gamepad. None is ever connected here: all is empty and current is null.</summary>
    public class Gamepad
    {
        public static IReadOnlyList<Gamepad> all { get; } = Array.Empty<Gamepad>();

        public static Gamepad current { get; }

        public StickControl leftStick { get; } = new StickControl();

        public StickControl rightStick { get; } = new StickControl();

        public DpadControl dpad { get; } = new DpadControl();

        public ButtonControl buttonSouth { get; } = new ButtonControl();

        public ButtonControl buttonEast { get; } = new ButtonControl();
    }
}
