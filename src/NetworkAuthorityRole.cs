/// <summary>
/// Network authority roles: none, client, host, or dedicated server.
/// </summary>
public enum NetworkAuthorityRole : byte
{
    None = 0,
    Client = 1,
    Host = 2,
    DedicatedServer = 3
}
