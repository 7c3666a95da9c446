// Stand-in for Unity Multiplayer Services: the transport options of a session.
namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// The Relay protocol asked for; the stand-in's relay is loopback UDP whatever it names.
    /// </summary>
    public sealed class NetworkOptions
    {
        public RelayProtocol RelayProtocol { get; set; }
    }
}
