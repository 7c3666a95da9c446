/// <summary>
/// What the direct transport reports when a hosted peer joins or leaves. The transport also hands
/// over the peer id and token; they are not kept, since listeners only need the seat and who holds
/// it, and a token has no business travelling further.
/// </summary>
public readonly struct ServerPeerEvent
{
    public ServerPeerEvent(
        int peerId,
        string sessionId,
        NetworkPlayerSlot playerSlot,
        string playerId,
        string playerToken)
    {
        SessionId = sessionId ?? string.Empty;
        PlayerSlot = playerSlot;
        PlayerId = playerId ?? string.Empty;
    }

    public string SessionId { get; }

    public NetworkPlayerSlot PlayerSlot { get; }

    public string PlayerId { get; }
}
