/// <summary>
/// Where player input comes from: none, touch, gamepad, or keyboard and mouse.
/// </summary>
public enum InputSourceType : byte
{
    None = 0,
    Touch = 1,
    Gamepad = 2,
    KeyboardMouse = 3
}
