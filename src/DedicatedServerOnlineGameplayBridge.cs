/*
 * Connects a Unity networking session's transport, local simulation loop and simulation clock, and
 * decides whether the local loop runs its own ticks. Input messages reaching an authority go
 * either to the server host, when it drives ticks, or into the local loop. Snapshots reaching a
 * client-only peer move the clock forward and are then applied. An authority sends snapshots out
 * either when the local loop stores one (dedicated-server mode) or after every processed tick, per
 * host session, followed by throttled connectivity reports. Subscriptions are paired between
 * OnEnable and OnDisable, and the mode is re-evaluated whenever the session config or state
 * changes.
 */
using UnityEngine;

public sealed class DedicatedServerOnlineGameplayBridge : MonoBehaviour
{
    /// <summary>
    /// Minimum real-time gap between connectivity broadcasts, which caps them at four per second
    /// however fast ticks run.
    /// </summary>
    private const float ConnectivityBroadcastIntervalSeconds = 0.25f;

    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private DirectTransportService directTransportService;
    [SerializeField] private NetworkLocalLoop localLoop;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private NetworkSnapshotApplyDriver snapshotApplyDriver;
    [SerializeField] private ServerHost serverHost;
    /// <summary>
    /// Real-time deadline for the next connectivity broadcast; it starts at zero, so the first
    /// eligible tick sends one.
    /// </summary>
    private float nextConnectivityBroadcastTime;

    private void Awake()
    {
        // References are resolved first because RefreshAuthorityMode returns early when the
        // session controller, loop or clock is null.
        ResolveReferences();
        RefreshAuthorityMode();
    }

    private void OnValidate()
    {
        // Unity also calls this in the editor when inspector values change, so empty fields get
        // filled there too.
        ResolveReferences();
    }

    private void OnEnable()
    {
        RefreshAuthorityMode();

        // Only references that are non-null at enable time are subscribed.
        if (sessionController != null)
        {
            sessionController.SessionConfigChanged += HandleSessionConfigChanged;
            sessionController.SessionStateChanged += HandleSessionStateChanged;
        }

        if (directTransportService != null)
        {
            directTransportService.MessageReceived += HandleTransportMessageReceived;
        }

        if (localLoop != null)
        {
            localLoop.SnapshotStored += HandleSnapshotStored;
        }

        if (simulationClock != null)
        {
            simulationClock.TickProcessed += HandleSimulationTickProcessed;
        }
    }

    private void OnDisable()
    {
        if (sessionController != null)
        {
            sessionController.SessionConfigChanged -= HandleSessionConfigChanged;
            sessionController.SessionStateChanged -= HandleSessionStateChanged;
        }

        if (directTransportService != null)
        {
            directTransportService.MessageReceived -= HandleTransportMessageReceived;
        }

        if (localLoop != null)
        {
            localLoop.SnapshotStored -= HandleSnapshotStored;
        }

        if (simulationClock != null)
        {
            simulationClock.TickProcessed -= HandleSimulationTickProcessed;
        }
    }

    private void RefreshAuthorityMode()
    {
        if (sessionController == null || localLoop == null || simulationClock == null) return;

        // For example, an authority whose host drives ticks gets false, so only the host advances
        // gameplay, and a client-only peer gets false because its state comes from snapshots.
        bool enableTickProcessing =
            sessionController.NetworkMode == NetworkMode.Local ||
            (sessionController.IsAuthority && (serverHost == null || !serverHost.IsDrivingSimulationTicks));
        localLoop.SetTickProcessingEnabled(enableTickProcessing);
        // The clock runs automatically in every mode; only the loop's tick processing changes.
        simulationClock.SetAutomaticRun(true);
    }

    private void HandleTransportMessageReceived(NetworkTransportMessage message)
    {
        if (sessionController == null || directTransportService == null)
        {
            return;
        }

        switch (message.MessageType)
        {
            case NetworkMessageType.InputSample:
            {
                if (!sessionController.IsAuthority)
                {
                    return;
                }

                if (serverHost != null && serverHost.IsDrivingSimulationTicks)
                {
                    // The host receives the raw message stamped with the current tick, or tick 0
                    // when no clock is present.
                    serverHost.RouteInputMessage(message, simulationClock != null ? simulationClock.CurrentTick : (ushort)0);
                    return;
                }

                NetworkInputSample inputSample = NetworkInputBuilder.ReadPacket(
                    NetworkProtocolSerializer.DeserializeInputPacket(message.Payload));
                // The slot is taken from the connection that delivered the message, overwriting
                // whatever the packet decoded to.
                inputSample.playerSlot = message.SenderPlayerSlot;
                // Without a clock there is no tick to stamp the input, so it is dropped.
                if (simulationClock != null)
                {
                    localLoop?.SubmitInputSample(inputSample, simulationClock.CurrentTick);
                }
                break;
            }

            case NetworkMessageType.Snapshot:
            {
                // Hosts and authorities ignore incoming snapshots; only pure clients apply them.
                if (!sessionController.IsClientOnly || snapshotApplyDriver == null)
                {
                    return;
                }

                NetworkSnapshot snapshot = NetworkProtocolSerializer.DeserializeSnapshot(message.Payload);
                if (simulationClock != null)
                {
                    // The clock is set one tick past the snapshot, so tick 100 sets it to 101; the
                    // ushort cast wraps 65535 to 0.
                    simulationClock.SetCurrentTick((ushort)(snapshot.tick + 1));
                }

                snapshotApplyDriver.ApplySnapshot(snapshot);
                break;
            }
        }
    }

