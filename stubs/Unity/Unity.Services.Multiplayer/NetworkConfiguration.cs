// Stand-in for Unity Multiplayer Services: the network setup a session hands to its network handler.
using Unity.Networking.Transport.Relay;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// What a network handler needs to start the transport for a session.
    /// </summary>
    public sealed class NetworkConfiguration
    {
        internal NetworkConfiguration(NetworkType type, RelayServerData relayServerData)
        {
            Type = type;
            RelayServerData = relayServerData;
        }

        public NetworkType Type { get; }

        public RelayServerData RelayServerData { get; }
    }
}
