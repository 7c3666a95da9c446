// Stand-in for Unity Transport's Relay support: where a Relay allocation is reached.
namespace Unity.Networking.Transport.Relay
{
    /// <summary>
    /// No Relay server is rebuilt: the endpoint is the loopback port the host's driver binds, and the
    /// guest's driver connects straight to it.
    /// </summary>
    public struct RelayServerData
    {
        internal RelayServerData(NetworkEndpoint endpoint)
        {
            Endpoint = endpoint;
        }

        internal NetworkEndpoint Endpoint { get; }
    }
}
