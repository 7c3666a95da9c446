/*
 * Carries framed game messages between two peers over Unity Transport through Relay. It acts as
 * host or client depending on which RelaySessionCoordinator event arrives. Starting either role
 * first tears down any previous driver, then creates a Relay-configured NetworkDriver with a
 * reliable-sequenced and an unreliable-sequenced pipeline, and raises RelayTransportStarted.
 * Update pumps the driver each frame and drains connection events: data becomes MessageReceived,
 * and disconnects become PeerDisconnected plus a call to the session controller. Each message is
 * one type byte, a two-byte payload length and the payload, written by TrySendToConnection and
 * read back by DispatchReceivedMessage.
 */
using System;
using Unity.Collections;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using UnityEngine;

public sealed class RelayTransportService : MonoBehaviour
{
    /// <summary>
    /// This is the largest payload the two-byte length prefix can express.
    /// </summary>
    private const int MaxMessagePayloadBytes = 65535;
    /// <summary>
    /// One message-type byte plus a ushort payload length come before every payload.
    /// </summary>
    private const int MessageHeaderBytes = 1 + 2;

    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private RelaySessionCoordinator sessionCoordinator;

    private NetworkDriver driver;
    private NetworkPipeline reliablePipeline;
    private NetworkPipeline unreliablePipeline;
    /// <summary>
    /// Created only in host mode. It can hold default entries after disconnects until the next host
    /// update removes them.
    /// </summary>
    private NativeList<NetworkConnection> hostConnections;
    private NetworkConnection clientConnection;
    private bool isHostTransportActive;
    private bool isClientTransportActive;
    /// <summary>
    /// Set by the client's Connect event, so client sends wait until the connection completes.
    /// </summary>
    private bool isClientPeerConnected;

    public event Action RelayTransportStarted;
    public event Action<NetworkPlayerSlot> PeerConnected;
    public event Action<NetworkPlayerSlot> PeerDisconnected;
    public event Action<NetworkTransportMessage> MessageReceived;
    public event Action<string> RelayTransportFailed;

    /// <summary>
    /// Each property also requires a live driver, so all of them report false after StopTransport
    /// disposes it.
    /// </summary>
    public bool IsTransportActive => driver.IsCreated && (isHostTransportActive || isClientTransportActive);
    public bool IsHostTransportActive => driver.IsCreated && isHostTransportActive;
    public bool IsClientTransportActive => driver.IsCreated && isClientTransportActive;
    public bool CanSendToRemotePeer => driver.IsCreated && (HasConnectedHostPeer() || isClientPeerConnected);

    private void Awake()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Subscribes only if a coordinator was already resolved. A coordinator given later through
    /// SetDependencies is not subscribed until the component is enabled again.
    /// </summary>
    private void OnEnable()
    {
        if (sessionCoordinator == null)
        {
            return;
        }

        sessionCoordinator.HostSessionCreated += HandleHostSessionCreated;
        sessionCoordinator.ClientSessionJoined += HandleClientSessionJoined;
        sessionCoordinator.SessionFailed += HandleSessionFailed;
    }

    private void OnDisable()
    {
        if (sessionCoordinator != null)
        {
            sessionCoordinator.HostSessionCreated -= HandleHostSessionCreated;
            sessionCoordinator.ClientSessionJoined -= HandleClientSessionJoined;
            sessionCoordinator.SessionFailed -= HandleSessionFailed;
        }

        // Disabling also shuts the transport down, so after re-enabling a new session event is
        // needed to start it.
        StopTransport();
    }

