/// <summary>
/// Dedicated server process settings; the session, player and tick-rate limits are bytes, capping
/// each at 255.
/// </summary>
[System.Serializable]
public struct DedicatedServerProcessConfig
{
    public string serverId;
    public string region;
    public string provider;
    public ushort port;
    public byte maxSessions;
    public byte maxPlayers;
    public byte tickRate;
}
