/*
 * Turns arrays of live balls, paddles and bricks into one NetworkSnapshot and pushes a received
 * snapshot back onto them, passing each object to its per-type builder. Balls and paddles are
 * identified by their array position. Bricks are identified by their packed board location, so
 * both peers must order their ball and paddle arrays the same way, while brick order may differ.
 * Serve hold is worked out from how each ball's transform is parented under the paddles.
 */
using System;
using UnityEngine;

// Builds and applies full authoritative network snapshots from local runtime objects.
public static class NetworkSnapshotBuilder
{
    public static NetworkSnapshot BuildSnapshot(ushort tick, Ball[] balls, Paddle[] paddles, Brick[] bricks)
    {
        // The ability and ability-projectile arrays are not filled here and stay null.
        return new NetworkSnapshot
        {
            tick = tick,
            balls = BuildBallStates(balls, paddles),
            paddles = BuildPaddleStates(paddles),
            bricks = BuildBrickStates(bricks)
        };
    }

    private static NetworkBallState[] BuildBallStates(Ball[] balls, Paddle[] paddles)
    {
        if (balls == null)
        {
            return Array.Empty<NetworkBallState>();
        }

        NetworkBallState[] states = new NetworkBallState[balls.Length];

        for (int index = 0; index < balls.Length; index++)
        {
            ResolveServeHoldState(balls[index], paddles, out bool isHeldForServe, out NetworkPlayerSlot servingPlayerSlot);
            states[index] = NetworkBallSnapshotBuilder.BuildState((byte)index, balls[index], isHeldForServe, servingPlayerSlot);
            // BuildState returns a null ball as a zeroed state with id 0, so the index is written
            // again to keep that slot addressable; indices above 255 do not fit in the byte.
            states[index].ballId = (byte)index;
        }

        return states;
    }

    private static NetworkPaddleState[] BuildPaddleStates(Paddle[] paddles)
    {
        if (paddles == null)
        {
            return Array.Empty<NetworkPaddleState>();
        }

        NetworkPaddleState[] states = new NetworkPaddleState[paddles.Length];

        for (int index = 0; index < paddles.Length; index++)
        {
            // Move input is always sent as 0 from here. Slots follow array order: index 0 is
            // Bottom, 1 is Top, and any later paddle gets None.
            states[index] = NetworkPaddleSnapshotBuilder.BuildState(ResolvePlayerSlot(index), paddles[index], moveInput: 0f);
        }

        return states;
    }

    private static NetworkBrickState[] BuildBrickStates(Brick[] bricks)
    {
        if (bricks == null)
        {
            return Array.Empty<NetworkBrickState>();
        }

        NetworkBrickState[] states = new NetworkBrickState[bricks.Length];
        int count = 0;

        for (int index = 0; index < bricks.Length; index++)
        {
            // Null entries in the array are skipped, so they produce no state.
            if (bricks[index] == null)
            {
                continue;
            }

            byte brickId = NetworkPacker.PackBrickLocation(bricks[index].Location);
            states[count] = NetworkBrickSnapshotBuilder.BuildState(brickId, bricks[index]);
            states[count].brickId = brickId;
            count++;
        }

        // The array is sized for every entry and then trimmed, so 5 entries with 2 nulls leave 3
        // states.
        Array.Resize(ref states, count);
        return states;
    }

    public static void ApplySnapshot(NetworkSnapshot snapshot, Ball[] balls, Paddle[] paddles, Brick[] bricks)
    {
        ApplyBallStates(snapshot.balls, balls);
        ApplyPaddleStates(snapshot.paddles, paddles);
        ApplyBrickStates(snapshot.bricks, bricks);
    }

    private static void ApplyBallStates(NetworkBallState[] states, Ball[] balls)
    {
        if (states == null || balls == null)
        {
            return;
        }

        foreach (NetworkBallState state in states)
        {
            // Ids beyond the local array are ignored instead of throwing.
            if (state.ballId >= balls.Length)
            {
                continue;
            }

            NetworkBallSnapshotBuilder.ApplyState(balls[state.ballId], state);
        }
    }

    private static void ApplyPaddleStates(NetworkPaddleState[] states, Paddle[] paddles)
    {
        if (states == null || paddles == null)
        {
            return;
        }

        // Paddles are matched by position, so with 2 states and 3 paddles only the first two are
        // updated.
        int count = Mathf.Min(states.Length, paddles.Length);

        for (int index = 0; index < count; index++)
        {
            NetworkPaddleSnapshotBuilder.ApplyState(paddles[index], states[index]);
        }
    }

    private static void ApplyBrickStates(NetworkBrickState[] states, Brick[] bricks)
    {
        if (states == null || bricks == null)
        {
            return;
        }

        // Each state scans the whole brick array. Local bricks with no matching state are left
        // untouched, and a state whose location matches no brick is dropped.
        foreach (NetworkBrickState state in states)
        {
            BrickLocation location = NetworkBrickSnapshotBuilder.GetLocation(state);
            Brick brick = FindBrickByLocation(bricks, location);

            if (brick != null)
            {
                NetworkBrickSnapshotBuilder.ApplyState(brick, state);
            }
        }
    }

    private static NetworkPlayerSlot ResolvePlayerSlot(int index)
    {
        return index switch
        {
            0 => NetworkPlayerSlot.Bottom,
            1 => NetworkPlayerSlot.Top,
            _ => NetworkPlayerSlot.None
        };
    }

    private static void ResolveServeHoldState(Ball ball, Paddle[] paddles, out bool isHeldForServe, out NetworkPlayerSlot servingPlayerSlot)
    {
        isHeldForServe = false;
        servingPlayerSlot = NetworkPlayerSlot.None;

        if (ball == null || paddles == null)
        {
            return;
        }

        // A ball counts as held for serve only while its direct parent is some paddle's
        // BallResetTransform, and the first matching paddle wins.
        Transform ballParent = ball.transform.parent;

        if (ballParent == null)
        {
            return;
        }

        Paddle ownerPaddle = null;

        foreach (Paddle paddle in paddles)
        {
            if (paddle == null || paddle.BallResetTransform != ballParent)
            {
                continue;
            }

            ownerPaddle = paddle;
            break;
        }

        if (ownerPaddle == null)
        {
            return;
        }

        isHeldForServe = true;
        // The serving slot comes from the owner's faction, not its array index: Red maps to Top,
        // and any other faction maps to Bottom.
        servingPlayerSlot = ownerPaddle.Faction == BrickFaction.Red
            ? NetworkPlayerSlot.Top
            : NetworkPlayerSlot.Bottom;
    }

    /// <summary>
    /// Returns the first brick with an equal location, so any duplicates after it never receive
    /// state; returns null when nothing matches.
    /// </summary>
    private static Brick FindBrickByLocation(Brick[] bricks, BrickLocation location)
    {
        foreach (Brick brick in bricks)
        {
            if (brick != null && brick.Location == location)
            {
                return brick;
            }
        }

        return null;
    }
}