    private void OnDestroy()
    {
        StopTransport();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Replaces the references without changing the existing event subscriptions.
    /// </summary>
    public void SetDependencies(NetworkSessionController updatedSessionController, RelaySessionCoordinator updatedSessionCoordinator)
    {
        sessionController = updatedSessionController;
        sessionCoordinator = updatedSessionCoordinator;
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        sessionCoordinator = ComponentResolver.ResolveFromSelfOrParents(this, sessionCoordinator);
    }

    private void Update()
    {
        if (!driver.IsCreated)
        {
            return;
        }

        // Waits for the driver's update job here, so its events are ready to pop below in this
        // same frame.
        driver.ScheduleUpdate().Complete();

        // Host mode is checked first. The start methods call StopTransport before setting a flag,
        // so at most one of the two flags is set.
        if (isHostTransportActive)
        {
            UpdateHostTransport();
            return;
        }

        if (isClientTransportActive)
        {
            UpdateClientTransport();
        }
    }

    public bool TrySendToRemotePeer(NetworkMessageType messageType, NetworkDeliveryType deliveryType, byte[] payload)
    {
        if (!CanSendToRemotePeer)
        {
            return false;
        }

        // A null payload is sent as an empty message with length zero.
        payload ??= Array.Empty<byte>();
        if (payload.Length > MaxMessagePayloadBytes)
        {
            ReportTransportFailure($"Payload too large for transport message: {payload.Length} bytes.");
            return false;
        }

        // The host sends to every live connection, while a client has only its single connection.
        if (isHostTransportActive)
        {
            return TrySendFromHost(messageType, deliveryType, payload);
        }

        return isClientTransportActive && TrySendToConnection(clientConnection, messageType, deliveryType, payload);
    }

    /// <summary>
    /// Can be repeated: the IsCreated checks skip resources that are already disposed, and
    /// resetting the handles and flags makes every property report inactive.
    /// </summary>
    public void StopTransport()
    {
        if (driver.IsCreated)
        {
            driver.Dispose();
        }

        if (hostConnections.IsCreated)
        {
            hostConnections.Dispose();
        }

        clientConnection = default;
        reliablePipeline = default;
        unreliablePipeline = default;
        isHostTransportActive = false;
        isClientTransportActive = false;
        isClientPeerConnected = false;
    }

    private void StartHostTransport(RelayConnectionInfo connectionInfo)
    {
        // Tears down any earlier host or client state, so a second start replaces the driver
        // instead of keeping two.
        StopTransport();

        var relayServerData = connectionInfo.ServerData;
        var networkSettings = new NetworkSettings();
        networkSettings.WithRelayParameters(ref relayServerData);

        driver = NetworkDriver.Create(networkSettings);
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        unreliablePipeline = driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
        // Persistent allocation, because the list lives across frames until StopTransport disposes
        // it. The initial capacity is 2.
        hostConnections = new NativeList<NetworkConnection>(2, Allocator.Persistent);

        // A Bind or Listen failure disposes everything again and leaves isHostTransportActive
        // false, so Update does nothing more.
        if (driver.Bind(NetworkEndpoint.AnyIpv4) < 0)
        {
            ReportTransportFailure("Failed to bind Relay host NetworkDriver.");
            StopTransport();
            return;
        }

        if (driver.Listen() < 0)
        {
            ReportTransportFailure("Failed to start listening on Relay host NetworkDriver.");
            StopTransport();
            return;
        }

        isHostTransportActive = true;
        RelayTransportStarted?.Invoke();
    }

    private void StartClientTransport(RelayConnectionInfo connectionInfo)
    {
        StopTransport();

        var relayServerData = connectionInfo.ServerData;
        var networkSettings = new NetworkSettings();
        networkSettings.WithRelayParameters(ref relayServerData);

        driver = NetworkDriver.Create(networkSettings);
        reliablePipeline = driver.CreatePipeline(typeof(ReliableSequencedPipelineStage));
        unreliablePipeline = driver.CreatePipeline(typeof(UnreliableSequencedPipelineStage));
        // Connect returns at once, and completion arrives later as a Connect event in
        // UpdateClientTransport. Until then CanSendToRemotePeer is false.
        clientConnection = driver.Connect();
        isClientTransportActive = true;
        RelayTransportStarted?.Invoke();
    }

    private void UpdateHostTransport()
    {
        // Removes connections cleared by an earlier Disconnect. Swap-back moves the last entry
        // into the gap, so the index steps back to check it. With [A, default, B], index 1 becomes
        // B and is checked again.
        for (var i = 0; i < hostConnections.Length; i++)
        {
            var connection = hostConnections[i];
            if (!connection.IsCreated)
            {
                hostConnections.RemoveAtSwapBack(i);
                i--;
            }
        }

        NetworkConnection acceptedConnection;
        // The host always labels its remote peer Top, and the client labels the host Bottom.
        while ((acceptedConnection = driver.Accept()) != default)
        {
            hostConnections.Add(acceptedConnection);
            PeerConnected?.Invoke(NetworkPlayerSlot.Top);
        }

        for (var connectionIndex = 0; connectionIndex < hostConnections.Length; connectionIndex++)
        {
            var connection = hostConnections[connectionIndex];
            NetworkPipeline eventPipeline;
            NetworkEvent.Type eventType;
            while ((eventType = driver.PopEventForConnection(connection, out var eventReader, out eventPipeline)) != NetworkEvent.Type.Empty)
            {
                switch (eventType)
                {
                    case NetworkEvent.Type.Connect:
                        // If the driver also reports a Connect event for an accepted connection,
                        // PeerConnected is raised again.
                        PeerConnected?.Invoke(NetworkPlayerSlot.Top);
                        break;
                    case NetworkEvent.Type.Data:
                        DispatchReceivedMessage(
                            NetworkPlayerSlot.Top,
                            ResolveDeliveryType(eventPipeline),
                            ref eventReader);
                        break;
                    case NetworkEvent.Type.Disconnect:
                        // The slot is set to default instead of being removed, so the loop index
                        // stays valid. The cleanup at the top of the next host update removes it.
                        hostConnections[connectionIndex] = default;
                        PeerDisconnected?.Invoke(NetworkPlayerSlot.Top);
                        sessionController.MarkDisconnected();
                        break;
                }
            }
        }
    }

    private void UpdateClientTransport()
    {
        if (!clientConnection.IsCreated)
        {
            return;
        }

        NetworkPipeline eventPipeline;
        NetworkEvent.Type eventType;
        while ((eventType = clientConnection.PopEvent(driver, out var eventReader, out eventPipeline)) != NetworkEvent.Type.Empty)
        {
            switch (eventType)
            {
                case NetworkEvent.Type.Connect:
                    isClientPeerConnected = true;
                    PeerConnected?.Invoke(NetworkPlayerSlot.Bottom);
                    break;
                case NetworkEvent.Type.Data:
                    DispatchReceivedMessage(
                        NetworkPlayerSlot.Bottom,
                        ResolveDeliveryType(eventPipeline),
                        ref eventReader);
                    break;
                case NetworkEvent.Type.Disconnect:
                    // A disconnect before any Connect event means the Relay connection never
                    // completed, and that is reported as a failure.
                    if (!isClientPeerConnected)
                    {
                        ReportTransportFailure("Relay client disconnected before transport connection completed.");
                    }

                    isClientPeerConnected = false;
                    // Clearing the connection makes later client updates return early and sends
                    // fail, while isClientTransportActive stays true until StopTransport.
                    clientConnection = default;
                    PeerDisconnected?.Invoke(NetworkPlayerSlot.Bottom);
                    sessionController.MarkDisconnected();
                    break;
            }
        }
    }

    private bool TrySendFromHost(NetworkMessageType messageType, NetworkDeliveryType deliveryType, byte[] payload)
    {
        // Returns true if at least one connection took the message. A failure on one connection is
        // reported but does not stop sends to the others.
        var sentAnyPacket = false;
        foreach (var connection in hostConnections)
        {
            if (!connection.IsCreated)
            {
                continue;
            }

            sentAnyPacket |= TrySendToConnection(connection, messageType, deliveryType, payload);
        }

        return sentAnyPacket;
    }

    private bool TrySendToConnection(
        NetworkConnection connection,
        NetworkMessageType messageType,
        NetworkDeliveryType deliveryType,
        byte[] payload)
    {
        if (!connection.IsCreated)
        {
            return false;
        }

        // Any delivery type other than Reliable goes through the unreliable-sequenced pipeline.
        var pipeline = deliveryType == NetworkDeliveryType.Reliable ? reliablePipeline : unreliablePipeline;
        // A 10-byte payload reserves 13 bytes: one type byte, two length bytes and the payload.
        var totalPayloadBytes = MessageHeaderBytes + payload.Length;
        if (driver.BeginSend(pipeline, connection, out var writer, totalPayloadBytes) < 0)
        {
            ReportTransportFailure($"Failed to begin send for {messageType}.");
            return false;
        }

        writer.WriteByte((byte)messageType);
        // The cast cannot truncate, because TrySendToRemotePeer rejects payloads over 65535 bytes.
        writer.WriteUShort((ushort)payload.Length);
        if (payload.Length > 0)
        {
            writer.WriteBytes(payload);
        }

        if (driver.EndSend(writer) < 0)
        {
            ReportTransportFailure($"Failed to end send for {messageType}.");
            return false;
        }

        return true;
    }

    private void DispatchReceivedMessage(
        NetworkPlayerSlot senderPlayerSlot,
        NetworkDeliveryType deliveryType,
        ref DataStreamReader reader)
    {
        // Reads in the same order TrySendToConnection writes: type byte, ushort length, then
        // exactly that many payload bytes.
        var messageType = (NetworkMessageType)reader.ReadByte();
        var payloadLength = reader.ReadUShort();
        var payload = payloadLength > 0 ? new byte[payloadLength] : Array.Empty<byte>();
        if (payloadLength > 0)
        {
            reader.ReadBytes(payload);
        }

        MessageReceived?.Invoke(new NetworkTransportMessage(messageType, deliveryType, senderPlayerSlot, payload));
    }

    private NetworkDeliveryType ResolveDeliveryType(NetworkPipeline pipeline)
    {
        // Anything not on the reliable pipeline is labelled unreliable-sequenced, which is the
        // only other pipeline created.
        return pipeline == reliablePipeline ? NetworkDeliveryType.Reliable : NetworkDeliveryType.UnreliableSequenced;
    }

    private void HandleHostSessionCreated(RelayConnectionInfo connectionInfo)
    {
        StartHostTransport(connectionInfo);
    }

    private void HandleClientSessionJoined(RelayConnectionInfo connectionInfo)
    {
        StartClientTransport(connectionInfo);
    }

    private void HandleSessionFailed(string message)
    {
        ReportTransportFailure(message);
    }

    /// <summary>
    /// The null-conditional call lets a failure still be logged and raised when no session
    /// controller has been resolved.
    /// </summary>
    private void ReportTransportFailure(string message)
    {
        Debug.LogError($"Relay transport failed: {message}");
        sessionController?.MarkFailed();
        RelayTransportFailed?.Invoke(message);
    }

    /// <summary>
    /// True when any stored connection is non-default. Entries cleared on Disconnect do not count.
    /// </summary>
    private bool HasConnectedHostPeer()
    {
        if (!hostConnections.IsCreated)
        {
            return false;
        }

        foreach (var connection in hostConnections)
        {
            if (connection.IsCreated)
            {
                return true;
            }
        }

        return false;
    }
}