    private void HandleSnapshotStored(NetworkSnapshot snapshot)
    {
        if (sessionController == null || directTransportService == null)
        {
            return;
        }

        // Only a dedicated-server authority forwards loop snapshots, and it sends each one to all
        // clients.
        if (sessionController.NetworkMode != NetworkMode.DedicatedServer || !sessionController.IsAuthority)
        {
            return;
        }

        // While the host drives ticks, HandleSimulationTickProcessed sends per-session snapshots
        // instead, so the same state is not sent twice.
        if (serverHost != null && serverHost.IsDrivingSimulationTicks)
        {
            return;
        }

        byte[] payload = NetworkProtocolSerializer.SerializeSnapshot(snapshot);
        directTransportService.TryBroadcastToClients(
            NetworkMessageType.Snapshot,
            NetworkDeliveryType.UnreliableSequenced,
            payload);
    }

    private void HandleSimulationTickProcessed(ushort tick)
    {
        if (sessionController == null || directTransportService == null || serverHost == null || !serverHost.IsDrivingSimulationTicks)
        {
            return;
        }

        foreach (string sessionId in serverHost.ActiveSessionIds)
        {
            // A session whose snapshot cannot be built is skipped without stopping the others.
            if (!serverHost.TryBuildSessionSnapshot(sessionId, tick, out NetworkSnapshot authoritySnapshot))
            {
                continue;
            }

            byte[] payload = NetworkProtocolSerializer.SerializeSnapshot(authoritySnapshot);
            directTransportService.TryBroadcastToSession(
                sessionId,
                NetworkMessageType.Snapshot,
                NetworkDeliveryType.UnreliableSequenced,
                payload);
        }

        // This runs after the snapshots on every tick, but BroadcastConnectivitySnapshots
        // throttles itself by real time.
        BroadcastConnectivitySnapshots();
    }

    private void HandleSessionConfigChanged(NetworkSessionConfig config)
    {
        RefreshAuthorityMode();
    }

    private void HandleSessionStateChanged(NetworkSessionState state)
    {
        RefreshAuthorityMode();
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        directTransportService = ComponentResolver.ResolveFromSelfOrParents(this, directTransportService);
        localLoop = ComponentResolver.ResolveFromSelfOrParents(this, localLoop);
        simulationClock = ComponentResolver.ResolveFromSelfOrParents(this, simulationClock);
        snapshotApplyDriver = ComponentResolver.ResolveFromSelfOrParents(this, snapshotApplyDriver);
        serverHost = ComponentResolver.ResolveFromSelfOrParents(this, serverHost);
    }

    private void BroadcastConnectivitySnapshots()
    {
        // realtimeSinceStartup ignores time scale, so the interval holds even when gameplay time
        // is slowed or paused.
        if (Time.realtimeSinceStartup < nextConnectivityBroadcastTime)
        {
            return;
        }

        nextConnectivityBroadcastTime = Time.realtimeSinceStartup + ConnectivityBroadcastIntervalSeconds;
        // serverHost is non-null here because the only caller already returned when it was
        // missing.
        foreach (string sessionId in serverHost.ActiveSessionIds)
        {
            // Each session hears the observed packet interval, in milliseconds, for both of its
            // player slots.
            NetworkConnectivitySnapshot connectivitySnapshot = new NetworkConnectivitySnapshot(
                directTransportService.GetObservedPacketIntervalMilliseconds(sessionId, NetworkPlayerSlot.Bottom),
                directTransportService.GetObservedPacketIntervalMilliseconds(sessionId, NetworkPlayerSlot.Top));
            directTransportService.TryBroadcastToSession(
                sessionId,
                NetworkMessageType.Connectivity,
                NetworkDeliveryType.UnreliableSequenced,
                NetworkProtocolSerializer.SerializeConnectivitySnapshot(connectivitySnapshot));
        }
    }
}
