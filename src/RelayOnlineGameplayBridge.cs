/*
 * Connects the relay transport to the local simulation loop. On the authority, or in Local mode,
 * the loop processes ticks. On the authority, input samples from the peer are fed into the loop at
 * the current tick, and in Relay mode each stored snapshot is sent to the remote peer. A
 * client-only side instead applies received snapshots and moves its clock just past them. The
 * authority mode is reapplied on Awake, on OnEnable and whenever the session config or state
 * changes.
 */
using UnityEngine;

public sealed class RelayOnlineGameplayBridge : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private RelayTransportService relayTransportService;
    [SerializeField] private NetworkLocalLoop localLoop;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private NetworkSnapshotApplyDriver snapshotApplyDriver;

    private void Awake()
    {
        ResolveReferences();
        RefreshAuthorityMode();
    }

    private void OnEnable()
    {
        RefreshAuthorityMode();

        if (sessionController != null)
        {
            sessionController.SessionConfigChanged += HandleSessionConfigChanged;
            sessionController.SessionStateChanged += HandleSessionStateChanged;
        }

        if (relayTransportService != null)
        {
            relayTransportService.MessageReceived += HandleTransportMessageReceived;
        }

        if (localLoop != null)
        {
            localLoop.SnapshotStored += HandleSnapshotStored;
        }
    }

    private void OnDisable()
    {
        if (sessionController != null)
        {
            sessionController.SessionConfigChanged -= HandleSessionConfigChanged;
            sessionController.SessionStateChanged -= HandleSessionStateChanged;
        }

        if (relayTransportService != null)
        {
            relayTransportService.MessageReceived -= HandleTransportMessageReceived;
        }

        if (localLoop != null)
        {
            localLoop.SnapshotStored -= HandleSnapshotStored;
        }
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    public void SetDependencies(
        NetworkSessionController updatedSessionController,
        RelayTransportService updatedRelayTransportService,
        NetworkLocalLoop updatedLocalLoop,
        NetworkSimulationClock updatedSimulationClock,
        NetworkSnapshotApplyDriver updatedSnapshotApplyDriver)
    {
        sessionController = updatedSessionController;
        relayTransportService = updatedRelayTransportService;
        localLoop = updatedLocalLoop;
        simulationClock = updatedSimulationClock;
        snapshotApplyDriver = updatedSnapshotApplyDriver;
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        relayTransportService = ComponentResolver.ResolveFromSelfOrParents(this, relayTransportService);
        localLoop = ComponentResolver.ResolveFromSelfOrParents(this, localLoop);
        simulationClock = ComponentResolver.ResolveFromSelfOrParents(this, simulationClock);
        snapshotApplyDriver = ComponentResolver.ResolveFromSelfOrParents(this, snapshotApplyDriver);
    }

    /// <summary>
    /// Needs the controller, the loop and the clock, and does nothing if any is missing. Clients
    /// keep the clock running but do not process ticks themselves.
    /// </summary>
    private void RefreshAuthorityMode()
    {
        if (sessionController == null || localLoop == null || simulationClock == null)
        {
            return;
        }

        bool shouldProcessTicks =
            sessionController.NetworkMode == NetworkMode.Local ||
            sessionController.IsAuthority;

        localLoop.SetTickProcessingEnabled(shouldProcessTicks);
        ConfigureInputLatencyBudget();

        simulationClock.SetAutomaticRun(true);
    }

    private void HandleTransportMessageReceived(NetworkTransportMessage message)
    {
        if (sessionController == null || relayTransportService == null)
        {
            return;
        }

        switch (message.MessageType)
        {
            case NetworkMessageType.InputSample:
                // Input samples are only accepted by the authority; clients drop them.
                if (!sessionController.IsAuthority)
                {
                    return;
                }

                NetworkInputSample inputSample = NetworkInputBuilder.ReadPacket(
                    NetworkProtocolSerializer.DeserializeInputPacket(message.Payload));
                // The slot comes from the transport's sender, whatever the packet contents say.
                inputSample.playerSlot = message.SenderPlayerSlot;
                // Without a clock the sample is dropped, since there is no tick to file it under.
                if (simulationClock != null)
                {
                    // The packet carries no tick: the sample is stamped with the tick it is filed
                    // under, as ServerHost does, since the simulation files samples by their tick.
                    inputSample.tick = simulationClock.CurrentTick;
                    localLoop?.SubmitInputSample(inputSample, simulationClock.CurrentTick);
                }
                break;
            case NetworkMessageType.Snapshot:
                if (!sessionController.IsClientOnly || snapshotApplyDriver == null)
                {
                    return;
                }

                NetworkSnapshot remoteSnapshot = NetworkProtocolSerializer.DeserializeSnapshot(message.Payload);
                if (simulationClock != null)
                {
                    // The clock is set to the tick after the snapshot before the snapshot is
                    // applied; snapshot tick 200 gives 201, and 65535 wraps to 0.
                    simulationClock.SetCurrentTick((ushort)(remoteSnapshot.tick + 1));
                }

                snapshotApplyDriver.ApplySnapshot(remoteSnapshot);
                break;
        }
    }

    private void HandleSnapshotStored(NetworkSnapshot snapshot)
    {
        if (sessionController == null || relayTransportService == null)
        {
            return;
        }

        // Local mode stores snapshots too, but only a Relay authority sends them.
        if (sessionController.NetworkMode != NetworkMode.Relay || !sessionController.IsAuthority)
        {
            return;
        }

        byte[] payload = NetworkProtocolSerializer.SerializeSnapshot(snapshot);
        // The send result is not checked, so a failed send is simply skipped.
        relayTransportService.TrySendToRemotePeer(
            NetworkMessageType.Snapshot,
            NetworkDeliveryType.UnreliableSequenced,
            payload);
    }

    private void HandleSessionConfigChanged(NetworkSessionConfig config)
    {
        // The new config itself is not used; only the resulting mode matters.
        RefreshAuthorityMode();
    }

    private void HandleSessionStateChanged(NetworkSessionState state)
    {
        RefreshAuthorityMode();
    }

    private void ConfigureInputLatencyBudget()
    {
        if (localLoop == null)
        {
            return;
        }

        // Both players get zero ticks of input delay, whatever the mode.
        localLoop.SetInputLatencyTicks(bottomTicks: 0, topTicks: 0);
    }
}
