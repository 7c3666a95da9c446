/*
 * Runs the online side of a two-player relay match by linking the relay transport, the session
 * controller, the simulation clock and the match manager. The authority (host) starts a match by
 * configuring its own manager, working out a ready tick and sending slot, config and start
 * messages to the peer. A client-only side applies those messages as they arrive. A disconnect
 * from either side, or a local leave, tears down the relay session. The onlineMatchStarted flag is
 * shared between the start and teardown paths and keeps the host from starting twice.
 */
using System.Threading.Tasks;
using UnityEngine;

public sealed class RelayOnlineSessionBridge : MonoBehaviour
{
    /// <summary>
    /// Converted to ticks with the clock's tick rate in StartHostOnlineMatch; at 60 ticks per
    /// second this gives 600 ticks.
    /// </summary>
    private const float OnlineMatchStartCountdownSeconds = 10f;

    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private RelayBootstrapService relayBootstrapService;
    [SerializeField] private RelayTransportService relayTransportService;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private IxleTorManager ixleTorManager;
    /// <summary>
    /// Only set from the inspector, because neither ResolveReferences nor SetDependencies assigns
    /// it, so ReturnToHome is skipped when it is left empty.
    /// </summary>
    [SerializeField] private MatchFlowCoordinator duelMatchFlowCoordinator;

    /// <summary>
    /// Set once a start is sent or received, and cleared on a local leave or a remote disconnect;
    /// CanHostStartMatch and StartHostOnlineMatch refuse to start while it is true.
    /// </summary>
    private bool onlineMatchStarted;

    /// <summary>
    /// Raised only on the authority when the Top slot connects, which tells the host UI that a
    /// match can now be started.
    /// </summary>
    public event System.Action RemotePeerConnected;

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    private void OnEnable()
    {
        if (relayTransportService != null)
        {
            relayTransportService.PeerConnected += HandlePeerConnected;
            relayTransportService.PeerDisconnected += HandlePeerDisconnected;
            relayTransportService.MessageReceived += HandleMessageReceived;
        }

        if (ixleTorManager != null)
        {
            ixleTorManager.MatchEnded += HandleMatchEnded;
        }
    }

    private void OnDisable()
    {
        if (relayTransportService != null)
        {
            relayTransportService.PeerConnected -= HandlePeerConnected;
            relayTransportService.PeerDisconnected -= HandlePeerDisconnected;
            relayTransportService.MessageReceived -= HandleMessageReceived;
        }

        if (ixleTorManager != null)
        {
            ixleTorManager.MatchEnded -= HandleMatchEnded;
        }
    }

    /// <summary>
    /// Replaces five references directly. OnEnable subscribes to the transport and the manager, so
    /// calling this before the component is enabled lets those subscriptions attach to the supplied
    /// instances.
    /// </summary>
    public void SetDependencies(
        NetworkSessionController updatedSessionController,
        RelayBootstrapService updatedRelayBootstrapService,
        RelayTransportService updatedRelayTransportService,
        NetworkSimulationClock updatedSimulationClock,
        IxleTorManager updatedIxleTorManager)
    {
        sessionController = updatedSessionController;
        relayBootstrapService = updatedRelayBootstrapService;
        relayTransportService = updatedRelayTransportService;
        simulationClock = updatedSimulationClock;
        ixleTorManager = updatedIxleTorManager;
    }

