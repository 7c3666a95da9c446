// Stand-in for Unity Transport: the settings a driver is created with.
using Unity.Networking.Transport.Relay;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Only the Relay parameters are held: with them the driver binds and connects at the relay
    /// endpoint instead of the endpoints it is given.
    /// </summary>
    public struct NetworkSettings
    {
        internal RelayServerData? RelayData { get; private set; }

        public NetworkSettings WithRelayParameters(ref RelayServerData serverData)
        {
            RelayData = serverData;
            return this;
        }
    }
}
