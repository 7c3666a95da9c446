/*
 * Unity component that builds snapshots from the current balls, paddles and bricks, applies
 * received snapshots to them, and announces both through events. Each object array comes from the
 * attached bindings first and falls back to the inspector field. The tick and the latest snapshot
 * live in a swappable runtime state object, which can therefore be shared.
 */
using System;
using UnityEngine;

// Coordinates building a snapshot from active runtime objects and publishing it.
public sealed class NetworkSnapshotService : MonoBehaviour
{
    [Header("Runtime Objects")]
    [SerializeField]
    private Ball[] balls;

    [SerializeField]
    private Paddle[] paddles;

    [SerializeField]
    private Brick[] bricks;

    private NetworkSnapshotRuntimeState runtimeState = new();
    private NetworkSnapshotObjectBindings objectBindings = new();

    public event Action<NetworkSnapshot> SnapshotBuilt;
    public event Action<NetworkSnapshot> SnapshotApplied;

    public ushort CurrentTick => runtimeState.currentTick;
    public NetworkSnapshot LatestSnapshot => runtimeState.latestSnapshot;

    /// <summary>
    /// Updates both the inspector fields and the current bindings, so either lookup path sees the
    /// new arrays.
    /// </summary>
    public void SetRuntimeObjects(Ball[] updatedBalls, Paddle[] updatedPaddles, Brick[] updatedBricks)
    {
        balls = updatedBalls;
        paddles = updatedPaddles;
        bricks = updatedBricks;
        objectBindings.balls = updatedBalls;
        objectBindings.paddles = updatedPaddles;
        objectBindings.bricks = updatedBricks;
    }

    public void AttachRuntimeState(NetworkSnapshotRuntimeState updatedRuntimeState)
    {
        // A null argument installs fresh state, which resets the tick to 0 and the latest snapshot
        // to default.
        runtimeState = updatedRuntimeState ?? new NetworkSnapshotRuntimeState();
    }

    public void AttachObjectBindings(NetworkSnapshotObjectBindings updatedObjectBindings)
    {
        objectBindings = updatedObjectBindings ?? new NetworkSnapshotObjectBindings();
    }

    public NetworkSnapshotObjectBindings CreateObjectBindingsCopy()
    {
        // The copy holds the same array references, so element changes show through both objects.
        return new NetworkSnapshotObjectBindings
        {
            balls = objectBindings.balls ?? balls,
            paddles = objectBindings.paddles ?? paddles,
            bricks = objectBindings.bricks ?? bricks
        };
    }

    public void SetTick(ushort tick)
    {
        runtimeState.currentTick = tick;
    }

    private void AdvanceTick()
    {
        runtimeState.currentTick++;
    }

    public NetworkSnapshot BuildSnapshot()
    {
        runtimeState.latestSnapshot = NetworkSnapshotBuilder.BuildSnapshot(
            runtimeState.currentTick,
            objectBindings.balls ?? balls,
            objectBindings.paddles ?? paddles,
            objectBindings.bricks ?? bricks);

        // The snapshot is stored before the event fires, so handlers that read LatestSnapshot see
        // this snapshot.
        SnapshotBuilt?.Invoke(runtimeState.latestSnapshot);
        return runtimeState.latestSnapshot;
    }

    public void ApplySnapshot(NetworkSnapshot snapshot)
    {
        NetworkSnapshotBuilder.ApplySnapshot(
            snapshot,
            objectBindings.balls ?? balls,
            objectBindings.paddles ?? paddles,
            objectBindings.bricks ?? bricks);
        PublishAppliedSnapshot(snapshot);
    }

    /// <summary>
    /// Records and announces a snapshot without touching any runtime object.
    /// </summary>
    public void PublishAppliedSnapshot(NetworkSnapshot snapshot)
    {
        runtimeState.latestSnapshot = snapshot;
        SnapshotApplied?.Invoke(runtimeState.latestSnapshot);
    }

    public NetworkSnapshot BuildSnapshotAndAdvanceTick()
    {
        // The result carries the tick from before the increment: at tick 5 it returns a snapshot
        // for tick 5 and leaves CurrentTick at 6.
        NetworkSnapshot snapshot = BuildSnapshot();
        AdvanceTick();
        return snapshot;
    }
}
