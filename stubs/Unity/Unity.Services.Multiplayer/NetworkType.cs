// Stand-in for Unity Multiplayer Services: how a session's players are networked.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// The network kinds a session hands to its network handler.
    /// </summary>
    public enum NetworkType
    {
        Direct,
        Relay
    }
}
