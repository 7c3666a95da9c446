/*
 * Connects the direct transport to match flow on both sides of a dedicated-server game. On the
 * authority side, each session id gets a small runtime record, and the simulation clock's tick
 * callback drives it. That callback starts sessions that are ready, fires an opponent-join
 * deadline armed by a player connecting, and picks up finished match results. Disconnects,
 * timeouts and finished matches broadcast GameOver, complete the session on the host and queue a
 * delayed cleanup that removes it. On the client side, incoming messages are decoded and handed to
 * the session controller, the IxleTorManager and this component's events. Handlers are attached in
 * OnEnable and detached in OnDisable, which also forgets every session record.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class DedicatedServerOnlineSessionBridge : MonoBehaviour
{
    /// <summary>
    /// Gap between the StartMatch tick and the first input tick; at 60 ticks per second this is
    /// RoundToInt(10 * 60) = 600 ticks.
    /// </summary>
    private const float OnlineMatchStartCountdownSeconds = 10.0f;
    /// <summary>
    /// Delay measured on Time.realtimeSinceStartup, so a queued session is removed on the first
    /// processed tick at least half a second after queueing.
    /// </summary>
    private const float SessionCleanupDelaySeconds = 0.5f;

    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private DirectTransportService directTransportService;
    [SerializeField] private NetworkSimulationClock simulationClock;
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private ServerHost serverHost;
    /// <summary>
    /// Neither ResolveReferences nor SetDependencies assigns this field, so it holds only what the
    /// inspector sets; LeaveDedicatedMatch skips it when null.
    /// </summary>
    [SerializeField] private MatchFlowCoordinator duelMatchFlowCoordinator;
    [Header("Timing")]
    [SerializeField] private float opponentJoinTimeoutSeconds = 45.0f;

    public event Action<int> PlayerCountChanged;
    public event Action<NetworkConnectivitySnapshot> ConnectivityUpdated;
    public event Action<ushort, ushort> MatchStartReceived;
    /// <summary>
    /// Records are created lazily by GetOrCreateServerSessionState and removed either by
    /// CleanupCompletedSession or when the host no longer lists the id as active; keys compare
    /// ordinally, so ids differing only in case are separate sessions.
    /// </summary>
    private readonly Dictionary<string, ServerSessionRuntimeState> serverSessionStatesById =
        new Dictionary<string, ServerSessionRuntimeState>(StringComparer.Ordinal);

    private sealed class ServerSessionRuntimeState
    {
        public bool onlineMatchStarted;
        public bool shutdownQueued;
        /// <summary>
        /// Zero means no deadline is armed; the tick loop only checks the deadline when it is above
        /// zero, and starting, timing out, disconnecting or queueing cleanup all reset it to zero.
        /// </summary>
        public float opponentJoinDeadlineTime;
        /// <summary>
        /// Only read once shutdownQueued is true.
        /// </summary>
        public float cleanupAtTime;
    }

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Subscriptions bind to the instances referenced at this moment; references replaced later
    /// through SetDependencies receive these handlers only after a disable and enable cycle.
    /// </summary>
    private void OnEnable()
    {
        if (directTransportService != null)
        {
            directTransportService.ServerPeerConnected += HandleServerPeerConnected;
            directTransportService.ServerPeerDisconnected += HandleServerPeerDisconnected;
            directTransportService.PeerConnected += HandlePeerConnected;
            directTransportService.PeerDisconnected += HandlePeerDisconnected;
            directTransportService.MessageReceived += HandleMessageReceived;
        }

        if (simulationClock != null)
        {
            simulationClock.TickProcessed += HandleSimulationTickProcessed;
        }
    }

    private void OnDisable()
    {
        if (directTransportService != null)
        {
            directTransportService.ServerPeerConnected -= HandleServerPeerConnected;
            directTransportService.ServerPeerDisconnected -= HandleServerPeerDisconnected;
            directTransportService.PeerConnected -= HandlePeerConnected;
            directTransportService.PeerDisconnected -= HandlePeerDisconnected;
            directTransportService.MessageReceived -= HandleMessageReceived;
        }

        if (simulationClock != null)
        {
            simulationClock.TickProcessed -= HandleSimulationTickProcessed;
        }

        // Dropping the records discards armed deadlines and queued cleanups, so after re-enabling,
        // sessions are treated as neither started nor shutting down.
        serverSessionStatesById.Clear();
    }

    /// <summary>
    /// serverHost defaults to null, so a call that omits it clears any host found earlier; the
    /// match flow coordinator is left as it is.
    /// </summary>
    public void SetDependencies(
        NetworkSessionController updatedSessionController,
        DirectTransportService updatedDirectTransportService,
        NetworkSimulationClock updatedSimulationClock,
        IxleTorManager updatedIxleTorManager,
        ServerHost updatedServerHost = null)
    {
        sessionController = updatedSessionController;
        directTransportService = updatedDirectTransportService;
        simulationClock = updatedSimulationClock;
        ixleTorManager = updatedIxleTorManager;
        serverHost = updatedServerHost;
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        directTransportService = ComponentResolver.ResolveFromSelfOrParents(this, directTransportService);
        simulationClock = ComponentResolver.ResolveFromSelfOrParents(this, simulationClock);
        ixleTorManager = ComponentResolver.ResolveFromSelfOrParents(this, ixleTorManager);
        serverHost = ComponentResolver.ResolveFromSelfOrParents(this, serverHost);
    }

    /// <summary>
    /// The Disconnect message goes out before StopTransport, since the transport must still be
    /// running to send it. Each step is skipped when its reference is null.
    /// </summary>
    public void LeaveDedicatedMatch()
    {
        directTransportService?.TrySendToServer(
            NetworkMessageType.Disconnect,
            NetworkDeliveryType.Reliable,
            Array.Empty<byte>());
        directTransportService?.StopTransport();
        sessionController?.MarkDisconnected();
        duelMatchFlowCoordinator?.ReturnToHome();
    }

    /// <summary>
    /// Only a client-only session reports a player count here, and it reports a fixed 1; an
    /// authority, or a missing session controller, reports nothing.
    /// </summary>
    private void HandlePeerConnected(NetworkPlayerSlot playerSlot)
    {
        if (directTransportService == null)
        {
            return;
        }

        if (sessionController != null && sessionController.IsAuthority)
        {
            return;
        }

        if (sessionController != null && sessionController.IsClientOnly)
        {
            PlayerCountChanged?.Invoke(1);
        }
    }

    private void HandlePeerDisconnected(NetworkPlayerSlot playerSlot)
    {
        // The authority handles peer loss through HandleServerPeerDisconnected instead, so only
        // non-authority sides, including one with no session controller, end the game here.
        if (sessionController != null && sessionController.IsAuthority)
        {
            return;
        }

        HandleRemoteDisconnect();
    }

    private void HandleMessageReceived(NetworkTransportMessage message)
    {
        // The authority reacts only to Disconnect messages and resolves the session named in the
        // message; every other type is ignored on the server.
        if (sessionController != null && sessionController.IsAuthority)
        {
            if (message.MessageType != NetworkMessageType.Disconnect)
            {
                return;
            }

            ResolveSessionAfterDisconnect(message.SessionId);
            return;
        }

        // Message types not listed here fall through and are ignored.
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
            case NetworkMessageType.Connectivity:
                HandleConnectivity(message.Payload);
                break;
            case NetworkMessageType.Disconnect:
                HandleRemoteDisconnect();
                break;
        }
    }

    private void HandleAssignPlayerSlot(byte[] payload)
    {
        if (sessionController == null || !sessionController.IsClientOnly)
        {
            return;
        }

        var assignedSlot = NetworkProtocolSerializer.DeserializePlayerSlot(payload);
        sessionController.UpdateLocalPlayerSlot(assignedSlot);
    }

    private void HandleMatchConfig(byte[] payload)
    {
        if (sessionController == null || !sessionController.IsClientOnly)
        {
            return;
        }

        NetworkMatchDescriptor descriptor = NetworkProtocolSerializer.DeserializeMatchDescriptor(payload);
        sessionController.UpdateMatchConfig(descriptor);
        ixleTorManager?.ApplyMatchConfiguration(descriptor.playerMode, descriptor.gameType);
    }

    /// <summary>
    /// Unlike the other handlers, this one has no client-only check, so any non-authority side, or
    /// one with no session controller, acts on StartMatch.
    /// </summary>
    private void HandleStartMatch(byte[] payload)
    {
        (ushort gameStartTick, ushort firstInputTick) = NetworkProtocolSerializer.DeserializeStartMatch(payload);

        // The clock only moves forward: with CurrentTick 40 and gameStartTick 100 it jumps to 100,
        // but at 120 it stays put. The comparison is on the raw ushort values.
        if (simulationClock != null && simulationClock.CurrentTick < gameStartTick)
        {
            simulationClock.SetCurrentTick(gameStartTick);
        }

        MatchStartReceived?.Invoke(gameStartTick, firstInputTick);
        sessionController?.MarkInMatch();
    }

    private void HandleGameOver(byte[] payload)
    {
        if (sessionController == null || !sessionController.IsClientOnly)
        {
            return;
        }

        BrickFaction winningFaction = NetworkProtocolSerializer.DeserializeWinningFaction(payload);
        ixleTorManager?.ApplyRemoteGameOver(winningFaction);
    }

    private void HandleConnectivity(byte[] payload)
    {
        if (sessionController == null || !sessionController.IsClientOnly)
        {
            return;
        }

        ConnectivityUpdated?.Invoke(NetworkProtocolSerializer.DeserializeConnectivitySnapshot(payload));
    }

    /// <summary>
    /// Marks the session disconnected, then lets the IxleTorManager end the game for the lost
    /// connection; each step is skipped when its reference is null.
    /// </summary>
    private void HandleRemoteDisconnect()
    {
        sessionController?.MarkDisconnected();
        ixleTorManager?.ApplyRemoteDisconnectGameOver();
    }

    /// <summary>
    /// Calling it again has no effect, so the first caller fixes the cleanup time; it also disarms
    /// the join deadline so a timeout cannot fire on a session that is shutting down.
    /// </summary>
    private void QueueSessionCleanup(string sessionId)
    {
        ServerSessionRuntimeState state = GetOrCreateServerSessionState(sessionId);
        if (state.shutdownQueued)
        {
            return;
        }

        state.shutdownQueued = true;
        state.cleanupAtTime = Time.realtimeSinceStartup + SessionCleanupDelaySeconds;
        state.opponentJoinDeadlineTime = 0.0f;
    }

    /// <summary>
    /// The record is dropped even when the host reports nothing was cleaned, but the player count
    /// is only re-announced when CleanupSession returns true.
    /// </summary>
    private void CleanupCompletedSession(string sessionId)
    {
        if (sessionController == null || !sessionController.IsAuthority)
        {
            return;
        }

        if (serverHost != null && serverHost.CleanupSession(sessionId))
        {
            PlayerCountChanged?.Invoke(serverHost.ConnectedPlayerCount);
        }

        serverSessionStatesById.Remove(sessionId);
    }

    /// <summary>
    /// Fires from the tick loop once the deadline passes. If exactly one assigned player is still
    /// connected, that player wins, the session gets a GameOver broadcast and the host completes it
    /// with reason "opponent_join_timeout". Otherwise the session is only queued for cleanup, and
    /// CompleteSession is not called.
    /// </summary>
    private void HandleOpponentJoinTimeout(string sessionId)
    {
        if (sessionController == null || !sessionController.IsAuthority)
        {
            return;
        }

        ServerSessionRuntimeState state = GetOrCreateServerSessionState(sessionId);
        if (state.onlineMatchStarted || state.shutdownQueued)
        {
            return;
        }

        state.opponentJoinDeadlineTime = 0.0f;
        Debug.LogWarning(
            $"[{nameof(DedicatedServerOnlineSessionBridge)}] Session '{sessionId}' reached the " +
            $"{opponentJoinTimeoutSeconds:0.##} second opponent join deadline.");

        if (!TryResolveWinningPlayer(
                sessionId,
                out NetworkPlayerSlot winningSlot,
                out BrickFaction winningFaction))
        {
            QueueSessionCleanup(sessionId);
            return;
        }

        directTransportService?.TryBroadcastToSession(
            sessionId,
            NetworkMessageType.GameOver,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeWinningFaction(winningFaction));
        serverHost?.CompleteSession(
            sessionId,
            BuildSessionResult(sessionId, winningSlot, "opponent_join_timeout"));
        QueueSessionCleanup(sessionId);
    }

    /// <summary>
    /// Both the peer-disconnect event and a Disconnect message lead here, and the shutdownQueued
    /// check means only the first of them resolves the session.
    /// </summary>
    private void ResolveSessionAfterDisconnect(string sessionId)
    {
        if (sessionController == null ||
            !sessionController.IsAuthority ||
            string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        ServerSessionRuntimeState state = GetOrCreateServerSessionState(sessionId);
        if (state.shutdownQueued)
        {
            return;
        }

        state.opponentJoinDeadlineTime = 0.0f;
        Debug.LogWarning(
            $"[{nameof(DedicatedServerOnlineSessionBridge)}] Resolving session '{sessionId}' after a peer disconnected.");

        if (!TryResolveWinningPlayer(
                sessionId,
                out NetworkPlayerSlot winningSlot,
                out BrickFaction winningFaction))
        {
            // With no single remaining player, the host completes the session without a result
            // before cleanup.
            serverHost?.CompleteSession(sessionId);
            QueueSessionCleanup(sessionId);
            return;
        }

        directTransportService?.TryBroadcastToSession(
            sessionId,
            NetworkMessageType.GameOver,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeWinningFaction(winningFaction));
        serverHost?.CompleteSession(
            sessionId,
            BuildSessionResult(sessionId, winningSlot, "opponent_disconnect"));
        QueueSessionCleanup(sessionId);
    }

    /// <summary>
    /// Example with the clock at tick 500 and 60 ticks per second: countdownTicks is 600, so
    /// firstInputTick is 1100. Near the top of the ushort range the sum wraps, so 65000 + 600 gives
    /// 64. The host is told about the match before the config and StartMatch messages go out, and
    /// the record is flagged last, so later ticks do not start it again.
    /// </summary>
    private void StartDedicatedServerMatch(string sessionId)
    {
        if (sessionController == null ||
            !sessionController.IsAuthority ||
            serverHost == null)
        {
            return;
        }

        ServerSessionRuntimeState state = GetOrCreateServerSessionState(sessionId);
        if (state.onlineMatchStarted || state.shutdownQueued)
        {
            return;
        }

        if (!serverHost.TryGetSession(sessionId, out ServerSession session))
        {
            return;
        }

        ushort gameStartTick = simulationClock != null ? simulationClock.CurrentTick : (ushort)0;
        // Without a clock the countdown uses 60 ticks per second and starts from tick 0.
        int tickRate = simulationClock != null ? simulationClock.TickRate : 60;
        ushort countdownTicks = (ushort)Mathf.RoundToInt(
            OnlineMatchStartCountdownSeconds * tickRate);
        ushort firstInputTick = (ushort)(gameStartTick + countdownTicks);

        serverHost.MarkSessionInMatch(sessionId);
        serverHost.StartSessionMatch(sessionId, firstInputTick);
        // Each player gets its own MatchConfig with the session's current state, then a single
        // StartMatch is broadcast to the whole session.
        SendMatchConfigTo(sessionId, NetworkPlayerSlot.Bottom);
        SendMatchConfigTo(sessionId, NetworkPlayerSlot.Top);
        directTransportService.TryBroadcastToSession(
            sessionId,
            NetworkMessageType.StartMatch,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeStartMatch(gameStartTick, firstInputTick));

        state.onlineMatchStarted = true;
        state.opponentJoinDeadlineTime = 0.0f;
    }

    /// <summary>
    /// Runs only on an authority using the host's data-only simulation. Records for sessions the
    /// host no longer lists are pruned first. For each active session, it then either starts the
    /// match or checks the join deadline, processes a queued cleanup, or takes a finished match
    /// result.
    /// </summary>
    private void HandleSimulationTickProcessed(ushort tick)
    {
        if (sessionController == null ||
            !sessionController.IsAuthority ||
            serverHost == null ||
            !serverHost.IsUsingDataOnlySimulation)
        {
            return;
        }

        string[] activeSessionIds = serverHost.ActiveSessionIds;
        SynchronizeServerSessionStates(activeSessionIds);
        float realtimeNow = Time.realtimeSinceStartup;

        for (int index = 0; index < activeSessionIds.Length; index++)
        {
            string sessionId = activeSessionIds[index];
            ServerSessionRuntimeState sessionState = GetOrCreateServerSessionState(sessionId);

            // A session that is not started and not shutting down either starts now, if the host
            // says it is ready, or is checked against its join deadline.
            if (!sessionState.onlineMatchStarted &&
                !sessionState.shutdownQueued)
            {
                if (serverHost.IsSessionReadyToStart(sessionId))
                {
                    StartDedicatedServerMatch(sessionId);
                }
                else if (sessionState.opponentJoinDeadlineTime > 0.0f &&
                         realtimeNow >= sessionState.opponentJoinDeadlineTime)
                {
                    HandleOpponentJoinTimeout(sessionId);
                }
            }

            // A timeout in this same pass sets cleanupAtTime half a second ahead, so that session
            // is removed on a later tick, not this one.
            if (sessionState.shutdownQueued)
            {
                if (realtimeNow >= sessionState.cleanupAtTime)
                {
                    CleanupCompletedSession(sessionId);
                }

                continue;
            }

            // A session started earlier in this same pass also reaches this point and is asked for
            // a result.
            if (!serverHost.TryConsumeSessionMatchResult(sessionId, out BrickFaction winningFaction))
            {
                continue;
            }

            CompleteAuthoritativeMatch(sessionId, winningFaction);
        }
    }

    private void CompleteAuthoritativeMatch(string sessionId, BrickFaction winningFaction)
    {
        ServerSessionRuntimeState state = GetOrCreateServerSessionState(sessionId);
        // Prevents a second GameOver and a second completion if the session is already resolved,
        // for example by a disconnect.
        if (state.shutdownQueued)
        {
            return;
        }

        DedicatedServerSessionResult result = BuildCompletedMatchResult(sessionId, winningFaction);
        Debug.Log(
            $"[{nameof(DedicatedServerOnlineSessionBridge)}] Authoritative match completed. " +
            $"sessionId={sessionId}, winningFaction={winningFaction}, " +
            $"winnerPlayerId={result.winnerPlayerId}, reason={result.reason}");

        directTransportService?.TryBroadcastToSession(
            sessionId,
            NetworkMessageType.GameOver,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeWinningFaction(winningFaction));

        serverHost?.CompleteSession(sessionId, result);
        QueueSessionCleanup(sessionId);
    }

    /// <summary>
    /// Sent only to the player in that slot, not broadcast to the session.
    /// </summary>
    private void SendAssignPlayerSlot(string sessionId, NetworkPlayerSlot assignedSlot)
    {
        directTransportService?.TrySendToSessionPlayer(
            sessionId,
            assignedSlot,
            NetworkMessageType.AssignPlayerSlot,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializePlayerSlot(assignedSlot));
    }

    private void SendMatchConfigTo(string sessionId, NetworkPlayerSlot playerSlot)
    {
        // Nothing is sent when the host or the session cannot be found.
        if (serverHost == null || !serverHost.TryGetSession(sessionId, out ServerSession session))
        {
            return;
        }

        var descriptor = new NetworkMatchDescriptor
        {
            matchId = session.Config.sessionId,
            playerMode = session.Config.playerMode,
            gameType = session.Config.gameType,
            sessionState = MapSessionState(session.State),
            connectedPlayers = (byte)(directTransportService != null
                ? directTransportService.GetConnectedClientCount(sessionId)
                : 0),
            maxPlayers = session.Config.maxPlayers,
            bottomPlayerIdentity = session.Config.GetPlayerIdentity(NetworkPlayerSlot.Bottom),
            topPlayerIdentity = session.Config.GetPlayerIdentity(NetworkPlayerSlot.Top),
            bottomWardenVisuals = session.Config.GetWardenVisuals(NetworkPlayerSlot.Bottom),
            topWardenVisuals = session.Config.GetWardenVisuals(NetworkPlayerSlot.Top),
            bottomBrickVisuals = session.Config.GetBrickVisuals(NetworkPlayerSlot.Bottom),
            topBrickVisuals = session.Config.GetBrickVisuals(NetworkPlayerSlot.Top),
            bottomBreakerVisuals = session.Config.GetBreakerVisuals(NetworkPlayerSlot.Bottom),
            topBreakerVisuals = session.Config.GetBreakerVisuals(NetworkPlayerSlot.Top),
            bottomFalloutVisuals = session.Config.GetFalloutVisuals(NetworkPlayerSlot.Bottom),
            topFalloutVisuals = session.Config.GetFalloutVisuals(NetworkPlayerSlot.Top),
            bottomFieldVisuals = session.Config.GetFieldVisuals(NetworkPlayerSlot.Bottom),
            topFieldVisuals = session.Config.GetFieldVisuals(NetworkPlayerSlot.Top)
        };

        directTransportService?.TrySendToSessionPlayer(
            sessionId,
            playerSlot,
            NetworkMessageType.MatchConfig,
            NetworkDeliveryType.Reliable,
            NetworkProtocolSerializer.SerializeMatchDescriptor(descriptor));
    }

    /// <summary>
    /// Players in None or Spectator slots, and peers with a blank session id, get nothing. An
    /// assigned player receives its slot, then the match config, then the join deadline is armed.
    /// The deadline is only armed once per session, so it counts from the first player's arrival:
    /// joins at 10 s and 20 s with a 45 s timeout give a deadline of 55 s.
    /// </summary>
    private void HandleServerPeerConnected(ServerPeerEvent peer)
    {
        if (sessionController == null ||
            !sessionController.IsAuthority ||
            directTransportService == null ||
            serverHost == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(peer.SessionId) ||
            peer.PlayerSlot == NetworkPlayerSlot.None ||
            peer.PlayerSlot == NetworkPlayerSlot.Spectator)
        {
            return;
        }

        SendAssignPlayerSlot(peer.SessionId, peer.PlayerSlot);
        SendMatchConfigTo(peer.SessionId, peer.PlayerSlot);
        PlayerCountChanged?.Invoke(serverHost.ConnectedPlayerCount);
        QueueServerOpponentJoinTimeout(peer.SessionId);
    }

    private void HandleServerPeerDisconnected(ServerPeerEvent peer)
    {
        if (sessionController == null ||
            !sessionController.IsAuthority ||
            serverHost == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(peer.SessionId))
        {
            return;
        }

        // The count is announced before resolution, so listeners see the drop even when the
        // session was already shutting down.
        PlayerCountChanged?.Invoke(serverHost.ConnectedPlayerCount);
        ResolveSessionAfterDisconnect(peer.SessionId);
    }

    private DedicatedServerSessionResult BuildCompletedMatchResult(
        string sessionId,
        BrickFaction winningFaction)
    {
        // Blue maps to Bottom and Red to Top; any other faction maps to None, which leaves the
        // winner id empty.
        return BuildSessionResult(
            sessionId,
            winningFaction == BrickFaction.Blue
                ? NetworkPlayerSlot.Bottom
                : winningFaction == BrickFaction.Red
                    ? NetworkPlayerSlot.Top
                    : NetworkPlayerSlot.None,
            "match_completed");
    }

    private DedicatedServerSessionResult BuildSessionResult(
        string sessionId,
        NetworkPlayerSlot winningSlot,
        string reason)
    {
        string winnerPlayerId = ResolveWinnerPlayerId(sessionId, winningSlot);
        return new DedicatedServerSessionResult(winnerPlayerId, reason);
    }

    /// <summary>
    /// Returns an empty string when there is no host, no matching session, a slot other than Bottom
    /// or Top, or a null player id in the ticket.
    /// </summary>
    private string ResolveWinnerPlayerId(string sessionId, NetworkPlayerSlot winningSlot)
    {
        if (serverHost == null || !serverHost.TryGetSession(sessionId, out ServerSession session))
        {
            return string.Empty;
        }

        return winningSlot switch
        {
            NetworkPlayerSlot.Bottom => session.Config.bottomPlayerTicket.playerId ?? string.Empty,
            NetworkPlayerSlot.Top => session.Config.topPlayerTicket.playerId ?? string.Empty,
            _ => string.Empty
        };
    }

    /// <summary>
    /// Succeeds only when the host reports a single connected assigned slot. Bottom gives Blue and
    /// any other slot gives Red; on failure winningFaction stays Neutral.
    /// </summary>
    private bool TryResolveWinningPlayer(
        string sessionId,
        out NetworkPlayerSlot winningSlot,
        out BrickFaction winningFaction)
    {
        winningSlot = NetworkPlayerSlot.None;
        winningFaction = BrickFaction.Neutral;

        if (serverHost == null ||
            !serverHost.TryGetOnlyConnectedAssignedPlayerSlot(sessionId, out winningSlot))
        {
            return false;
        }

        winningFaction = winningSlot == NetworkPlayerSlot.Bottom
            ? BrickFaction.Blue
            : BrickFaction.Red;
        return true;
    }

    /// <summary>
    /// Creates and stores an empty record on first use, so the callers that only read flags also
    /// add an entry for the id.
    /// </summary>
    private ServerSessionRuntimeState GetOrCreateServerSessionState(string sessionId)
    {
        if (serverSessionStatesById.TryGetValue(sessionId, out ServerSessionRuntimeState state))
        {
            return state;
        }

        state = new ServerSessionRuntimeState();
        serverSessionStatesById[sessionId] = state;
        return state;
    }

    private void QueueServerOpponentJoinTimeout(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || opponentJoinTimeoutSeconds <= 0.0f)
        {
            return;
        }

        ServerSessionRuntimeState state = GetOrCreateServerSessionState(sessionId);
        // An existing deadline is never pushed back, and a started or shutting-down session never
        // gets one.
        if (state.onlineMatchStarted ||
            state.shutdownQueued ||
            state.opponentJoinDeadlineTime > 0.0f)
        {
            return;
        }

        state.opponentJoinDeadlineTime = Time.realtimeSinceStartup + opponentJoinTimeoutSeconds;
    }

    /// <summary>
    /// Stale keys are gathered first and removed afterwards, because removing from a Dictionary
    /// while enumerating its Keys throws InvalidOperationException. The list is only allocated when
    /// there is something to remove.
    /// </summary>
    private void SynchronizeServerSessionStates(string[] activeSessionIds)
    {
        var activeSessionLookup = new HashSet<string>(
            activeSessionIds,
            StringComparer.Ordinal);
        List<string> staleSessionIds = null;

        foreach (string sessionId in serverSessionStatesById.Keys)
        {
            if (activeSessionLookup.Contains(sessionId))
            {
                continue;
            }

            staleSessionIds ??= new List<string>();
            staleSessionIds.Add(sessionId);
        }

        if (staleSessionIds == null)
        {
            return;
        }

        for (int index = 0; index < staleSessionIds.Count; index++)
        {
            serverSessionStatesById.Remove(staleSessionIds[index]);
        }
    }

    /// <summary>
    /// Created and Lobby both appear to clients as Lobby, and Completed and Disposed as
    /// Disconnected; any value not listed becomes Offline.
    /// </summary>
    private static NetworkSessionState MapSessionState(ServerSessionState sessionState)
    {
        return sessionState switch
        {
            ServerSessionState.Created or ServerSessionState.Lobby => NetworkSessionState.Lobby,
            ServerSessionState.InMatch => NetworkSessionState.InMatch,
            ServerSessionState.Completed or ServerSessionState.Disposed => NetworkSessionState.Disconnected,
            ServerSessionState.Failed => NetworkSessionState.Failed,
            _ => NetworkSessionState.Offline
        };
    }
}
