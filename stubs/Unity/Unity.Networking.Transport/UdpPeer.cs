// Stand-in for Unity Transport: what a driver keeps for one connection (not a Unity type).
using System.Collections.Generic;
using System.Net;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// One connection's state: its remote endpoint, timers, pending events and per-pipeline sequences.
    /// </summary>
    internal sealed class UdpPeer
    {
        public UdpPeer(int id, IPEndPoint remote, bool isConnected, double now)
        {
            Id = id;
            Remote = remote;
            IsConnected = isConnected;
            LastReceivedTime = now;
        }

        public int Id { get; }

        public IPEndPoint Remote { get; }

        public bool IsConnected { get; set; }

        /// <summary>
        /// A closed peer does no more I/O; its handle lives until its Disconnect event is popped.
        /// </summary>
        public bool IsClosed { get; set; }

        public double LastReceivedTime { get; set; }

        public double LastSentTime { get; set; }

        public double LastConnectAttemptTime { get; set; }

        public int ConnectAttempts { get; set; }

        public Queue<PendingEvent> Events { get; } = new Queue<PendingEvent>();

        public Dictionary<int, Channel> Channels { get; } = new Dictionary<int, Channel>();

        public Channel GetChannel(int pipelineId)
        {
            Channel channel;
            if (!Channels.TryGetValue(pipelineId, out channel))
            {
                channel = new Channel();
                Channels.Add(pipelineId, channel);
            }

            return channel;
        }

        /// <summary>
        /// An event waiting to be popped, with the payload and pipeline of a Data event.
        /// </summary>
        public readonly struct PendingEvent
        {
            public PendingEvent(NetworkEvent.Type type, byte[] data, int pipelineId)
            {
                Type = type;
                Data = data;
                PipelineId = pipelineId;
            }

            public NetworkEvent.Type Type { get; }

            public byte[] Data { get; }

            public int PipelineId { get; }
        }

        /// <summary>
        /// The sequences of one pipeline on this connection, both ways.
        /// </summary>
        public sealed class Channel
        {
            public ushort NextSendSequence { get; set; }

            public ushort NextExpectedSequence { get; set; }

            public bool HasReceived { get; set; }

            public ushort NewestReceived { get; set; }

            /// <summary>
            /// Reliable datagrams sent and not yet acknowledged, by sequence.
            /// </summary>
            public Dictionary<ushort, PendingDatagram> Unacked { get; } = new Dictionary<ushort, PendingDatagram>();

            /// <summary>
            /// Reliable payloads that came ahead of a missing one, held until the gap is filled.
            /// </summary>
            public Dictionary<ushort, byte[]> Early { get; } = new Dictionary<ushort, byte[]>();
        }

        /// <summary>
        /// A reliable datagram kept for resending, with when it last went out.
        /// </summary>
        public sealed class PendingDatagram
        {
            public PendingDatagram(byte[] datagram, double sentTime)
            {
                Datagram = datagram;
                SentTime = sentTime;
            }

            public byte[] Datagram { get; }

            public double SentTime { get; set; }
        }
    }
}
