/// <summary>
/// Transport modes: local play, relay, or dedicated server.
/// </summary>
public enum NetworkMode : byte
{
    Local = 0,
    Relay = 1,
    DedicatedServer = 2
}
