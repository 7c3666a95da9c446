/*
 * Turns the current player input into a unit launch direction for serving a held ball. Sources are
 * tried in a fixed order: a completed touch swipe, then gamepad aim, then the pointer position
 * relative to the ball. The first source that passes its magnitude threshold and the legality
 * check wins. Each candidate is normalized and must point away from the player's own side.
 */
using UnityEngine;

public static class ServeResolver
{
    /// <summary>
    /// Returns false with a zero direction when the input context is null or no source yields a
    /// legal direction.
    /// </summary>
    public static bool TryGetLaunchDirection(
        PlayerInputContext inputContext,
        PlayerSlot playerSlot,
        Vector3 heldBallWorldPosition,
        Camera camera,
        float touchSwipeLaunchThresholdPixels,
        float gamepadLaunchAimThreshold,
        out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;

        if (inputContext == null)
        {
            return false;
        }

        // A swipe that is too short or points the wrong way falls through to the next source
        // instead of ending the search.
        if (TryGetTouchSwipeDirection(
            inputContext,
            playerSlot,
            touchSwipeLaunchThresholdPixels,
            out launchDirection))
        {
            return true;
        }

        if (TryGetGamepadAimDirection(inputContext, playerSlot, gamepadLaunchAimThreshold, out launchDirection))
        {
            return true;
        }

        return TryGetPointerDirection(inputContext, playerSlot, heldBallWorldPosition, camera, out launchDirection);
    }

    private static bool TryGetTouchSwipeDirection(
        PlayerInputContext inputContext,
        PlayerSlot playerSlot,
        float thresholdPixels,
        out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;

        Vector2 rawDirection = inputContext.LastCompletedSwipeVector;
        // Compares squared lengths to avoid a square root. With a 50-pixel threshold, a swipe of
        // (30, 30) has squared length 1800, below 2500, so it is ignored.
        if (rawDirection.sqrMagnitude < thresholdPixels * thresholdPixels)
        {
            return false;
        }

        return TryGetLegalLaunchDirection(rawDirection, playerSlot, out launchDirection);
    }

    private static bool TryGetGamepadAimDirection(
        PlayerInputContext inputContext,
        PlayerSlot playerSlot,
        float threshold,
        out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;

        Vector2 aimInput = inputContext.AimInput;
        if (aimInput.sqrMagnitude < threshold * threshold)
        {
            return false;
        }

        return TryGetLegalLaunchDirection(aimInput, playerSlot, out launchDirection);
    }

    private static bool TryGetPointerDirection(
        PlayerInputContext inputContext,
        PlayerSlot playerSlot,
        Vector3 heldBallWorldPosition,
        Camera camera,
        out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;

        // Unity's overloaded bool check also treats a destroyed camera as missing.
        if (!camera)
        {
            return false;
        }

        Vector3 screenPosition = inputContext.PointerPosition;
        // The depth passed to ScreenToWorldPoint is the camera's distance to the ball's plane, so
        // the pointer lands on that plane. Its z is then pinned to the ball's, leaving a purely
        // planar offset.
        screenPosition.z = Mathf.Abs(heldBallWorldPosition.z - camera.transform.position.z);

        Vector3 pointerWorldPosition = camera.ScreenToWorldPoint(screenPosition);
        pointerWorldPosition.z = heldBallWorldPosition.z;

        Vector2 rawDirection = pointerWorldPosition - heldBallWorldPosition;
        return TryGetLegalLaunchDirection(rawDirection, playerSlot, out launchDirection);
    }

    private static bool TryGetLegalLaunchDirection(
        Vector2 rawDirection,
        PlayerSlot playerSlot,
        out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;

        if (rawDirection.sqrMagnitude <= 0f)
        {
            return false;
        }

        Vector2 normalizedDirection = rawDirection.normalized;
        // Top-slot players must launch with negative y, others with positive y. A purely
        // horizontal direction such as (1, 0) gives 0 and is rejected for both.
        float requiredSign = playerSlot == PlayerSlot.Top ? -1f : 1f;

        if (normalizedDirection.y * requiredSign <= 0f)
        {
            return false;
        }

        launchDirection = normalizedDirection;
        return true;
    }
}
