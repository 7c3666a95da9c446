// Stores runtime object references used to build and apply authoritative network snapshots.
public sealed class NetworkSnapshotObjectBindings
{
    public Ball[] balls;
    public Paddle[] paddles;
    public Brick[] bricks;

    /// <summary>
    /// Copies array references only; both bindings share the same arrays.
    /// </summary>
    public NetworkSnapshotObjectBindings Clone()
    {
        return new NetworkSnapshotObjectBindings
        {
            balls = balls,
            paddles = paddles,
            bricks = bricks
        };
    }
}
