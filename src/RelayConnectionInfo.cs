/*
 * Immutable bundle of a relay connection's details after setup: session id, join code, player id,
 * Unity Transport relay server data, and whether this side is the host.
 */
using Unity.Networking.Transport.Relay;

public readonly struct RelayConnectionInfo
{
    public RelayConnectionInfo(string sessionId, string joinCode, string playerId, RelayServerData serverData, bool isHost)
    {
        SessionId = sessionId;
        JoinCode = joinCode;
        PlayerId = playerId;
        ServerData = serverData;
        IsHost = isHost;
    }

    public string SessionId { get; }

    public string JoinCode { get; }

    public string PlayerId { get; }

    public RelayServerData ServerData { get; }

    public bool IsHost { get; }
}
