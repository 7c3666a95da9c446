// Stand-in for Unity Transport: NetworkDriver, the connection owner, doing the real work over a UDP socket.
using System;
using Unity.Jobs;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// Held by value like Unity's driver; copies share one socket, and a default or disposed driver
    /// reads as not created; popping events from a disposed one throws, as Unity's disposed queues
    /// do. Methods return a negative number on failure, as Unity's do.
    /// </summary>
    public struct NetworkDriver : IDisposable
    {
        private UdpDriver core;

        public bool IsCreated => core != null && !core.IsDisposed;

        public static NetworkDriver Create(NetworkSettings settings = default)
        {
            return new NetworkDriver { core = new UdpDriver(settings) };
        }

        /// <summary>
        /// The game names one stage per pipeline, so only the first stage counts.
        /// </summary>
        public NetworkPipeline CreatePipeline(params Type[] stages)
        {
            return core.CreatePipeline(stages.Length > 0 ? stages[0] : null);
        }

        /// <summary>
        /// Under Relay parameters the socket binds at the relay endpoint, whatever endpoint is given.
        /// </summary>
        public int Bind(NetworkEndpoint endpoint)
        {
            return core.Bind(endpoint);
        }

        public int Listen()
        {
            return core.Listen();
        }

        public NetworkConnection Accept()
        {
            return core.Accept();
        }

        public NetworkConnection Connect(NetworkEndpoint endpoint)
        {
            return core.Connect(endpoint.ToIPEndPoint());
        }

        /// <summary>
        /// Connects to the relay endpoint of the Relay parameters the driver was created with.
        /// </summary>
        public NetworkConnection Connect()
        {
            return core.ConnectToRelay();
        }

        /// <summary>
        /// Closes the connection without a Disconnect event on this side; the peer gets one.
        /// </summary>
        public int Disconnect(NetworkConnection connection)
        {
            return core.Disconnect(connection);
        }

        /// <summary>
        /// Receives what the socket holds, resends, sends keep-alives and times out silent peers, at
        /// once and without blocking.
        /// </summary>
        public JobHandle ScheduleUpdate()
        {
            core.Update();
            return default;
        }

        public NetworkEvent.Type PopEventForConnection(NetworkConnection connection, out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            return core.PopEvent(connection, out reader, out pipeline);
        }

        public int BeginSend(NetworkPipeline pipeline, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize = 0)
        {
            return core.BeginSend(pipeline, connection, out writer, requiredPayloadSize);
        }

        public int EndSend(DataStreamWriter writer)
        {
            return core.EndSend(writer);
        }

        /// <summary>
        /// Tells every connected peer before the socket closes, so they see a Disconnect at once.
        /// </summary>
        public void Dispose()
        {
            core?.Dispose();
        }
    }
}
