/*
 * Immutable pairing of a player slot with a network snapshot, both set once in the constructor.
 */
using UnityEngine;

public readonly struct DelayedSnapshotDelivery
{
    public DelayedSnapshotDelivery(NetworkPlayerSlot playerSlot, NetworkSnapshot snapshot)
    {
        PlayerSlot = playerSlot;
        Snapshot = snapshot;
    }

    public NetworkPlayerSlot PlayerSlot { get; }

    public NetworkSnapshot Snapshot { get; }
}
