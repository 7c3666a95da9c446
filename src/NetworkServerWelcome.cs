/// <summary>
/// Immutable holder for a decoded server welcome: the accepted session id, the assigned player
/// slot, the server tick and snapshot rates, the match seed, and the bottom and top player tickets.
/// The constructor turns a null session id into an empty string and stores every other value as
/// given.
/// </summary>
public readonly struct NetworkServerWelcome
{
    public NetworkServerWelcome(
        string acceptedSessionId,
        NetworkPlayerSlot assignedPlayerSlot,
        byte serverTickRate,
        byte snapshotRate,
        uint matchSeed,
        NetworkPlayerConnectionTicket bottomPlayerTicket,
        NetworkPlayerConnectionTicket topPlayerTicket)
    {
        AcceptedSessionId = acceptedSessionId ?? string.Empty;
        AssignedPlayerSlot = assignedPlayerSlot;
        ServerTickRate = serverTickRate;
        SnapshotRate = snapshotRate;
        MatchSeed = matchSeed;
        BottomPlayerTicket = bottomPlayerTicket;
        TopPlayerTicket = topPlayerTicket;
    }

    public string AcceptedSessionId { get; }

    public NetworkPlayerSlot AssignedPlayerSlot { get; }

    public byte ServerTickRate { get; }

    public byte SnapshotRate { get; }

    public uint MatchSeed { get; }

    public NetworkPlayerConnectionTicket BottomPlayerTicket { get; }

    public NetworkPlayerConnectionTicket TopPlayerTicket { get; }
}
