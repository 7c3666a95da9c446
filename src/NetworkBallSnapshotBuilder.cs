/*
 * Converts one Ball between its live transform and rigidbody values and a packed NetworkBallState,
 * and reads single fields back out of a received state. BuildState packs the x and y position, the
 * linear velocity, the total damage and one flags value that combines faction, ball state and
 * serve-hold data. ApplyState reverses this and pushes the values into the ball. Only x and y are
 * sent, so the receiver keeps its own z.
 */
using UnityEngine;

// Translates local ball runtime objects into network state and back.
public static class NetworkBallSnapshotBuilder
{
    public static NetworkBallState BuildState(byte ballId, Ball ball, bool isHeldForServe, NetworkPlayerSlot servingPlayerSlot)
    {
        // A null ball yields a zeroed state, including ballId 0, so a caller that needs the slot
        // id must set it again.
        if (ball == null)
        {
            return default;
        }

        Vector3 position = ball.transform.position;
        // Without a rigidbody the ball is sent as stationary.
        Vector2 velocity = Vector2.zero;

        if (ball.Body != null)
        {
            velocity = ball.Body.linearVelocity;
        }

        return new NetworkBallState
        {
            ballId = ballId,
            positionX = NetworkPacker.PackPosition(position.x),
            positionY = NetworkPacker.PackPosition(position.y),
            velocityX = NetworkPacker.PackVelocity(velocity.x),
            velocityY = NetworkPacker.PackVelocity(velocity.y),
            damage = NetworkPacker.PackDamage(ball.TotalDamage),
            flags = NetworkPacker.PackBallFlags(ball.faction, ball.state, isHeldForServe, servingPlayerSlot)
        };
    }

    public static void ApplyState(Ball ball, NetworkBallState state)
    {
        if (ball == null)
        {
            return;
        }

        Vector3 position = GetPosition(ball, state);
        Vector2 velocity = GetVelocity(state);

        ball.transform.position = position;

        if (ball.Body != null)
        {
            ball.Body.linearVelocity = velocity;
        }

        // Faction and state are written before RefreshFactionColor so the color matches the
        // unpacked faction.
        ball.faction = NetworkPacker.UnpackBallFaction(state.flags);
        ball.state = NetworkPacker.UnpackBallState(state.flags);
        ball.SetDamage(NetworkPacker.UnpackDamage(state.damage));
        ball.RefreshFactionColor();
        ball.ApplyNetworkServeHoldState(IsHeldForServe(state), GetServingPlayerSlot(state));
    }

    public static bool IsHeldForServe(NetworkBallState state)
    {
        return NetworkPacker.UnpackBallHeldForServe(state.flags);
    }

    public static NetworkPlayerSlot GetServingPlayerSlot(NetworkBallState state)
    {
        return NetworkPacker.UnpackBallServingPlayerSlot(state.flags);
    }

    public static Vector3 GetPosition(Ball ball, NetworkBallState state)
    {
        // With no ball there is no current depth, so z falls back to 0.
        float z = ball != null ? ball.transform.position.z : 0f;
        return new Vector3(
            NetworkPacker.UnpackPosition(state.positionX),
            NetworkPacker.UnpackPosition(state.positionY),
            z);
    }

    public static Vector2 GetVelocity(NetworkBallState state)
    {
        return new Vector2(
            NetworkPacker.UnpackVelocity(state.velocityX),
            NetworkPacker.UnpackVelocity(state.velocityY));
    }
}
