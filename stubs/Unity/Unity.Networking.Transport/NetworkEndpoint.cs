// Stand-in for Unity Transport: an IPv4 address and port.
using System.Net;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// An IPv4 endpoint held by value.
    /// </summary>
    public struct NetworkEndpoint
    {
        private readonly IPAddress address;

        private NetworkEndpoint(IPAddress address, ushort port)
        {
            this.address = address;
            Port = port;
        }

        public static NetworkEndpoint AnyIpv4 => new NetworkEndpoint(IPAddress.Any, 0);

        public static NetworkEndpoint LoopbackIpv4 => new NetworkEndpoint(IPAddress.Loopback, 0);

        internal ushort Port { get; }

        public NetworkEndpoint WithPort(ushort port)
        {
            return new NetworkEndpoint(address, port);
        }

        /// <summary>
        /// Takes a literal IPv4 address only, no host name.
        /// </summary>
        public static bool TryParse(string address, ushort port, out NetworkEndpoint endpoint)
        {
            endpoint = default;
            IPAddress parsedAddress;
            if (!IPAddress.TryParse(address ?? string.Empty, out parsedAddress) ||
                parsedAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }

            endpoint = new NetworkEndpoint(parsedAddress, port);
            return true;
        }

        internal IPEndPoint ToIPEndPoint()
        {
            return new IPEndPoint(address ?? IPAddress.Any, Port);
        }
    }
}
