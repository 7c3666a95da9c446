// Stand-in for the Unity engine: the Input System's two-axis control.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A two-axis value, at rest unless the start moves it (Move).</summary>
    public class Vector2Control
    {
        private Vector2 from;
        private Vector2 to;
        private float startTime;
        private float duration;

        public Vector2 ReadValue()
        {
            return duration <= 0f ? to : Vector2.Lerp(from, to, (Time.time - startTime) / duration);
        }

        /// <summary>From one value to another, evenly over that many seconds of game time from now, as a finger dragged.</summary>
        public void Move(Vector2 start, Vector2 end, float seconds)
        {
            from = start;
            to = end;
            startTime = Time.time;
            duration = seconds;
        }
    }
}
