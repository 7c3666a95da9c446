// Translates local brick runtime objects into network state and back.
public static class NetworkBrickSnapshotBuilder
{
    /// <summary>
    /// A null brick produces a zeroed state; faction, tier and crown share one flags value, and
    /// health is packed on its own.
    /// </summary>
    public static NetworkBrickState BuildState(byte brickId, Brick brick)
    {
        if (brick == null)
        {
            return default;
        }

        return new NetworkBrickState
        {
            brickId = brickId,
            flags = NetworkPacker.PackBrickFlags(brick.Faction, brick.Tier, brick.IsCrown),
            health = NetworkPacker.PackHealth(brick.CurrentHealth)
        };
    }

    public static void ApplyState(Brick brick, NetworkBrickState state)
    {
        // A null brick is skipped, so its state is dropped.
        if (brick == null)
        {
            return;
        }

        brick.SetFaction(NetworkPacker.UnpackBrickFaction(state.flags));
        brick.SetTier(NetworkPacker.UnpackBrickTier(state.flags));
        brick.SetCrown(NetworkPacker.UnpackBrickIsCrown(state.flags));
        brick.SetHealth(NetworkPacker.UnpackHealth(state.health));
    }

    public static BrickFaction GetFaction(NetworkBrickState state)
    {
        return NetworkPacker.UnpackBrickFaction(state.flags);
    }

    public static BrickTier GetTier(NetworkBrickState state)
    {
        return NetworkPacker.UnpackBrickTier(state.flags);
    }

    public static bool IsCrown(NetworkBrickState state)
    {
        return NetworkPacker.UnpackBrickIsCrown(state.flags);
    }

    public static int GetHealth(NetworkBrickState state)
    {
        return NetworkPacker.UnpackHealth(state.health);
    }

    /// <summary>
    /// Tests the packed health field directly, without unpacking it, so any packed value of zero or
    /// below counts as destroyed.
    /// </summary>
    public static bool IsDestroyed(NetworkBrickState state)
    {
        return state.health <= 0;
    }

    /// <summary>
    /// brickId is not an array index: the snapshot builder fills it with the packed brick location,
    /// so this recovers the location used to find the matching local brick.
    /// </summary>
    public static BrickLocation GetLocation(NetworkBrickState state)
    {
        return NetworkPacker.UnpackBrickLocation(state.brickId);
    }
}
