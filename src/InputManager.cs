using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Reads the devices once per frame: keyboard, gamepad, pointer and up to two touches. Move and
/// aim are held as values for LocalInputRouter to read; launch, ability and touch begin/end are
/// raised as events. A device that is absent reports nothing.
/// </summary>
public class InputManager : MonoBehaviour
{
    private const int TouchCount = 2;

    private readonly bool[] touchWasPressed = new bool[TouchCount];
    private readonly Vector2[] touchPositions = new Vector2[TouchCount];
    private Vector2 primaryTouchStartPosition;

    public event Action OnLaunchTriggered;
    public event Action OnAbilityActivationTriggered;
    /// <summary>
    /// Position in screen pixels, time in seconds, and whether it is the first finger.
    /// </summary>
    public event Action<Vector2, float, bool> OnStartTouch;
    public event Action<Vector2, float, bool> OnEndTouch;

    public float CurrentMoveInput { get; private set; }
    public Vector2 CurrentAimInput { get; private set; }
    public Vector2 CurrentPointerPosition { get; private set; }
    public bool IsPointerPressed { get; private set; }
    public bool IsPrimaryTouchActive => touchWasPressed[0];
    /// <summary>
    /// From where the first finger went down to where it is now; zero while it is up.
    /// </summary>
    public Vector2 CurrentPrimarySwipeVector => IsPrimaryTouchActive ? touchPositions[0] - primaryTouchStartPosition : Vector2.zero;
    public Vector2 CurrentFingerPosition => touchPositions[0];
    public Vector2 CurrentSecondFingerPosition => touchPositions[1];

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        Gamepad gamepad = Gamepad.current;
        Pointer pointer = Pointer.current;

        CurrentMoveInput = ResolveMoveInput(keyboard, gamepad);
        CurrentAimInput = gamepad != null ? gamepad.rightStick.ReadValue() : Vector2.zero;
        CurrentPointerPosition = pointer != null ? pointer.position.ReadValue() : Vector2.zero;
        IsPointerPressed = pointer != null && pointer.press.isPressed;
        UpdateTouches(Touchscreen.current);

        if ((keyboard != null && keyboard.spaceKey.wasPressedThisFrame)
            || (gamepad != null && gamepad.buttonSouth.wasPressedThisFrame))
        {
            OnLaunchTriggered?.Invoke();
        }

        if ((keyboard != null && keyboard.eKey.wasPressedThisFrame)
            || (gamepad != null && gamepad.buttonEast.wasPressedThisFrame))
        {
            OnAbilityActivationTriggered?.Invoke();
        }
    }

    private void OnDisable()
    {
        // Fingers still down are ended, so the router does not keep a touch that will never lift.
        for (int index = 0; index < TouchCount; index++)
        {
            if (touchWasPressed[index])
            {
                touchWasPressed[index] = false;
                OnEndTouch?.Invoke(touchPositions[index], Time.time, index == 0);
            }
        }

        CurrentMoveInput = 0f;
        CurrentAimInput = Vector2.zero;
        IsPointerPressed = false;
    }

    /// <summary>
    /// Keys win over the gamepad; on the gamepad the larger of stick and d-pad wins.
    /// </summary>
    private static float ResolveMoveInput(Keyboard keyboard, Gamepad gamepad)
    {
        float keys = 0f;
        if (keyboard != null)
        {
            if (keyboard.leftArrowKey.isPressed || keyboard.aKey.isPressed)
            {
                keys -= 1f;
            }

            if (keyboard.rightArrowKey.isPressed || keyboard.dKey.isPressed)
            {
                keys += 1f;
            }
        }

        if (keys != 0f || gamepad == null)
        {
            return keys;
        }

        float stickX = gamepad.leftStick.x.ReadValue();
        float dpadX = (gamepad.dpad.right.isPressed ? 1f : 0f) - (gamepad.dpad.left.isPressed ? 1f : 0f);
        return Mathf.Abs(dpadX) > Mathf.Abs(stickX) ? dpadX : stickX;
    }

    private void UpdateTouches(Touchscreen touchscreen)
    {
        for (int index = 0; index < TouchCount; index++)
        {
            bool isPressed = false;
            if (touchscreen != null && index < touchscreen.touches.Count)
            {
                var touch = touchscreen.touches[index];
                isPressed = touch.press.isPressed;
                if (isPressed)
                {
                    touchPositions[index] = touch.position.ReadValue();
                }
            }

            if (isPressed == touchWasPressed[index])
            {
                continue;
            }

            touchWasPressed[index] = isPressed;
            bool isFirstTouch = index == 0;
            if (isPressed)
            {
                if (isFirstTouch)
                {
                    primaryTouchStartPosition = touchPositions[index];
                }

                OnStartTouch?.Invoke(touchPositions[index], Time.time, isFirstTouch);
            }
            else
            {
                OnEndTouch?.Invoke(touchPositions[index], Time.time, isFirstTouch);
            }
        }
    }
}