    /// <summary>
    /// Runs on Awake and, in the editor, on OnValidate; each reference is passed with its current
    /// value to ComponentResolver, and the flow coordinator is not included.
    /// </summary>
    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        relayBootstrapService = ComponentResolver.ResolveFromSelfOrParents(this, relayBootstrapService);
        relayTransportService = ComponentResolver.ResolveFromSelfOrParents(this, relayTransportService);
        simulationClock = ComponentResolver.ResolveFromSelfOrParents(this, simulationClock);
        ixleTorManager = ComponentResolver.ResolveFromSelfOrParents(this, ixleTorManager);
    }

    /// <summary>
    /// The Disconnect message, with an empty payload, is sent before StopTransport so it goes out
    /// while the transport still runs. The relay leave task is started without being awaited, so
    /// the session is marked disconnected and the home screen is shown right away.
    /// </summary>
    public void LeaveOnlineMatch()
    {
        sessionController?.MarkDisconnecting();
        relayTransportService?.TrySendToRemotePeer(NetworkMessageType.Disconnect, NetworkDeliveryType.Reliable, System.Array.Empty<byte>());
        relayTransportService?.StopTransport();

        LeaveRelaySessionAsync();

        sessionController?.MarkDisconnected();
        duelMatchFlowCoordinator?.ReturnToHome();
        onlineMatchStarted = false;
    }

    /// <summary>
    /// True only on the authority, before any match has started, and once the transport reports
    /// that it can send to the remote peer.
    /// </summary>
    public bool CanHostStartMatch =>
        !onlineMatchStarted &&
        sessionController != null &&
        sessionController.IsAuthority &&
        relayTransportService != null &&
        relayTransportService.CanSendToRemotePeer;

    public void ConfirmHostStartMatch()
    {
        if (!CanHostStartMatch)
        {
            return;
        }

        StartHostOnlineMatch();
    }

    private void HandlePeerConnected(NetworkPlayerSlot playerSlot)
    {
        if (!sessionController || !sessionController.IsAuthority || playerSlot != NetworkPlayerSlot.Top)
        {
            return;
        }

        RemotePeerConnected?.Invoke();
    }

    private void HandlePeerDisconnected(NetworkPlayerSlot playerSlot)
    {
        if (sessionController == null)
        {
            return;
        }

        // Each side watches the other side's slot: the authority reacts when Top leaves, and a
        // client reacts when Bottom leaves.
        var expectedSlot = sessionController.IsAuthority ? NetworkPlayerSlot.Top : NetworkPlayerSlot.Bottom;
        if (playerSlot != expectedSlot)
        {
            return;
        }

        HandleRemoteDisconnect();
    }

    private void HandleMessageReceived(NetworkTransportMessage message)
    {
        // Message types not listed here are ignored.
        switch (message.MessageType)
        {
            case NetworkMessageType.AssignPlayerSlot:
                HandleAssignPlayerSlot(message.Payload);
                break;

            case NetworkMessageType.MatchConfig:
                HandleMatchConfig(message.Payload);
                break;

            case NetworkMessageType.StartMatch:
                HandleStartMatch(message.Payload);
                break;

            case NetworkMessageType.GameOver:
                HandleGameOver(message.Payload);
                break;

            case NetworkMessageType.Disconnect:
                HandleRemoteDisconnect();
                break;
        }
    }

    private void HandleAssignPlayerSlot(byte[] payload)
    {
        // Only a pure client applies slot, config and game-over data sent by the host; the
        // authority returns early, so it never overwrites its own state.
        if (!sessionController || !sessionController.IsClientOnly)
        {
            return;
        }

        var assignedSlot = NetworkProtocolSerializer.DeserializePlayerSlot(payload);
        sessionController.UpdateLocalPlayerSlot(assignedSlot);
    }

    private void HandleMatchConfig(byte[] payload)
    {
        if (!sessionController || !sessionController.IsClientOnly)
        {
            return;
        }

        var descriptor = NetworkProtocolSerializer.DeserializeMatchDescriptor(payload);
        sessionController.UpdateMatchConfig(descriptor);
        // The descriptor is stored on the session first and then pushed to the manager, so both
        // hold the host's player mode and game type before StartMatch arrives.
        ixleTorManager?.ApplyMatchConfiguration(descriptor.playerMode, descriptor.gameType);
    }

    private void HandleStartMatch(byte[] payload)
    {
        var (startTick, readyAtTick) = NetworkProtocolSerializer.DeserializeStartMatch(payload);
        // The clock only moves forward: a start tick of 500 against a current tick of 480 sets the
        // clock to 500, while a current tick of 520 is left unchanged.
        if (simulationClock && simulationClock.CurrentTick < startTick)
        {
            simulationClock.SetCurrentTick(startTick);
        }

        sessionController?.MarkInMatch();
        // The host already started its own manager in StartHostOnlineMatch, so only a client
        // starts it here, using the host's ready tick.
        if (sessionController && sessionController.IsClientOnly)
        {
            ixleTorManager?.StartRemoteOnlineMatch(readyAtTick);
        }

        // Set on both roles, which keeps CanHostStartMatch false for the rest of the match.
        onlineMatchStarted = true;
    }

    private void HandleGameOver(byte[] payload)
    {
        if (!sessionController || !sessionController.IsClientOnly)
        {
            return;
        }

        var winningFaction = NetworkProtocolSerializer.DeserializeWinningFaction(payload);
        ixleTorManager?.ApplyRemoteGameOver(winningFaction);
    }

    private void HandleRemoteDisconnect()
    {
        // Reached from a Disconnect message or from the remote slot's disconnect event. Unlike
        // LeaveOnlineMatch, it sends nothing, does not stop the transport and does not return
        // home; it ends the game through the manager instead.
        LeaveRelaySessionAsync();
        sessionController?.MarkDisconnected();
        ixleTorManager?.ApplyRemoteDisconnectGameOver();
        onlineMatchStarted = false;
    }

    private void StartHostOnlineMatch()
    {
        if (onlineMatchStarted || sessionController == null || !sessionController.IsAuthority)
        {
            return;
        }

        sessionController.MarkInMatch();
        // The host applies its own session config locally before telling the peer, so both sides
        // start from the same mode and game type.
        ixleTorManager?.ApplyMatchConfiguration(sessionController.SessionConfig.playerMode, sessionController.SessionConfig.gameType);

        // Without a clock, the current tick is 0 and a tick rate of 60 is assumed.
        var currentTick = simulationClock != null ? simulationClock.CurrentTick : (ushort)0;
        var countdownTicks = (ushort)Mathf.RoundToInt(OnlineMatchStartCountdownSeconds * (simulationClock != null ? simulationClock.TickRate : 60));
        // Ushort arithmetic wraps around: with 600 countdown ticks and a current tick of 65300,
        // the ready tick is 65900 - 65536 = 364.
        var readyAtTick = (ushort)(currentTick + countdownTicks);
        ixleTorManager?.StartRemoteOnlineMatch(readyAtTick);

        // Slot, config and start go out in that order with reliable delivery, so a client that
        // receives them in order already holds its slot and config when it handles StartMatch.
        SendAssignPlayerSlot(NetworkPlayerSlot.Top);
        SendMatchConfig();
        relayTransportService?.TrySendToRemotePeer(
            NetworkMessageType.StartMatch,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeStartMatch(currentTick, readyAtTick));

        onlineMatchStarted = true;
    }

    private void HandleMatchEnded(BrickFaction winningFaction)
    {
        // Only the authority reports the result, so a client's own MatchEnded event is not sent
        // back to the host.
        if (sessionController == null || !sessionController.IsAuthority)
        {
            return;
        }

        relayTransportService?.TrySendToRemotePeer(
            NetworkMessageType.GameOver,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeWinningFaction(winningFaction));
    }

    private void SendAssignPlayerSlot(NetworkPlayerSlot assignedSlot)
    {
        relayTransportService?.TrySendToRemotePeer(
            NetworkMessageType.AssignPlayerSlot,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializePlayerSlot(assignedSlot));
    }

    private void SendMatchConfig()
    {
        if (!sessionController || !relayTransportService)
        {
            return;
        }

        // Describes a full two-player lobby that carries both slots' identities and visuals. The
        // game type comes from the manager when one is present, and otherwise from the session
        // config.
        var descriptor = new NetworkMatchDescriptor
        {
            matchId = sessionController.SessionConfig.sessionId,
            playerMode = PlayerMode.OnlinePvP,
            gameType = ixleTorManager ? ixleTorManager.GameType : sessionController.SessionConfig.gameType,
            sessionState = NetworkSessionState.Lobby,
            connectedPlayers = 2,
            maxPlayers = 2,
            bottomPlayerIdentity = sessionController.SessionConfig.BottomPlayerIdentity,
            topPlayerIdentity = sessionController.SessionConfig.TopPlayerIdentity,
            bottomWardenVisuals = sessionController.SessionConfig.GetWardenVisuals(NetworkPlayerSlot.Bottom),
            topWardenVisuals = sessionController.SessionConfig.GetWardenVisuals(NetworkPlayerSlot.Top),
            bottomBrickVisuals = sessionController.SessionConfig.GetBrickVisuals(NetworkPlayerSlot.Bottom),
            topBrickVisuals = sessionController.SessionConfig.GetBrickVisuals(NetworkPlayerSlot.Top),
            bottomBreakerVisuals = sessionController.SessionConfig.GetBreakerVisuals(NetworkPlayerSlot.Bottom),
            topBreakerVisuals = sessionController.SessionConfig.GetBreakerVisuals(NetworkPlayerSlot.Top),
            bottomFalloutVisuals = sessionController.SessionConfig.GetFalloutVisuals(NetworkPlayerSlot.Bottom),
            topFalloutVisuals = sessionController.SessionConfig.GetFalloutVisuals(NetworkPlayerSlot.Top),
            bottomFieldVisuals = sessionController.SessionConfig.GetFieldVisuals(NetworkPlayerSlot.Bottom),
            topFieldVisuals = sessionController.SessionConfig.GetFieldVisuals(NetworkPlayerSlot.Top)
        };

        relayTransportService.TrySendToRemotePeer(
            NetworkMessageType.MatchConfig,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeMatchDescriptor(descriptor));
    }

    private async Task LeaveRelaySessionAsync()
    {
        // With no bootstrap service, the task completes at once.
        if (!relayBootstrapService)
        {
            return;
        }

        await relayBootstrapService.LeaveActiveSessionAsync();
    }
}
