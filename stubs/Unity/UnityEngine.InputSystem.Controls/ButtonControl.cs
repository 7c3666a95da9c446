// Stand-in for the Unity engine: the Input System's button control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button, released unless the start holds it down for a while (Hold).</summary>
    public class ButtonControl
    {
        private float releaseTime;

        public bool isPressed => Time.time < releaseTime;

        public bool wasPressedThisFrame => false;

        /// <summary>Pressed from now for that many seconds of game time, as a finger kept on it.</summary>
        public void Hold(float seconds)
        {
            releaseTime = Time.time + seconds;
        }
    }
}
