// Stand-in for the Unity engine: the Input System's touchscreen.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A touchscreen. None is connected here, so current is null.</summary>
    public class Touchscreen : Pointer
    {
        public new static Touchscreen current { get; }

        public IReadOnlyList<TouchControl> touches { get; } = new[] { new TouchControl(), new TouchControl() };
    }
}
