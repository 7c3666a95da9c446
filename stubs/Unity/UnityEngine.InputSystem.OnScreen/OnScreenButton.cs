// Stand-in for the Unity engine: an on-screen button of the Input System.
namespace UnityEngine.InputSystem.OnScreen
{
    /// <summary>An on-screen control that would press a gamepad button; no input is fed, so it only holds its switch.</summary>
    public class OnScreenButton : UnityEngine.MonoBehaviour
    {
    }
}
