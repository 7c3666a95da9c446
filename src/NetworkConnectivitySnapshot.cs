/*
 * Stores one packet interval in milliseconds for each player side and looks it up by slot.
 */
using System;

/// <summary>
/// Per-player packet interval hints for a match session.
/// </summary>
[Serializable]
public struct NetworkConnectivitySnapshot
{
    public ushort bottomPacketIntervalMilliseconds;
    public ushort topPacketIntervalMilliseconds;

    public NetworkConnectivitySnapshot(
        ushort bottomPacketIntervalMilliseconds,
        ushort topPacketIntervalMilliseconds)
    {
        this.bottomPacketIntervalMilliseconds = bottomPacketIntervalMilliseconds;
        this.topPacketIntervalMilliseconds = topPacketIntervalMilliseconds;
    }

    /// <summary>
    /// Any slot other than Bottom or Top, such as None, gets ushort.MaxValue, which is 65535 ms.
    /// </summary>
    public ushort GetPacketIntervalMilliseconds(NetworkPlayerSlot playerSlot)
    {
        return playerSlot switch
        {
            NetworkPlayerSlot.Bottom => bottomPacketIntervalMilliseconds,
            NetworkPlayerSlot.Top => topPacketIntervalMilliseconds,
            _ => ushort.MaxValue
        };
    }
}
