/// <summary>
/// Immutable bundle of session id, player id, player token, client build version and protocol
/// version byte. The constructor turns null strings into empty ones, so readers can test or compare
/// them without null checks.
/// </summary>
public readonly struct NetworkClientHello
{
    public NetworkClientHello(string sessionId, string playerId, string playerToken, string clientBuildVersion, byte protocolVersion)
    {
        SessionId = sessionId ?? string.Empty;
        PlayerId = playerId ?? string.Empty;
        PlayerToken = playerToken ?? string.Empty;
        ClientBuildVersion = clientBuildVersion ?? string.Empty;
        ProtocolVersion = protocolVersion;
    }

    public string SessionId { get; }

    public string PlayerId { get; }

    public string PlayerToken { get; }

    public string ClientBuildVersion { get; }

    public byte ProtocolVersion { get; }
}
