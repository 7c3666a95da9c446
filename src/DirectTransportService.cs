/*
 * Runs one Unity Transport NetworkDriver, either as a listening dedicated server or as one client
 * connection, and puts a protocol header on every message. Both start methods call StopTransport
 * first, so only one role runs at a time. Update pumps the driver each frame and then drains
 * events for that role. On the server, accepted connections join serverPeers unapproved; a Hello
 * runs the handshake checks, and the server answers with ServerWelcome or ServerReject. Approved
 * peers' packets have their identity checked and are timed, and all but Disconnect and ClientPing
 * reach MessageReceived. On the client, Connect sends the Hello, and ServerWelcome or ServerReject
 * sets approval or stops the transport.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Unity.Collections;
using Unity.Networking.Transport;
using UnityEngine;

/// <summary>
/// Provides the exclusive Unity-side direct transport service used by the project.
/// </summary>
public sealed class DirectTransportService : MonoBehaviour
{
    /// <summary>
    /// Equals ushort.MaxValue because BuildOutgoingHeader stores the payload length as a ushort:
    /// 65535 bytes fits, and 65536 is refused in TrySendToConnection before any header is built.
    /// </summary>
    private const int MaxMessagePayloadBytes = 65535;

    /// <summary>
    /// Both references pass through ComponentResolver.ResolveFromSelfOrParents in Awake and
    /// OnValidate. Either may still be null, and the code tests for null before each use.
    /// </summary>
    [Header("References")]
    [SerializeField]
    private NetworkSessionController sessionController;

    [SerializeField]
    private ServerHost serverHost;

    /// <summary>
    /// Holds every accepted server connection, approved or not. An entry gets a session id, slot,
    /// identity and approved flag only when its Hello passes HandleClientHello. Indices shift on
    /// removal, so loops that remove entries walk the list backward.
    /// </summary>
    private readonly List<ServerPeer> serverPeers = new List<ServerPeer>();

    /// <summary>
    /// One driver serves whichever role was started last. Update does nothing while it is not
    /// created, and StopTransport disposes it.
    /// </summary>
    private NetworkDriver driver;
    private NetworkPipeline reliablePipeline;
    private NetworkPipeline unreliablePipeline;
    /// <summary>
    /// Pre-incremented in HandleAcceptedConnection, so peer ids start at 1 after each reset to 0.
    /// </summary>
    private int nextServerPeerId;
    private NetworkConnection clientConnection;
    private bool isServerTransportActive;
    private bool isClientTransportActive;
    private bool isClientConnectedToServer;
    private bool isClientApprovedByServer;
    /// <summary>
    /// Each role keeps its own wrapping counter. BuildOutgoingHeader bumps it before use, so the
    /// first packet after a reset carries 1, and the one after 65535 carries 0.
    /// </summary>
    private ushort outgoingServerSequence;
    private ushort outgoingClientSequence;
    /// <summary>
    /// Client identity, sent in the Hello and in every client header. The server start and
    /// StopTransport set both to empty strings.
    /// </summary>
    private string localPlayerId;
    private string localPlayerToken;

    /// <summary>
    /// Occurs when one client peer becomes approved by the server.
    /// </summary>
    public event Action<NetworkPlayerSlot> PeerConnected;

    /// <summary>
    /// Occurs when one client peer disconnects from the server.
    /// </summary>
    public event Action<NetworkPlayerSlot> PeerDisconnected;

    /// <summary>
    /// Occurs when the dedicated server approves one peer for a hosted session slot.
    /// </summary>
    public event Action<ServerPeerEvent> ServerPeerConnected;

    /// <summary>
    /// Occurs when one hosted peer disconnects from the dedicated server.
    /// </summary>
    public event Action<ServerPeerEvent> ServerPeerDisconnected;

    /// <summary>
    /// Occurs when one transport message is received.
    /// </summary>
    public event Action<NetworkTransportMessage> MessageReceived;

    /// <summary>
    /// Occurs when transport reports a fatal connection or socket failure.
    /// </summary>
    public event Action<string> TransportFailed;

    /// <summary>
    /// Gets whether the client can currently send messages to the server.
    /// </summary>
    public bool CanSendToServer
    {
        // All five conditions must hold: a driver exists, the client role is running, the Connect
        // event arrived, a ServerWelcome set approval, and the connection handle is live. A client
        // Disconnect event or a ServerReject clears the connection and approval state.
        get { return driver.IsCreated && isClientTransportActive && isClientConnectedToServer && isClientApprovedByServer && clientConnection.IsCreated; }
    }

    /// <summary>
    /// Gets the number of approved peers currently connected to the dedicated server across all hosted sessions.
    /// Value representation: integer peer count.
    /// </summary>
    public int ConnectedClientCount
    {
        get { return GetApprovedPeerCount(); }
    }

    /// <summary>
    /// Gets the approved player id associated with one dedicated session slot.
    /// Value representation: authoritative participant identifier.
    /// </summary>
    public string GetApprovedPlayerId(string sessionId, NetworkPlayerSlot playerSlot)
    {
        // Returns an empty string rather than null when no approved peer holds that slot in that
        // session, and also when the peer's stored id is null.
        ServerPeer peer;
        if (!TryGetApprovedPeer(sessionId, playerSlot, out peer))
        {
            return string.Empty;
        }

        return peer.playerId ?? string.Empty;
    }

    /// <summary>
    /// Gets the approved connection token associated with one dedicated session slot.
    /// Value representation: authoritative connection credential.
    /// </summary>
    public string GetApprovedPlayerToken(string sessionId, NetworkPlayerSlot playerSlot)
    {
        // Same lookup as GetApprovedPlayerId. An empty result means either no approved peer or no
        // stored token.
        ServerPeer peer;
        if (!TryGetApprovedPeer(sessionId, playerSlot, out peer))
        {
            return string.Empty;
        }

        return peer.playerToken ?? string.Empty;
    }

    /// <summary>
    /// Gets the number of approved peers currently connected to one dedicated session.
    /// Value representation: integer peer count.
    /// </summary>
    public int GetConnectedClientCount(string sessionId)
    {
        return GetApprovedPeerCount(sessionId);
    }

    /// <summary>
    /// Gets the recent packet interval observed for one approved peer.
    /// Value representation: milliseconds saturated to ushort payload semantics.
    /// </summary>
    public ushort GetObservedPacketIntervalMilliseconds(string sessionId, NetworkPlayerSlot playerSlot)
    {
        ServerPeer peer;
        if (!TryGetApprovedPeer(sessionId, playerSlot, out peer))
        {
            return ushort.MaxValue;
        }

        // A zero timestamp means no approved packet has been timed yet, and it reports the same
        // ushort.MaxValue used for a missing peer.
        if (peer.lastPacketReceivedTime <= 0f)
        {
            return ushort.MaxValue;
        }

        // Takes the larger of the last stored gap and the time since the latest packet, so a
        // silent peer shows a growing interval. Example: a stored gap of 40 ms with the last
        // packet 0.25 s ago gives 250. A silence longer than 65.535 s clamps to 65535.
        float liveIntervalMilliseconds = Mathf.Max(0f, Time.realtimeSinceStartup - peer.lastPacketReceivedTime) * 1000f;
        return (ushort)Mathf.Clamp(
            Mathf.RoundToInt(Mathf.Max(peer.packetIntervalMilliseconds, liveIntervalMilliseconds)),
            0,
            ushort.MaxValue);
    }

    /// <summary>
    /// Gets the session ids that currently have at least one approved transport peer.
    /// Value representation: runtime session identifiers.
    /// </summary>
    public string[] GetConnectedSessionIds()
    {
        // The ordinal set turns two peers in one session into one id. Unapproved peers and blank
        // session ids are skipped, and the array follows the HashSet's enumeration order.
        HashSet<string> sessionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.approved || string.IsNullOrWhiteSpace(serverPeer.sessionId))
            {
                continue;
            }

            sessionIds.Add(serverPeer.sessionId);
        }

        string[] sessionIdArray = new string[sessionIds.Count];
        sessionIds.CopyTo(sessionIdArray);
        return sessionIdArray;
    }

    /// <summary>
    /// ResolveReferences runs in Awake at runtime and in OnValidate when inspector values change in
    /// the editor.
    /// </summary>
    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    private void Update()
    {
        if (!driver.IsCreated)
        {
            return;
        }

        // The driver is pumped and its job completed before any events are read, so Accept and
        // PopEvent below see this frame's results.
        driver.ScheduleUpdate().Complete();

        // The server branch returns early. Because both start methods clear both flags through
        // StopTransport before setting one, at most one role is drained.
        if (isServerTransportActive)
        {
            UpdateServerTransport();
            return;
        }

        if (isClientTransportActive)
        {
            UpdateClientTransport();
        }
    }

    /// <summary>
    /// Destroying the component disposes the driver and clears all peer state through the same path
    /// as an explicit stop.
    /// </summary>
    private void OnDestroy()
    {
        StopTransport();
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        serverHost = ComponentResolver.ResolveFromSelfOrParents(this, serverHost);
    }

    private void UpdateClientTransport()
    {
        // After a client Disconnect event clears clientConnection, the driver still exists and
        // Update keeps calling here. This return skips all event polling in that state.
        if (!clientConnection.IsCreated)
        {
            return;
        }

        NetworkEvent.Type networkEventType;
        DataStreamReader reader;
        NetworkPipeline pipeline;
        // The Connect event only opens the socket. The client cannot send game traffic until a
        // ServerWelcome sets approval. A ServerReject disposes the driver, which ends the loop.
        while (driver.IsCreated && (networkEventType = clientConnection.PopEvent(driver, out reader, out pipeline)) != NetworkEvent.Type.Empty)
        {
            switch (networkEventType)
            {
                case NetworkEvent.Type.Connect:
                    // The Hello goes out reliably as soon as the socket opens.
                    isClientConnectedToServer = true;
                    SendClientHello();
                    break;

                case NetworkEvent.Type.Data:
                    // Client-side data has no sender slot. Passing NetworkPlayerSlot.None picks
                    // the slot overload of DispatchReceivedMessage, not the peer-index one.
                    DispatchReceivedMessage(NetworkPlayerSlot.None, ResolveDeliveryType(pipeline), ref reader);
                    break;

                case NetworkEvent.Type.Disconnect:
                    // The driver stays alive and isClientTransportActive stays set; only
                    // connection and approval state are cleared before listeners and the session
                    // controller are told. Nothing here reconnects, so a new StartClientTransport
                    // call starts over.
                    isClientConnectedToServer = false;
                    isClientApprovedByServer = false;
                    clientConnection = default;
                    PeerDisconnected?.Invoke(NetworkPlayerSlot.None);
                    sessionController?.MarkDisconnected();
                    break;
            }
        }
    }

    private void SendClientHello()
    {
        // The session id comes from the session controller's config, or is empty without one; the
        // server rejects a blank or mismatched id as UnknownSession. The header added in
        // TrySendToConnection carries the same session and player id, and HandleClientHello
        // compares them against this body.
        NetworkClientHello clientHello = new NetworkClientHello(
            ResolveOutgoingSessionId(),
            localPlayerId,
            localPlayerToken,
            Application.version,
            NetworkProtocolSerializer.CurrentProtocolVersion);
        byte[] payload = NetworkProtocolSerializer.SerializeClientHello(clientHello);
        TrySendToConnection(
            clientConnection,
            NetworkPlayerSlot.None,
            NetworkMessageType.Hello,
            NetworkDeliveryType.Reliable,
            payload);
    }

    private void HandleServerWelcome(byte[] payload)
    {
        NetworkServerWelcome welcome = NetworkProtocolSerializer.DeserializeServerWelcome(payload);
        // Approval is set before the session controller and PeerConnected listeners run, so
        // CanSendToServer is already true for them.
        isClientApprovedByServer = true;

        sessionController?.ApplyDedicatedServerWelcome(welcome);

        PeerConnected?.Invoke(welcome.AssignedPlayerSlot);
    }

    private void HandleServerReject(byte[] payload)
    {
        // The flags and connection are cleared and StopTransport disposes the driver before the
        // failure is reported. TransportFailed listeners therefore find the transport fully
        // stopped, and the reject reason appears in their message.
        ServerRejectReason rejectReason = NetworkProtocolSerializer.DeserializeServerReject(payload);
        isClientApprovedByServer = false;
        isClientConnectedToServer = false;
        clientConnection = default;
        StopTransport();
        ReportTransportFailure($"Dedicated server rejected connection: {rejectReason}.");
    }

    private string ResolveClientPlayerId(string explicitPlayerId)
    {
        // Falls back from the explicit argument, to the controller's configured local id, to a
        // fresh Guid in 32-hex-digit "N" form. Whitespace-only values count as missing. A
        // generated id differs on every start.
        if (!string.IsNullOrWhiteSpace(explicitPlayerId))
        {
            return explicitPlayerId;
        }

        if (sessionController != null && !string.IsNullOrWhiteSpace(sessionController.SessionConfig.localPlayerId))
        {
            return sessionController.SessionConfig.localPlayerId;
        }

        return Guid.NewGuid().ToString("N");
    }

    private string ResolveClientPlayerToken(string explicitPlayerToken)
    {
        // Same fallback order as ResolveClientPlayerId. A generated token is random on each start,
        // so it will not match an assigned ticket.
        if (!string.IsNullOrWhiteSpace(explicitPlayerToken))
        {
            return explicitPlayerToken;
        }

        if (sessionController != null && !string.IsNullOrWhiteSpace(sessionController.SessionConfig.localPlayerToken))
        {
            return sessionController.SessionConfig.localPlayerToken;
        }

        return Guid.NewGuid().ToString("N");
    }

    private void TrySendToConnection(
        NetworkConnection connection,
        NetworkPlayerSlot receiverPlayerSlot,
        NetworkMessageType messageType,
        NetworkDeliveryType deliveryType,
        byte[] payload,
        string sessionId = null)
    {
        // Shared send path for both roles. A null payload becomes an empty body. A connection that
        // is not created is skipped with no report. An oversized payload or a negative driver
        // result raises TransportFailed, and nothing is retried.
        if (payload == null)
        {
            payload = Array.Empty<byte>();
        }

        if (!connection.IsCreated)
        {
            return;
        }

        if (payload.Length > MaxMessagePayloadBytes)
        {
            ReportTransportFailure($"Payload too large for transport message: {payload.Length} bytes.");
            return;
        }

        NetworkPipeline pipeline = deliveryType == NetworkDeliveryType.Reliable ? reliablePipeline : unreliablePipeline;

        // Building the header advances the sequence counter, so a send that then fails at
        // BeginSend or EndSend still uses up a sequence number.
        NetworkPacketHeader header = BuildOutgoingHeader(receiverPlayerSlot, messageType, payload.Length, sessionId);
        byte[] framedPayload = NetworkProtocolSerializer.SerializeTransportPacket(header, payload);

        DataStreamWriter writer;
        // Asks for room for the whole framed packet, header plus payload. A negative result is a
        // driver error code, and nothing is written.
        int beginSendResult = driver.BeginSend(pipeline, connection, out writer, framedPayload.Length);
        if (beginSendResult < 0)
        {
            ReportTransportFailure($"Failed to begin send for {messageType}.");
            return;
        }

        writer.WriteBytes(framedPayload);
        int endSendResult = driver.EndSend(writer);
        if (endSendResult < 0)
        {
            ReportTransportFailure($"Failed to end send for {messageType}.");
        }
    }

    private void DispatchReceivedMessage(int peerIndex, NetworkDeliveryType deliveryType, ref DataStreamReader reader)
    {
        // Server-side receive path, keyed by the sender's position in serverPeers. After parsing
        // and the version check, a Hello is handled first. Any other packet from an unapproved
        // peer is rejected. Approved packets must match the stored identity before they are timed
        // and checked for control types.
        ServerPeer senderPeer = serverPeers[peerIndex];
        // Copies the reader's full length out, so the serializer works on one array that holds
        // both header and payload.
        byte[] framedPayload = new byte[reader.Length];
        reader.ReadBytes(framedPayload);

        NetworkPacketHeader header;
        byte[] payload;
        // A packet that fails to parse raises TransportFailed but leaves the peer connected and in
        // the list.
        if (!NetworkProtocolSerializer.TryDeserializeTransportPacket(framedPayload, out header, out payload))
        {
            ReportTransportFailure("Failed to deserialize dedicated transport packet.");
            return;
        }

        // On the server, a packet from a different protocol version gets a reject, while the
        // client side just drops it. SendClientHello and BuildOutgoingHeader write the same version.
        if (header.ProtocolVersion != NetworkProtocolSerializer.CurrentProtocolVersion)
        {
            if (isServerTransportActive)
            {
                SendServerReject(senderPeer.connection, ServerRejectReason.InvalidProtocolVersion, header.SessionId);
            }

            return;
        }

        if (isServerTransportActive)
        {
            // Hello is tested before approval, so an unapproved peer can only try the handshake. A
            // repeated Hello from an approved peer also lands here, where its own approved id
            // trips the duplicate check if the earlier checks pass.
            if (header.PacketType == NetworkMessageType.Hello)
            {
                HandleClientHello(peerIndex, header, payload);
                return;
            }

            // The reject is sent, but the peer stays connected and unapproved; every further
            // packet draws another reject.
            if (!senderPeer.approved)
            {
                SendServerReject(senderPeer.connection, ServerRejectReason.UnapprovedConnection, header.SessionId);
                return;
            }

            if (!ValidateApprovedPacketIdentity(senderPeer, header))
            {
                return;
            }

            // Only packets that passed the identity check feed
            // GetObservedPacketIntervalMilliseconds, and that includes pings and Disconnect.
            TrackApprovedPacketTiming(senderPeer);

            // Disconnect and ClientPing are consumed here and never reach MessageReceived.
            if (HandleApprovedControlPacket(senderPeer, header.PacketType))
            {
                return;
            }
        }
        else
        {
            switch (header.PacketType)
            {
                case NetworkMessageType.ServerWelcome:
                    HandleServerWelcome(payload);
                    return;
                case NetworkMessageType.ServerReject:
                    HandleServerReject(payload);
                    return;
                case NetworkMessageType.ServerPong:
                    return;
            }
        }

        // The sender slot comes from the server's own record of the peer, not from the packet.
        // Session, player id, sequence and tick are copied from the header.
        NetworkTransportMessage transportMessage = new NetworkTransportMessage(
            header.PacketType,
            deliveryType,
            senderPeer.playerSlot,
            payload,
            header.SessionId,
            header.PlayerId,
            header.Sequence,
            header.Tick);
        MessageReceived?.Invoke(transportMessage);
    }

    /// <summary>
    /// Client-side receive path. Unlike the server overload, a protocol mismatch is dropped with no
    /// reply, and nothing checks approval or identity. Welcome and Reject change connection state,
    /// pongs are discarded, and every other type goes to MessageReceived with the caller's slot.
    /// </summary>
    private void DispatchReceivedMessage(NetworkPlayerSlot senderPlayerSlot, NetworkDeliveryType deliveryType, ref DataStreamReader reader)
    {
        byte[] framedPayload = new byte[reader.Length];
        reader.ReadBytes(framedPayload);

        NetworkPacketHeader header;
        byte[] payload;
        if (!NetworkProtocolSerializer.TryDeserializeTransportPacket(framedPayload, out header, out payload))
        {
            ReportTransportFailure("Failed to deserialize dedicated transport packet.");
            return;
        }

        if (header.ProtocolVersion != NetworkProtocolSerializer.CurrentProtocolVersion)
        {
            return;
        }

        switch (header.PacketType)
        {
            case NetworkMessageType.ServerWelcome:
                HandleServerWelcome(payload);
                return;
            case NetworkMessageType.ServerReject:
                HandleServerReject(payload);
                return;
            case NetworkMessageType.ServerPong:
                return;
        }

        NetworkTransportMessage transportMessage = new NetworkTransportMessage(
            header.PacketType,
            deliveryType,
            senderPlayerSlot,
            payload,
            header.SessionId,
            header.PlayerId,
            header.Sequence,
            header.Tick);
        MessageReceived?.Invoke(transportMessage);
    }

    private NetworkDeliveryType ResolveDeliveryType(NetworkPipeline pipeline)
    {
        // Only two pipelines are created, so any pipeline that is not the reliable one, including
        // a default one, is reported as UnreliableSequenced.
        return pipeline == reliablePipeline ? NetworkDeliveryType.Reliable : NetworkDeliveryType.UnreliableSequenced;
    }

    private NetworkPacketHeader BuildOutgoingHeader(
        NetworkPlayerSlot receiverPlayerSlot,
        NetworkMessageType messageType,
        int payloadLength,
        string sessionId)
    {
        // A blank session id falls back to the controller's config. The tick field is always 0,
        // and the 65535-byte cap in TrySendToConnection keeps the ushort length cast from
        // wrapping.
        string outgoingSessionId = string.IsNullOrWhiteSpace(sessionId)
            ? ResolveOutgoingSessionId()
            : sessionId;
        string outgoingPlayerId = ResolveOutgoingPlayerId(outgoingSessionId, receiverPlayerSlot);

        ushort outgoingSequence;
        // The counter is chosen by role, so one server-wide sequence is shared by every peer and
        // session rather than kept per connection.
        if (isServerTransportActive)
        {
            outgoingServerSequence = (ushort)(outgoingServerSequence + 1);
            outgoingSequence = outgoingServerSequence;
        }
        else
        {
            outgoingClientSequence = (ushort)(outgoingClientSequence + 1);
            outgoingSequence = outgoingClientSequence;
        }

        return new NetworkPacketHeader(
            NetworkProtocolSerializer.CurrentProtocolVersion,
            messageType,
            outgoingSessionId,
            outgoingPlayerId,
            outgoingSequence,
            0,
            (ushort)payloadLength);
    }

    private string ResolveOutgoingSessionId()
    {
        // Returns an empty string with no controller or no configured id. TrySendToPlayer and
        // TryBroadcastToClients then act differently on that empty value.
        if (sessionController == null)
        {
            return string.Empty;
        }

        return sessionController.SessionConfig.sessionId ?? string.Empty;
    }

    private string ResolveOutgoingPlayerId(string sessionId, NetworkPlayerSlot receiverPlayerSlot)
    {
        // On the client, the local id is stamped on every packet. On the server, the header names
        // the receiving player, found by session and slot; if no approved peer matches, the
        // literal "server" is used.
        if (!isServerTransportActive)
        {
            return localPlayerId ?? string.Empty;
        }

        ServerPeer approvedPeer;
        if (!TryGetApprovedPeer(sessionId, receiverPlayerSlot, out approvedPeer))
        {
            return "server";
        }

        return approvedPeer.playerId ?? string.Empty;
    }

    private void ReportTransportFailure(string message)
    {
        // Each failure is both logged with this component as context and raised on
        // TransportFailed. Callers keep running after reporting.
        Debug.LogError(message, this);
        TransportFailed?.Invoke(message);
    }

    private void UpdateServerTransport()
    {
        NetworkConnection acceptedConnection;
        // Connections are accepted before events are drained, so a peer accepted this frame is
        // polled in the same frame.
        while ((acceptedConnection = driver.Accept()) != default)
        {
            HandleAcceptedConnection(acceptedConnection);
        }

        // Walks from last to first because processing can remove the current entry, and that
        // shifts only entries already visited.
        for (int peerIndex = serverPeers.Count - 1; peerIndex >= 0; peerIndex--)
        {
            ProcessServerPeer(peerIndex);
        }
    }

    private void HandleAcceptedConnection(NetworkConnection acceptedConnection)
    {
        // A new peer starts unapproved, with no session, slot or identity; only its id and
        // connection are set.
        serverPeers.Add(new ServerPeer
        {
            peerId = ++nextServerPeerId,
            connection = acceptedConnection
        });
    }

    private void ProcessServerPeer(int peerIndex)
    {
        ServerPeer peer = serverPeers[peerIndex];
        if (!peer.connection.IsCreated)
        {
            return;
        }

        NetworkEvent.Type networkEventType;
        DataStreamReader reader;
        NetworkPipeline pipeline;
        // Drains only this peer's queue. Connect events fall through the switch unhandled, because
        // server connections arrive through Accept.
        while ((networkEventType = driver.PopEventForConnection(peer.connection, out reader, out pipeline)) != NetworkEvent.Type.Empty)
        {
            switch (networkEventType)
            {
                case NetworkEvent.Type.Data:
                    DispatchReceivedMessage(peerIndex, ResolveDeliveryType(pipeline), ref reader);
                    break;

                case NetworkEvent.Type.Disconnect:
                    // Listeners are notified only if the peer was approved. The return stops
                    // polling a connection whose entry is gone.
                    RemoveServerPeerAt(peerIndex, true);
                    return;
            }
        }
    }

    private void HandleClientHello(int peerIndex, NetworkPacketHeader header, byte[] payload)
    {
        // Handshake gate. Each failed check sends a reject naming one reason and leaves the peer
        // unapproved, and the first failure wins. Format checks run first, then session lookups,
        // then duplicate and slot checks. Only when all pass are the peer's fields filled, events
        // raised and a ServerWelcome sent.
        ServerPeer peer = serverPeers[peerIndex];
        NetworkClientHello clientHello = NetworkProtocolSerializer.DeserializeClientHello(payload);

        // The body repeats the protocol version already checked on the header, so both must equal
        // CurrentProtocolVersion.
        if (clientHello.ProtocolVersion != NetworkProtocolSerializer.CurrentProtocolVersion)
        {
            SendServerReject(peer.connection, ServerRejectReason.InvalidProtocolVersion, header.SessionId);
            return;
        }

        // The build version must match Application.version ordinally; any difference, even in
        // letter case, is InvalidBuildVersion.
        if (!string.Equals(clientHello.ClientBuildVersion, Application.version, StringComparison.Ordinal))
        {
            SendServerReject(peer.connection, ServerRejectReason.InvalidBuildVersion, header.SessionId);
            return;
        }

        // The header's player id must equal the body's. On the client, ResolveOutgoingPlayerId
        // stamps localPlayerId, the same value SendClientHello puts in the body.
        if (!string.Equals(header.PlayerId, clientHello.PlayerId, StringComparison.Ordinal))
        {
            SendServerReject(peer.connection, ServerRejectReason.InvalidPlayerToken, header.SessionId);
            return;
        }

        if (string.IsNullOrWhiteSpace(clientHello.SessionId) ||
            !string.Equals(header.SessionId, clientHello.SessionId, StringComparison.Ordinal))
        {
            SendServerReject(peer.connection, ServerRejectReason.UnknownSession, header.SessionId);
            return;
        }

        ServerSession matchedServerSession;
        ServerSessionConfig matchedSessionConfig;
        // Looks first among serverHost's sessions, then against the session controller's own
        // config.
        if (!TryResolveServerSession(clientHello.SessionId, out matchedServerSession, out matchedSessionConfig))
        {
            SendServerReject(peer.connection, ServerRejectReason.UnknownSession, clientHello.SessionId);
            return;
        }

        // A hosted session decides by its own state. When only the controller's config matched,
        // matchedServerSession is null and the controller's SessionState decides.
        bool sessionAlreadyStarted = matchedServerSession != null
                                     ? matchedServerSession.State == ServerSessionState.InMatch
                                     : sessionController != null && sessionController.SessionState == NetworkSessionState.InMatch;
        if (sessionAlreadyStarted)
        {
            SendServerReject(peer.connection, ServerRejectReason.SessionAlreadyStarted, clientHello.SessionId);
            return;
        }

        if (string.IsNullOrWhiteSpace(clientHello.PlayerId) || string.IsNullOrWhiteSpace(clientHello.PlayerToken))
        {
            SendServerReject(peer.connection, ServerRejectReason.InvalidPlayerToken, clientHello.SessionId);
            return;
        }

        // Checked per session: an id or a token already approved in this session refuses the
        // newcomer, while the same values in another session are allowed.
        if (HasApprovedPlayerId(clientHello.SessionId, clientHello.PlayerId) ||
            HasApprovedPlayerToken(clientHello.SessionId, clientHello.PlayerToken))
        {
            SendServerReject(peer.connection, ServerRejectReason.DuplicatePlayer, clientHello.SessionId);
            return;
        }

        NetworkPlayerSlot approvedPlayerSlot;
        // Fails when the session has assigned tickets and none matches this id and token, or when
        // it has none and both Bottom and Top are taken. Both cases are reported as
        // InvalidPlayerToken.
        if (!TryResolveApprovedPlayerSlot(matchedSessionConfig, clientHello, out approvedPlayerSlot))
        {
            SendServerReject(peer.connection, ServerRejectReason.InvalidPlayerToken, clientHello.SessionId);
            return;
        }

        ServerPeer existingApprovedPeer;
        // A matching ticket can name a slot another approved peer already holds; that case is
        // refused as SessionFull.
        if (TryGetApprovedPeer(clientHello.SessionId, approvedPlayerSlot, out existingApprovedPeer))
        {
            SendServerReject(peer.connection, ServerRejectReason.SessionFull, clientHello.SessionId);
            return;
        }

        // ServerPeer is a class, so these writes already change the listed object. The store back
        // into the list keeps the same reference.
        peer.sessionId = clientHello.SessionId;
        peer.playerSlot = approvedPlayerSlot;
        peer.playerId = clientHello.PlayerId;
        peer.playerToken = clientHello.PlayerToken;
        peer.buildVersion = clientHello.ClientBuildVersion;
        peer.approved = true;
        serverPeers[peerIndex] = peer;

        // Connected events fire before the welcome is sent, so anything a listener sends to this
        // slot during them goes out ahead of the welcome.
        ServerPeerEvent serverPeerEvent = BuildPeerEvent(peer);
        ServerPeerConnected?.Invoke(serverPeerEvent);
        PeerConnected?.Invoke(approvedPlayerSlot);

        // A zero rate in the config falls back: tickRate to 60, and snapshotRate to the resolved
        // tickRate. Example: tickRate 30 with snapshotRate 0 gives 30 and 30; both 0 give 60 and
        // 60.
        byte tickRate = matchedSessionConfig.tickRate > 0
            ? matchedSessionConfig.tickRate
            : (byte)60;
        byte snapshotRate = matchedSessionConfig.snapshotRate > 0 ? matchedSessionConfig.snapshotRate : tickRate;
        NetworkServerWelcome serverWelcome = new NetworkServerWelcome(
            clientHello.SessionId,
            approvedPlayerSlot,
            tickRate,
            snapshotRate,
            0,
            matchedSessionConfig.bottomPlayerTicket,
            matchedSessionConfig.topPlayerTicket);
        byte[] welcomePayload = NetworkProtocolSerializer.SerializeServerWelcome(serverWelcome);
        TrySendToConnection(
            peer.connection,
            approvedPlayerSlot,
            NetworkMessageType.ServerWelcome,
            NetworkDeliveryType.Reliable,
            welcomePayload,
            clientHello.SessionId);
    }

    private bool HandleApprovedControlPacket(ServerPeer peer, NetworkMessageType packetType)
    {
        // Returns true when the packet was a control message handled here, which tells the caller
        // to stop before MessageReceived.
        switch (packetType)
        {
            // The driver reports no Disconnect event for a connection closed on this end, so the
            // peer entry is removed here.
            case NetworkMessageType.Disconnect:
                peer.connection.Disconnect(driver);
                // IndexOf finds the entry by reference. A -1 result is ignored by the bounds check
                // in RemoveServerPeerAt.
                RemoveServerPeerAt(serverPeers.IndexOf(peer), true);
                return true;

            case NetworkMessageType.ClientPing:
                // A ping is answered with an empty ServerPong on the unreliable pipeline,
                // addressed to the peer's own slot and session.
                TrySendToConnection(
                    peer.connection,
                    peer.playerSlot,
                    NetworkMessageType.ServerPong,
                    NetworkDeliveryType.UnreliableSequenced,
                    Array.Empty<byte>(),
                    peer.sessionId);
                return true;
        }

        return false;
    }

    private void SendServerReject(
        NetworkConnection sourceConnection,
        ServerRejectReason reason,
        string sessionId)
    {
        // Rejects always go reliably with slot None and do not close the connection; the peer
        // stays in serverPeers until a Disconnect event removes it.
        byte[] payload = NetworkProtocolSerializer.SerializeServerReject(reason);
        TrySendToConnection(
            sourceConnection,
            NetworkPlayerSlot.None,
            NetworkMessageType.ServerReject,
            NetworkDeliveryType.Reliable,
            payload,
            sessionId);
    }

    private bool ValidateApprovedPacketIdentity(ServerPeer peer, NetworkPacketHeader header)
    {
        // Compares the header against values stored at approval, ordinally. A blank stored value
        // also fails, and a failure sends a reject without removing the peer.
        if (string.IsNullOrWhiteSpace(peer.playerId) || !string.Equals(header.PlayerId, peer.playerId, StringComparison.Ordinal))
        {
            SendServerReject(peer.connection, ServerRejectReason.InvalidPlayerToken, peer.sessionId);
            return false;
        }

        if (string.IsNullOrWhiteSpace(peer.sessionId) || !string.Equals(header.SessionId, peer.sessionId, StringComparison.Ordinal))
        {
            SendServerReject(peer.connection, ServerRejectReason.UnknownSession, peer.sessionId);
            return false;
        }

        return true;
    }

    private static void TrackApprovedPacketTiming(ServerPeer peer)
    {
        // Static, yet it updates state, because ServerPeer is a reference type held in
        // serverPeers. The first timed packet only records its time. Example: packets at 10.00 s
        // and 10.05 s store 50 ms.
        float now = Time.realtimeSinceStartup;
        if (peer.lastPacketReceivedTime > 0f)
        {
            peer.packetIntervalMilliseconds = Mathf.Max(0f, now - peer.lastPacketReceivedTime) * 1000f;
        }

        peer.lastPacketReceivedTime = now;
    }

    private bool HasApprovedPlayerId(string sessionId, string playerId)
    {
        // Blank arguments never match. Only approved peers of the same session are compared, all
        // ordinally.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(playerId))
        {
            return false;
        }

        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.approved)
            {
                continue;
            }

            if (!string.Equals(serverPeer.sessionId, sessionId, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(serverPeer.playerId, playerId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private bool HasApprovedPlayerToken(string sessionId, string playerToken)
    {
        // Same scan as HasApprovedPlayerId, comparing tokens instead of ids.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(playerToken))
        {
            return false;
        }

        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.approved)
            {
                continue;
            }

            if (!string.Equals(serverPeer.sessionId, sessionId, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(serverPeer.playerToken, playerToken, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private bool TryResolveApprovedPlayerSlot(
        ServerSessionConfig sessionConfig,
        NetworkClientHello hello,
        out NetworkPlayerSlot approvedPlayerSlot)
    {
        approvedPlayerSlot = NetworkPlayerSlot.None;
        // Sessions without assigned players get the first free slot, Bottom before Top. Sessions
        // with assignments place the player only by a ticket matching both id and token.
        if (!sessionConfig.HasAssignedPlayers)
        {
            return TryResolveFirstOpenPlayerSlot(hello.SessionId, out approvedPlayerSlot);
        }

        NetworkPlayerConnectionTicket assignedTicket;
        if (!TryGetAssignedTicket(sessionConfig, hello.PlayerId, hello.PlayerToken, out assignedTicket))
        {
            return false;
        }

        approvedPlayerSlot = assignedTicket.playerSlot;
        return true;
    }

    private bool TryResolveServerSession(string sessionId, out ServerSession session, out ServerSessionConfig sessionConfig)
    {
        session = null;
        sessionConfig = default;

        // When only the controller's config matches, this returns true with a null session, and
        // the caller handles that null.
        if (!string.IsNullOrWhiteSpace(sessionId) && serverHost != null && serverHost.TryGetSession(sessionId, out session))
        {
            sessionConfig = session.Config;
            return true;
        }

        if (string.IsNullOrWhiteSpace(sessionId) ||
            sessionController == null ||
            !string.Equals(sessionController.SessionConfig.sessionId, sessionId, StringComparison.Ordinal))
        {
            return false;
        }

        // Copies each field of the controller's SessionConfig into a ServerSessionConfig, so the
        // rest of the handshake reads one config type whichever source matched.
        sessionConfig = new ServerSessionConfig
        {
            sessionId = sessionController.SessionConfig.sessionId,
            playerMode = sessionController.SessionConfig.playerMode,
            gameType = sessionController.SessionConfig.gameType,
            boardType = sessionController.SessionConfig.boardType,
            maxPlayers = sessionController.SessionConfig.maxPlayers,
            tickRate = sessionController.SessionConfig.tickRate,
            snapshotRate = sessionController.SessionConfig.snapshotRate,
            matchSeed = sessionController.SessionConfig.matchSeed,
            bottomPlayerTicket = sessionController.SessionConfig.bottomPlayerTicket,
            topPlayerTicket = sessionController.SessionConfig.topPlayerTicket,
            botConfigs = sessionController.SessionConfig.botConfigs,
            bottomManualAbilityKind = sessionController.SessionConfig.bottomManualAbilityKind,
            topManualAbilityKind = sessionController.SessionConfig.topManualAbilityKind,
            bottomWardenVisuals = sessionController.SessionConfig.bottomWardenVisuals,
            topWardenVisuals = sessionController.SessionConfig.topWardenVisuals,
            bottomBrickVisuals = sessionController.SessionConfig.bottomBrickVisuals,
            topBrickVisuals = sessionController.SessionConfig.topBrickVisuals,
            bottomBreakerVisuals = sessionController.SessionConfig.bottomBreakerVisuals,
            topBreakerVisuals = sessionController.SessionConfig.topBreakerVisuals,
            bottomFalloutVisuals = sessionController.SessionConfig.bottomFalloutVisuals,
            topFalloutVisuals = sessionController.SessionConfig.topFalloutVisuals,
            bottomFieldVisuals = sessionController.SessionConfig.bottomFieldVisuals,
            topFieldVisuals = sessionController.SessionConfig.topFieldVisuals
        };
        return true;
    }

    private bool TryResolveFirstOpenPlayerSlot(string sessionId, out NetworkPlayerSlot playerSlot)
    {
        playerSlot = NetworkPlayerSlot.None;

        ServerPeer existingPeer;
        // Only Bottom and Top are tried, so a session without assigned tickets holds at most two
        // approved peers.
        if (!TryGetApprovedPeer(sessionId, NetworkPlayerSlot.Bottom, out existingPeer))
        {
            playerSlot = NetworkPlayerSlot.Bottom;
            return true;
        }

        if (!TryGetApprovedPeer(sessionId, NetworkPlayerSlot.Top, out existingPeer))
        {
            playerSlot = NetworkPlayerSlot.Top;
            return true;
        }

        return false;
    }

    private static bool TryGetAssignedTicket(
        ServerSessionConfig sessionConfig,
        string playerId,
        string playerToken,
        out NetworkPlayerConnectionTicket ticket)
    {
        // The bottom ticket is tested first, so if both tickets carry the same id and token,
        // Bottom wins. Unassigned tickets are skipped even when their fields would match.
        if (sessionConfig.bottomPlayerTicket.IsAssigned &&
            string.Equals(sessionConfig.bottomPlayerTicket.playerId, playerId, StringComparison.Ordinal) &&
            string.Equals(sessionConfig.bottomPlayerTicket.playerToken, playerToken, StringComparison.Ordinal))
        {
            ticket = sessionConfig.bottomPlayerTicket;
            return true;
        }

        if (sessionConfig.topPlayerTicket.IsAssigned &&
            string.Equals(sessionConfig.topPlayerTicket.playerId, playerId, StringComparison.Ordinal) &&
            string.Equals(sessionConfig.topPlayerTicket.playerToken, playerToken, StringComparison.Ordinal))
        {
            ticket = sessionConfig.topPlayerTicket;
            return true;
        }

        ticket = default;
        return false;
    }

    private bool TryGetApprovedPeer(string sessionId, NetworkPlayerSlot playerSlot, out ServerPeer peer)
    {
        // Returns the first approved peer with that slot in that session, or false with a null
        // peer. A blank session id never matches.
        peer = null;
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.approved || serverPeer.playerSlot != playerSlot)
            {
                continue;
            }

            if (!string.Equals(serverPeer.sessionId, sessionId, StringComparison.Ordinal))
            {
                continue;
            }

            peer = serverPeer;
            return true;
        }

        return false;
    }

    private int GetApprovedPeerCount()
    {
        int approvedPeerCount = 0;
        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (serverPeer.approved)
            {
                approvedPeerCount += 1;
            }
        }

        return approvedPeerCount;
    }

    private int GetApprovedPeerCount(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return 0;
        }

        int approvedPeerCount = 0;
        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.approved)
            {
                continue;
            }

            if (!string.Equals(serverPeer.sessionId, sessionId, StringComparison.Ordinal))
            {
                continue;
            }

            approvedPeerCount += 1;
        }

        return approvedPeerCount;
    }

    private ServerPeerEvent BuildPeerEvent(ServerPeer peer)
    {
        // The event carries the peer's token along with its id, slot and session.
        return new ServerPeerEvent(
            peer.peerId,
            peer.sessionId,
            peer.playerSlot,
            peer.playerId,
            peer.playerToken);
    }

    private void RemoveServerPeerAt(int peerIndex, bool notify)
    {
        // This bounds check also absorbs the -1 from IndexOf.
        if (peerIndex < 0 || peerIndex >= serverPeers.Count)
        {
            return;
        }

        ServerPeer peer = serverPeers[peerIndex];
        serverPeers.RemoveAt(peerIndex);

        // Unapproved peers are removed silently, since listeners were never told they joined.
        if (!notify || !peer.approved)
        {
            return;
        }

        ServerPeerEvent serverPeerEvent = BuildPeerEvent(peer);
        ServerPeerDisconnected?.Invoke(serverPeerEvent);
        PeerDisconnected?.Invoke(peer.playerSlot);
    }

    /// <summary>
    /// Starts the dedicated-server Unity transport.
    /// Value representation: true when the transport socket was successfully bound and listening.
    /// </summary>
    public bool StartServerTransport(ushort port)
    {
        // Any previous server or client state is torn down first, so calling this again rebinds
        // from scratch.
        StopTransport();

        driver = NetworkDriver.Create();
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        unreliablePipeline = driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
        localPlayerId = string.Empty;
        localPlayerToken = string.Empty;
        outgoingServerSequence = 0;
        serverPeers.Clear();
        nextServerPeerId = 0;

        // AnyIpv4 binds every local IPv4 interface at the given port. On a bind or listen failure,
        // the report comes before StopTransport, and isServerTransportActive stays false.
        NetworkEndpoint endpoint = NetworkEndpoint.AnyIpv4.WithPort(port);
        if (driver.Bind(endpoint) < 0)
        {
            ReportTransportFailure($"Failed to bind dedicated server NetworkDriver to port {port}.");
            StopTransport();
            return false;
        }

        if (driver.Listen() < 0)
        {
            ReportTransportFailure("Failed to start listening on dedicated server NetworkDriver.");
            StopTransport();
            return false;
        }

        isServerTransportActive = true;
        return true;
    }

    /// <summary>
    /// Starts a client transport that connects to one dedicated server endpoint.
    /// Value representation: true when the client connection object was created successfully.
    /// </summary>
    public bool StartClientTransport(string host, ushort port, string playerId, string playerToken)
    {
        StopTransport();

        NetworkEndpoint endpoint;
        // The endpoint is parsed before a driver exists, so a bad host leaves the component
        // stopped with no driver.
        if (!NetworkEndpoint.TryParse(host, port, out endpoint))
        {
            ReportTransportFailure($"Invalid server endpoint '{host}:{port}'.");
            return false;
        }

        driver = NetworkDriver.Create();
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        unreliablePipeline = driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
        // The resolved id and token stay fixed for this connection and are reused by
        // SendClientHello and by every outgoing header.
        localPlayerId = ResolveClientPlayerId(playerId);
        localPlayerToken = ResolveClientPlayerToken(playerToken);
        outgoingClientSequence = 0;

        // Connect only starts the attempt. Success here means a handle exists; the Connect event
        // in UpdateClientTransport marks the real connection.
        clientConnection = driver.Connect(endpoint);
        if (!clientConnection.IsCreated)
        {
            ReportTransportFailure($"Failed to create dedicated client connection to '{host}:{port}'.");
            StopTransport();
            return false;
        }

        isClientTransportActive = true;
        return true;
    }

    /// <summary>
    /// Sends one framed transport payload from the dedicated client to the dedicated server.
    /// </summary>
    public void TrySendToServer(NetworkMessageType messageType, NetworkDeliveryType deliveryType, byte[] payload)
    {
        // Sends are not gated on CanSendToServer; TrySendToConnection drops them only when the
        // connection handle is not created.
        TrySendToConnection(
            clientConnection,
            NetworkPlayerSlot.None,
            messageType,
            deliveryType,
            payload);
    }

    /// <summary>
    /// Sends one framed transport payload from the authoritative dedicated server to one approved client player.
    /// </summary>
    public void TrySendToPlayer(
        NetworkPlayerSlot playerSlot,
        NetworkMessageType messageType,
        NetworkDeliveryType deliveryType,
        byte[] payload)
    {
        // Uses the session controller's session id, so a server with no configured id sends
        // nothing here.
        TrySendToSessionPlayer(ResolveOutgoingSessionId(), playerSlot, messageType, deliveryType, payload);
    }

    /// <summary>
    /// Sends one framed transport payload from the dedicated server to every approved client player.
    /// </summary>
    public void TryBroadcastToClients(NetworkMessageType messageType, NetworkDeliveryType deliveryType, byte[] payload)
    {
        string outgoingSessionId = ResolveOutgoingSessionId();
        // With a configured session id, only that session's peers receive the message. Without
        // one, every approved peer in every session does, each stamped with its own session id.
        if (!string.IsNullOrWhiteSpace(outgoingSessionId))
        {
            TryBroadcastToSession(outgoingSessionId, messageType, deliveryType, payload);
            return;
        }

        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.approved)
            {
                continue;
            }

            TrySendToConnection(
                serverPeer.connection,
                serverPeer.playerSlot,
                messageType,
                deliveryType,
                payload,
                serverPeer.sessionId);
        }
    }

    /// <summary>
    /// Sends one framed transport payload from the dedicated server to one approved player slot inside one hosted session.
    /// </summary>
    public void TrySendToSessionPlayer(
        string sessionId,
        NetworkPlayerSlot playerSlot,
        NetworkMessageType messageType,
        NetworkDeliveryType deliveryType,
        byte[] payload)
    {
        ServerPeer approvedPeer;
        if (!TryGetApprovedPeer(sessionId, playerSlot, out approvedPeer))
        {
            return;
        }

        TrySendToConnection(
            approvedPeer.connection,
            playerSlot,
            messageType,
            deliveryType,
            payload,
            sessionId);
    }

    /// <summary>
    /// Sends one framed transport payload from the dedicated server to every approved client player inside one hosted session.
    /// </summary>
    public void TryBroadcastToSession(string sessionId, NetworkMessageType messageType, NetworkDeliveryType deliveryType, byte[] payload)
    {
        // A blank session id sends nothing. Each recipient gets its own framed copy, and each copy
        // advances the shared server sequence.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.approved)
            {
                continue;
            }

            if (!string.Equals(serverPeer.sessionId, sessionId, StringComparison.Ordinal))
            {
                continue;
            }

            TrySendToConnection(
                serverPeer.connection,
                serverPeer.playerSlot,
                messageType,
                deliveryType,
                payload,
                sessionId);
        }
    }

    /// <summary>
    /// Stops both server and client transports and releases the underlying socket objects.
    /// </summary>
    public void StopTransport()
    {
        // Dispose runs only when IsCreated reports true. The rest resets every time, and peers
        // dropped here raise no disconnect events.
        if (driver.IsCreated)
        {
            driver.Dispose();
        }

        serverPeers.Clear();
        nextServerPeerId = 0;
        clientConnection = default;
        reliablePipeline = default;
        unreliablePipeline = default;
        isServerTransportActive = false;
        isClientTransportActive = false;
        isClientConnectedToServer = false;
        isClientApprovedByServer = false;
        outgoingServerSequence = 0;
        outgoingClientSequence = 0;
        localPlayerId = string.Empty;
        localPlayerToken = string.Empty;
    }

    /// <summary>
    /// Resets the active dedicated-server transport so both approved peers must reconnect and re-handshake for a new server session.
    /// </summary>
    public void ResetServerConnectionState()
    {
        // Acts only while a server driver is running. It closes every connection and clears the
        // list, but unlike DisconnectSession it raises no ServerPeerDisconnected or
        // PeerDisconnected events.
        if (!driver.IsCreated || !isServerTransportActive)
        {
            return;
        }

        foreach (ServerPeer serverPeer in serverPeers)
        {
            if (!serverPeer.connection.IsCreated)
            {
                continue;
            }

            serverPeer.connection.Disconnect(driver);
        }

        serverPeers.Clear();
        nextServerPeerId = 0;
        outgoingServerSequence = 0;
    }

    /// <summary>
    /// Disconnects all approved peers belonging to one hosted session while preserving peers from other sessions.
    /// </summary>
    public void DisconnectSession(string sessionId)
    {
        if (!driver.IsCreated || !isServerTransportActive || string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        // Walks backward so RemoveAt does not skip the next entry. Session ids are set only at
        // approval, so each matched peer is approved and is reported to both events before
        // removal.
        for (int peerIndex = serverPeers.Count - 1; peerIndex >= 0; peerIndex--)
        {
            ServerPeer serverPeer = serverPeers[peerIndex];
            if (!string.Equals(serverPeer.sessionId, sessionId, StringComparison.Ordinal))
            {
                continue;
            }

            if (serverPeer.connection.IsCreated)
            {
                serverPeer.connection.Disconnect(driver);
            }

            ServerPeerDisconnected?.Invoke(BuildPeerEvent(serverPeer));
            PeerDisconnected?.Invoke(serverPeer.playerSlot);
            serverPeers.RemoveAt(peerIndex);
        }
    }

    /// <summary>
    /// A class, so a ServerPeer fetched from the list and then changed, as in
    /// TrackApprovedPacketTiming, updates the stored entry.
    /// </summary>
    private sealed class ServerPeer
    {
        public int peerId;

        public NetworkConnection connection;

        public NetworkPlayerSlot playerSlot;

        public string sessionId;

        public string playerId;

        public string playerToken;

        [UsedImplicitly]
        public string buildVersion;

        /// <summary>
        /// Time.realtimeSinceStartup of the last packet that passed the identity check; 0 means
        /// none yet.
        /// </summary>
        public float lastPacketReceivedTime;

        /// <summary>
        /// Gap in milliseconds between the last two timed packets.
        /// </summary>
        public float packetIntervalMilliseconds;

        public bool approved;
    }
}
