// Stores mutable snapshot state used during live network simulation.
public sealed class NetworkSnapshotRuntimeState
{
    /// <summary>
    /// Wraps from 65535 back to 0 on increment.
    /// </summary>
    public ushort currentTick;
    public NetworkSnapshot latestSnapshot;
}
