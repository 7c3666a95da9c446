// Stand-in for Unity Transport: the socket work behind NetworkDriver (not a Unity type).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Networking.Transport
{
    /// <summary>
    /// One non-blocking UDP socket and its connections. The wire format is private to the stand-in:
    /// each datagram starts with a kind byte; data and acks go on with the pipeline id and a
    /// little-endian ushort sequence. A connection is known by its remote endpoint.
    /// </summary>
    internal sealed class UdpDriver
    {
        private const byte ConnectRequestKind = 1;
        private const byte ConnectAcceptKind = 2;
        private const byte DataKind = 3;
        private const byte AckKind = 4;
        private const byte DisconnectKind = 5;
        private const byte KeepAliveKind = 6;
        private const byte ProbeKind = 7;
        private const byte ProbeReplyKind = 8;
        private const int DataHeaderBytes = 4;
        /// <summary>
        /// These delays and limits are fixed here, whereas Unity Transport reads its connect
        /// timeout, connect attempts, disconnect timeout and heartbeat timeout from
        /// NetworkSettings, with defaults of 1 second, 60 attempts, 30 seconds and half a second.
        /// </summary>
        private const double ConnectRetrySeconds = 0.5;
        private const int MaxConnectAttempts = 10;
        private const double ResendSeconds = 0.2;
        private const double KeepAliveSeconds = 0.5;
        private const double TimeoutSeconds = 10;

        private readonly NetworkSettings settings;
        // Index 0 is the default pipeline, which has no stage.
        private readonly List<Type> pipelineStages = new List<Type> { null };
        private readonly Dictionary<int, UdpPeer> peersById = new Dictionary<int, UdpPeer>();
        private readonly Dictionary<IPEndPoint, UdpPeer> peersByRemote = new Dictionary<IPEndPoint, UdpPeer>();
        private readonly Queue<NetworkConnection> acceptQueue = new Queue<NetworkConnection>();
        private readonly byte[] receiveBuffer = new byte[65536];
        private Socket socket;
        private bool isListening;
        private int nextConnectionId;

        public UdpDriver(NetworkSettings settings)
        {
            this.settings = settings;
        }

        public bool IsDisposed { get; private set; }

        private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        /// <summary>
        /// Asks whether a listening driver answers at the endpoint; the Multiplayer stand-in uses it to
        /// tell a live session from a dead join code, in this process or another.
        /// </summary>
        public static async Task<bool> ProbeAsync(NetworkEndpoint endpoint)
        {
            using UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            for (int attempt = 0; attempt < 3; attempt++)
            {
                await client.SendAsync(new[] { ProbeKind }, 1, endpoint.ToIPEndPoint());
                using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
                try
                {
                    UdpReceiveResult reply = await client.ReceiveAsync(timeout.Token);
                    if (reply.Buffer.Length == 1 && reply.Buffer[0] == ProbeReplyKind)
                    {
                        return true;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (SocketException)
                {
                }
            }

            return false;
        }

        public NetworkPipeline CreatePipeline(Type stage)
        {
            pipelineStages.Add(stage);
            return new NetworkPipeline(pipelineStages.Count - 1);
        }

        public int Bind(NetworkEndpoint endpoint)
        {
            if (socket != null)
            {
                return -1;
            }

            NetworkEndpoint local = settings.RelayData.HasValue ? settings.RelayData.Value.Endpoint : endpoint;
            return OpenSocket(local.ToIPEndPoint()) ? 0 : -1;
        }

        public int Listen()
        {
            if (socket == null)
            {
                return -1;
            }

            isListening = true;
            return 0;
        }

        public NetworkConnection Accept()
        {
            return acceptQueue.Count > 0 ? acceptQueue.Dequeue() : default;
        }

        public NetworkConnection ConnectToRelay()
        {
            return settings.RelayData.HasValue ? Connect(settings.RelayData.Value.Endpoint.ToIPEndPoint()) : default;
        }

        public NetworkConnection Connect(IPEndPoint remote)
        {
            // A connecting driver that was never bound takes any free local port.
            if (socket == null && !OpenSocket(new IPEndPoint(IPAddress.Any, 0)))
            {
                return default;
            }

            UdpPeer peer = AddPeer(remote, false);
            SendConnectRequest(peer);
            return new NetworkConnection(peer.Id);
        }

        public int Disconnect(NetworkConnection connection)
        {
            UdpPeer peer = FindLivePeer(connection);
            if (peer == null)
            {
                return -1;
            }

            Send(peer, new[] { DisconnectKind });
            peersByRemote.Remove(peer.Remote);
            peersById.Remove(peer.Id);
            return 0;
        }

        public void Update()
        {
            if (socket == null || IsDisposed)
            {
                return;
            }

            ReceiveAll();
            double now = Now;
            foreach (UdpPeer peer in new List<UdpPeer>(peersByRemote.Values))
            {
                Tick(peer, now);
            }
        }

        public NetworkEvent.Type PopEvent(NetworkConnection connection, out DataStreamReader reader, out NetworkPipeline pipeline)
        {
            ObjectDisposedException.ThrowIf(IsDisposed, this);
            reader = default;
            pipeline = default;
            UdpPeer peer;
            if (!peersById.TryGetValue(connection.Id, out peer) || peer.Events.Count == 0)
            {
                return NetworkEvent.Type.Empty;
            }

            UdpPeer.PendingEvent pendingEvent = peer.Events.Dequeue();
            if (pendingEvent.Type == NetworkEvent.Type.Disconnect)
            {
                peersById.Remove(peer.Id);
            }

            reader = new DataStreamReader(pendingEvent.Data);
            pipeline = new NetworkPipeline(pendingEvent.PipelineId);
            return pendingEvent.Type;
        }

        public int BeginSend(NetworkPipeline pipeline, NetworkConnection connection, out DataStreamWriter writer, int requiredPayloadSize)
        {
            writer = default;
            UdpPeer peer = FindLivePeer(connection);
            // Unity Transport also refuses a required payload size above the pipeline's maximum
            // payload size, which is about one MTU without a fragmentation stage; this stub puts
            // no limit on the size here.
            if (peer == null || !peer.IsConnected || pipeline.Id >= pipelineStages.Count)
            {
                return -1;
            }

            writer = new DataStreamWriter(connection, pipeline, requiredPayloadSize);
            return 0;
        }

        public int EndSend(DataStreamWriter writer)
        {
            UdpPeer peer = FindLivePeer(writer.Connection);
            if (peer == null || writer.Buffer == null)
            {
                return -1;
            }

            int pipelineId = writer.Pipeline.Id;
            UdpPeer.Channel channel = peer.GetChannel(pipelineId);
            ushort sequence = channel.NextSendSequence++;
            byte[] datagram = new byte[DataHeaderBytes + writer.Buffer.Count];
            datagram[0] = DataKind;
            datagram[1] = (byte)pipelineId;
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(2), sequence);
            writer.Buffer.CopyTo(datagram, DataHeaderBytes);
            if (pipelineStages[pipelineId] == typeof(ReliableSequencedPipelineStage))
            {
                // Unity Transport's reliable pipeline holds only a fixed window of unacknowledged
                // packets and refuses further sends while it is full; this stub keeps any number
                // of them unacknowledged.
                channel.Unacked[sequence] = new UdpPeer.PendingDatagram(datagram, Now);
            }

            return Send(peer, datagram) ? writer.Buffer.Count : -1;
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            foreach (UdpPeer peer in peersByRemote.Values)
            {
                Send(peer, new[] { DisconnectKind });
            }

            socket?.Dispose();
            IsDisposed = true;
        }

        private bool OpenSocket(IPEndPoint local)
        {
            Socket candidate = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                candidate.Bind(local);
            }
            catch (SocketException)
            {
                candidate.Dispose();
                return false;
            }

            candidate.Blocking = false;
            socket = candidate;
            return true;
        }

        private UdpPeer AddPeer(IPEndPoint remote, bool isConnected)
        {
            UdpPeer peer = new UdpPeer(++nextConnectionId, remote, isConnected, Now);
            peersById.Add(peer.Id, peer);
            peersByRemote[remote] = peer;
            return peer;
        }

        private UdpPeer FindLivePeer(NetworkConnection connection)
        {
            UdpPeer peer;
            return peersById.TryGetValue(connection.Id, out peer) && !peer.IsClosed ? peer : null;
        }

        private void CloseWithEvent(UdpPeer peer)
        {
            peer.IsClosed = true;
            peersByRemote.Remove(peer.Remote);
            // Unity Transport gives the reason for a disconnection as one byte in the Disconnect
            // event's reader; here the event carries no data, so no reason can be read.
            peer.Events.Enqueue(new UdpPeer.PendingEvent(NetworkEvent.Type.Disconnect, null, 0));
        }

        private void ReceiveAll()
        {
            while (socket.Poll(0, SelectMode.SelectRead))
            {
                EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(receiveBuffer, ref sender);
                }
                catch (SocketException)
                {
                    // Some systems report an earlier send to a closed port here; the rest waits for the next update.
                    return;
                }

                if (length > 0)
                {
                    Handle((IPEndPoint)sender, length);
                }
            }
        }

        private void Handle(IPEndPoint sender, int length)
        {
            byte kind = receiveBuffer[0];
            if (kind == ProbeKind)
            {
                if (isListening)
                {
                    SendRaw(sender, new[] { ProbeReplyKind });
                }

                return;
            }

            UdpPeer peer;
            peersByRemote.TryGetValue(sender, out peer);
            if (kind == ConnectRequestKind)
            {
                HandleConnectRequest(sender, peer);
                return;
            }

            if (peer == null)
            {
                return;
            }

            peer.LastReceivedTime = Now;
            switch (kind)
            {
                case ConnectAcceptKind:
                    if (!peer.IsConnected)
                    {
                        peer.IsConnected = true;
                        peer.Events.Enqueue(new UdpPeer.PendingEvent(NetworkEvent.Type.Connect, null, 0));
                    }

                    return;
                case DataKind:
                    if (peer.IsConnected && length >= DataHeaderBytes)
                    {
                        HandleData(peer, length);
                    }

                    return;
                case AckKind:
                    if (length >= DataHeaderBytes)
                    {
                        peer.GetChannel(receiveBuffer[1]).Unacked.Remove(BinaryPrimitives.ReadUInt16LittleEndian(receiveBuffer.AsSpan(2)));
                    }

                    return;
                case DisconnectKind:
                    CloseWithEvent(peer);
                    return;
            }
        }

        private void HandleConnectRequest(IPEndPoint sender, UdpPeer peer)
        {
            if (peer == null)
            {
                if (!isListening)
                {
                    return;
                }

                peer = AddPeer(sender, true);
                // As in Unity Transport, the listening side learns of the connection through Accept
                // alone; only the connecting side gets a Connect event.
                acceptQueue.Enqueue(new NetworkConnection(peer.Id));
            }

            // A repeated request means the accept was lost, so it is answered again.
            peer.LastReceivedTime = Now;
            Send(peer, new[] { ConnectAcceptKind });
        }

        private void HandleData(UdpPeer peer, int length)
        {
            int pipelineId = receiveBuffer[1];
            if (pipelineId >= pipelineStages.Count)
            {
                return;
            }

            ushort sequence = BinaryPrimitives.ReadUInt16LittleEndian(receiveBuffer.AsSpan(2));
            byte[] payload = receiveBuffer.AsSpan(DataHeaderBytes, length - DataHeaderBytes).ToArray();
            UdpPeer.Channel channel = peer.GetChannel(pipelineId);
            Type stage = pipelineStages[pipelineId];
            if (stage == typeof(ReliableSequencedPipelineStage))
            {
                ReceiveReliable(peer, channel, pipelineId, sequence, payload);
                return;
            }

            if (stage == typeof(UnreliableSequencedPipelineStage))
            {
                if (channel.HasReceived && !IsNewer(sequence, channel.NewestReceived))
                {
                    return;
                }

                channel.HasReceived = true;
                channel.NewestReceived = sequence;
            }

            peer.Events.Enqueue(new UdpPeer.PendingEvent(NetworkEvent.Type.Data, payload, pipelineId));
        }

        /// <summary>
        /// Every copy is acknowledged, since the sender resends until one ack gets through; a payload
        /// is delivered only when all before it were, and a repeat is dropped.
        /// </summary>
        private void ReceiveReliable(UdpPeer peer, UdpPeer.Channel channel, int pipelineId, ushort sequence, byte[] payload)
        {
            byte[] ack = new byte[DataHeaderBytes];
            ack[0] = AckKind;
            ack[1] = (byte)pipelineId;
            BinaryPrimitives.WriteUInt16LittleEndian(ack.AsSpan(2), sequence);
            Send(peer, ack);

            if (sequence != channel.NextExpectedSequence)
            {
                if (IsNewer(sequence, channel.NextExpectedSequence))
                {
                    channel.Early[sequence] = payload;
                }

                return;
            }

            while (payload != null)
            {
                peer.Events.Enqueue(new UdpPeer.PendingEvent(NetworkEvent.Type.Data, payload, pipelineId));
                channel.NextExpectedSequence++;
                channel.Early.Remove(channel.NextExpectedSequence, out payload);
            }
        }

        private void Tick(UdpPeer peer, double now)
        {
            if (!peer.IsConnected)
            {
                if (now - peer.LastConnectAttemptTime < ConnectRetrySeconds)
                {
                    return;
                }

                if (peer.ConnectAttempts >= MaxConnectAttempts)
                {
                    CloseWithEvent(peer);
                    return;
                }

                SendConnectRequest(peer);
                return;
            }

            if (now - peer.LastReceivedTime > TimeoutSeconds)
            {
                CloseWithEvent(peer);
                return;
            }

            foreach (UdpPeer.Channel channel in peer.Channels.Values)
            {
                foreach (UdpPeer.PendingDatagram pending in channel.Unacked.Values)
                {
                    if (now - pending.SentTime >= ResendSeconds)
                    {
                        pending.SentTime = now;
                        Send(peer, pending.Datagram);
                    }
                }
            }

            if (now - peer.LastSentTime >= KeepAliveSeconds)
            {
                Send(peer, new[] { KeepAliveKind });
            }
        }

        private void SendConnectRequest(UdpPeer peer)
        {
            peer.ConnectAttempts++;
            peer.LastConnectAttemptTime = Now;
            Send(peer, new[] { ConnectRequestKind });
        }

        private bool Send(UdpPeer peer, byte[] datagram)
        {
            peer.LastSentTime = Now;
            return SendRaw(peer.Remote, datagram);
        }

        private bool SendRaw(IPEndPoint remote, byte[] datagram)
        {
            try
            {
                socket.SendTo(datagram, remote);
                return true;
            }
            catch (SocketException)
            {
                // Counted as a lost datagram: the reliable pipeline resends it.
                return false;
            }
        }

        private static bool IsNewer(ushort sequence, ushort than)
        {
            return (short)(sequence - than) > 0;
        }
    }
}
