/*
 * Stores at most one snapshot per tick value and removes them only when ClearTick or ClearAll is
 * called.
 */
using System.Collections.Generic;

public sealed class NetworkSnapshotBuffer
{
    private readonly Dictionary<ushort, NetworkSnapshot> snapshotsByTick = new();

    public void StoreSnapshot(NetworkSnapshot snapshot)
    {
        // A snapshot with an already stored tick replaces the earlier one.
        snapshotsByTick[snapshot.tick] = snapshot;
    }

    public bool TryGetSnapshot(ushort tick, out NetworkSnapshot snapshot)
    {
        return snapshotsByTick.TryGetValue(tick, out snapshot);
    }

    public bool HasSnapshot(ushort tick)
    {
        return snapshotsByTick.ContainsKey(tick);
    }

    public int Count => snapshotsByTick.Count;

    public void ClearTick(ushort tick)
    {
        snapshotsByTick.Remove(tick);
    }

    public void ClearAll()
    {
        snapshotsByTick.Clear();
    }
}
