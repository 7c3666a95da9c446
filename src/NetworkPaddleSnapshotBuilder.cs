/*
 * Converts a Paddle between its live transform and rigidbody values and a packed
 * NetworkPaddleState, and reads the slot, the input and the active flag back out of a received
 * state. BuildState packs the x and y position, the velocity, a normalized move input and one
 * flags value built from slot, faction and initialization. ApplyState restores position and
 * velocity, keeps the local z, and then updates the feedback and the faction.
 */
using UnityEngine;

// Translates local paddle runtime objects into network state and back.
public static class NetworkPaddleSnapshotBuilder
{
    /// <summary>
    /// A null paddle returns a zeroed state, so the slot is lost as well.
    /// </summary>
    public static NetworkPaddleState BuildState(NetworkPlayerSlot playerSlot, Paddle paddle, float moveInput)
    {
        if (paddle == null)
        {
            return default;
        }

        Vector3 position = paddle.transform.position;
        Vector2 velocity = Vector2.zero;

        if (paddle.Body != null)
        {
            velocity = paddle.Body.linearVelocity;
        }

        return new NetworkPaddleState
        {
            positionX = NetworkPacker.PackPosition(position.x),
            positionY = NetworkPacker.PackPosition(position.y),
            velocityX = NetworkPacker.PackVelocity(velocity.x),
            velocityY = NetworkPacker.PackVelocity(velocity.y),
            moveInput = NetworkPacker.PackNormalizedInput(moveInput),
            flags = NetworkPacker.PackPaddleFlags(playerSlot, paddle.Faction, paddle.IsInitialized)
        };
    }

    public static void ApplyState(Paddle paddle, NetworkPaddleState state)
    {
        if (paddle == null)
        {
            return;
        }

        Vector3 position = new Vector3(
            NetworkPacker.UnpackPosition(state.positionX),
            NetworkPacker.UnpackPosition(state.positionY),
            paddle.transform.position.z);

        Vector2 velocity = new Vector2(
            NetworkPacker.UnpackVelocity(state.velocityX),
            NetworkPacker.UnpackVelocity(state.velocityY));

        paddle.transform.position = position;

        if (paddle.Body != null)
        {
            paddle.Body.linearVelocity = velocity;
        }

        // Feedback follows the unpacked horizontal velocity, because moveInput is not applied to
        // the paddle here.
        paddle.SyncFeedbackToHorizontalVelocity(velocity.x);
        paddle.SetFaction(NetworkPacker.UnpackPaddleFaction(state.flags));
    }

    public static NetworkPlayerSlot GetPlayerSlot(NetworkPaddleState state)
    {
        return NetworkPacker.UnpackPaddlePlayerSlot(state.flags);
    }

    public static float GetMoveInput(NetworkPaddleState state)
    {
        return NetworkPacker.UnpackNormalizedInput(state.moveInput);
    }

    /// <summary>
    /// Reports the flag that BuildState packed from IsInitialized.
    /// </summary>
    public static bool IsActive(NetworkPaddleState state)
    {
        return NetworkPacker.UnpackPaddleIsActive(state.flags);
    }
}
