/// <summary>
/// Connection details for joining a dedicated server session: endpoint, IDs, token, game type.
/// </summary>
[System.Serializable]
public struct DedicatedServerConnectInfo
{
    public string host;
    public ushort port;
    public string sessionId;
    public string playerId;
    public string playerToken;
    public GameType gameType;
}
