// Stand-in for Unity Multiplayer Services: creating and joining Relay sessions, with a loopback port as the relay.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;

namespace Unity.Services.Multiplayer
{
    /// <summary>
    /// No Relay server is rebuilt: a created session's join code names a free loopback UDP port that
    /// the host's driver binds, and joining by that code connects the guest's driver there. The code
    /// is the port in base 36, so it works across processes on this machine.
    /// </summary>
    public sealed class MultiplayerService
    {
        private const string CodeAlphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const int CodeLength = 6;

        public static MultiplayerService Instance { get; } = new MultiplayerService();

        public async Task<IHostSession> CreateSessionAsync(SessionOptions options)
        {
            ushort port = FindFreeUdpPort();
            return await StartSessionAsync(EncodeJoinCode(port), port, true, options);
        }

        /// <summary>
        /// Fails, as the service does, when the code names no live session: a live host's driver
        /// answers a probe at the code's port.
        /// </summary>
        public async Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options)
        {
            ushort port;
            if (!TryDecodeJoinCode(sessionCode, out port) ||
                !await UdpDriver.ProbeAsync(NetworkEndpoint.LoopbackIpv4.WithPort(port)))
            {
                throw new InvalidOperationException($"No session found for join code '{sessionCode}'.");
            }

            return await StartSessionAsync(sessionCode, port, false, options);
        }

        private static async Task<LocalSession> StartSessionAsync(string code, ushort port, bool isHost, BaseSessionOptions options)
        {
            LocalSession session = new LocalSession(code, isHost, options.NetworkHandler);
            if (options.NetworkHandler != null)
            {
                RelayServerData relayServerData = new RelayServerData(NetworkEndpoint.LoopbackIpv4.WithPort(port));
                await options.NetworkHandler.StartAsync(new NetworkConfiguration(NetworkType.Relay, relayServerData));
            }

            return session;
        }

        private static ushort FindFreeUdpPort()
        {
            using Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return (ushort)((IPEndPoint)probe.LocalEndPoint).Port;
        }

        private static string EncodeJoinCode(ushort port)
        {
            char[] code = new char[CodeLength];
            int value = port;
            for (int index = CodeLength - 1; index >= 0; index--)
            {
                code[index] = CodeAlphabet[value % CodeAlphabet.Length];
                value /= CodeAlphabet.Length;
            }

            return new string(code);
        }

        private static bool TryDecodeJoinCode(string code, out ushort port)
        {
            port = 0;
            if (code == null || code.Length != CodeLength)
            {
                return false;
            }

            int value = 0;
            foreach (char character in code)
            {
                int digit = CodeAlphabet.IndexOf(character);
                if (digit < 0)
                {
                    return false;
                }

                value = value * CodeAlphabet.Length + digit;
            }

            if (value <= 0 || value > ushort.MaxValue)
            {
                return false;
            }

            port = (ushort)value;
            return true;
        }
    }
}
