// Stand-in for Unity Multiplayer Services: the protocols a Relay connection can use.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// The stand-in's relay is a loopback UDP socket whatever protocol is named.
    /// </summary>
    public enum RelayProtocol
    {
        DTLS
    }
}
