using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Owns the dedicated server process: it listens on the direct transport, holds the hosted sessions
/// (each running a DataSessionSimulation) and ticks every session in match on the simulation clock.
/// Seats follow the transport's peer events, so a session knows who is connected.
/// </summary>
[DisallowMultipleComponent]
public sealed class ServerHost : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private DirectTransportService directTransportService;
    [SerializeField] private NetworkSimulationClock simulationClock;

    [Header("Server")]
    [SerializeField] private ServerConfig serverConfig = ServerConfig.CreateDefault();

    private readonly ServerSessionManager sessionManager = new ServerSessionManager();
    private readonly Dictionary<string, DedicatedServerSessionResult> sessionResultsById =
        new Dictionary<string, DedicatedServerSessionResult>(StringComparer.Ordinal);

    /// <summary>
    /// Raised after a session is destroyed, with the state it ended in and the result it was
    /// completed with (default when none was given).
    /// </summary>
    public event Action<string, ServerSessionState, DedicatedServerSessionResult> SessionCleaned;

    public bool IsServerProcessActive { get; private set; }

    /// <summary>
    /// The process only starts with a clock, whose ticks then drive every session.
    /// </summary>
    public bool IsDrivingSimulationTicks => IsServerProcessActive;

    /// <summary>
    /// Every session the host creates runs the data-only simulation, so this holds whenever the
    /// process is up.
    /// </summary>
    public bool IsUsingDataOnlySimulation => IsServerProcessActive;
    public bool HasCapacity => sessionManager.HasCapacity;
    public int ActiveSessionCount => sessionManager.ActiveSessionCount;

    /// <summary>
    /// A copy, so callers may complete or clean up sessions while walking it.
    /// </summary>
    public string[] ActiveSessionIds => new List<string>(sessionManager.ActiveSessionIds).ToArray();

    public int ConnectedPlayerCount
    {
        get
        {
            int connectedCount = 0;
            foreach (string sessionId in sessionManager.ActiveSessionIds)
            {
                sessionManager.TryGetSession(sessionId, out ServerSession session);
                connectedCount += (session.BottomPlayer.IsConnected ? 1 : 0) + (session.TopPlayer.IsConnected ? 1 : 0);
            }

            return connectedCount;
        }
    }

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
        if (simulationClock != null)
        {
            simulationClock.TickProcessed += HandleTickProcessed;
        }

        if (directTransportService != null)
        {
            directTransportService.ServerPeerConnected += HandleServerPeerConnected;
            directTransportService.ServerPeerDisconnected += HandleServerPeerDisconnected;
        }
    }

    private void OnDisable()
    {
        if (simulationClock != null)
        {
            simulationClock.TickProcessed -= HandleTickProcessed;
        }

        if (directTransportService != null)
        {
            directTransportService.ServerPeerConnected -= HandleServerPeerConnected;
            directTransportService.ServerPeerDisconnected -= HandleServerPeerDisconnected;
        }
    }

    private void OnDestroy()
    {
        sessionManager.DestroyAllSessions();
        IsServerProcessActive = false;
    }

    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        directTransportService = ComponentResolver.ResolveFromSelfOrParents(this, directTransportService);
        simulationClock = ComponentResolver.ResolveFromSelfOrParents(this, simulationClock);
    }

    /// <summary>
    /// Puts the session controller in the idle dedicated-server role, listens on the process port
    /// and starts the clock. A second call keeps the running process, since binding again would drop
    /// every connected peer.
    /// </summary>
    public bool StartServerProcess(DedicatedServerProcessConfig processConfig)
    {
        if (IsServerProcessActive)
        {
            return true;
        }

        if (sessionController == null || directTransportService == null || simulationClock == null)
        {
            Debug.LogError("[ServerHost] Cannot start the server process: session controller, transport or clock is missing.");
            return false;
        }

        serverConfig.port = processConfig.port;
        serverConfig.maxSessions = processConfig.maxSessions;
        serverConfig.tickRate = processConfig.tickRate;
        sessionManager.ConfigureCapacity(serverConfig.maxSessions);

        sessionController.ConfigureDedicatedServerIdle();
        if (!directTransportService.StartServerTransport(serverConfig.port))
        {
            sessionController.MarkFailed();
            return false;
        }

        simulationClock.SetTickRate(serverConfig.tickRate);
        simulationClock.ResetClock();
        simulationClock.SetAutomaticRun(true);
        IsServerProcessActive = true;
        Debug.Log(
            $"[ServerHost] Server process started. port={serverConfig.port}, " +
            $"maxSessions={serverConfig.maxSessions}, tickRate={simulationClock.TickRate}");
        return true;
    }

    public bool StartAssignedSession(ServerSessionConfig sessionConfig)
    {
        if (!IsServerProcessActive)
        {
            Debug.LogError($"[ServerHost] Cannot start session '{sessionConfig.sessionId}': the server process is not running.");
            return false;
        }

        if (!sessionManager.TryCreateSession(sessionConfig, new DataSessionSimulation(), out _))
        {
            Debug.LogError(
                $"[ServerHost] Cannot start session '{sessionConfig.sessionId}': the server is full, or the id is blank or in use.");
            return false;
        }

        Debug.Log($"[ServerHost] Session '{sessionConfig.sessionId}' is waiting for players.");
        return true;
    }

    public bool TryGetSession(string sessionId, out ServerSession session)
    {
        return sessionManager.TryGetSession(sessionId, out session);
    }

    /// <summary>
    /// True for a session still in Lobby whose assigned seats are all held (bot seats count as held).
    /// </summary>
    public bool IsSessionReadyToStart(string sessionId)
    {
        return sessionManager.TryGetSession(sessionId, out ServerSession session)
            && session.State == ServerSessionState.Lobby
            && session.AreAllAssignedPlayersConnected;
    }

    public void MarkSessionInMatch(string sessionId)
    {
        if (sessionManager.TryGetSession(sessionId, out ServerSession session))
        {
            session.MarkInMatch();
        }
    }

    public void StartSessionMatch(string sessionId, ushort firstInputTick)
    {
        sessionManager.TryStartSessionMatch(sessionId, firstInputTick);
    }

    /// <summary>
    /// Queues a client's input sample for the tick the clock processes next. The seat comes from
    /// the transport's approved sender, never from the packet.
    /// </summary>
    public void RouteInputMessage(NetworkTransportMessage message, ushort tick)
    {
        NetworkInputSample inputSample = NetworkInputBuilder.ReadPacket(
            NetworkProtocolSerializer.DeserializeInputPacket(message.Payload));
        inputSample.tick = tick;
        sessionManager.RouteInputToSession(message.SessionId, message.SenderPlayerSlot, inputSample);
    }

    /// <summary>
    /// Builds a snapshot only on the ticks that the session's snapshot rate asks for: at 60 ticks
    /// and 30 snapshots a second, every second tick.
    /// </summary>
    public bool TryBuildSessionSnapshot(string sessionId, ushort tick, out NetworkSnapshot snapshot)
    {
        snapshot = default;
        if (!sessionManager.TryGetSession(sessionId, out ServerSession session))
        {
            return false;
        }

        int ticksPerSnapshot = Math.Max(1, session.Config.tickRate / Math.Max(1, (int)session.Config.snapshotRate));
        if (tick % ticksPerSnapshot != 0)
        {
            return false;
        }

        return sessionManager.TryBuildSnapshot(sessionId, tick, out snapshot);
    }

    public bool TryConsumeSessionMatchResult(string sessionId, out BrickFaction winningFaction)
    {
        return sessionManager.TryConsumeMatchResult(sessionId, out winningFaction);
    }

    public bool TryGetOnlyConnectedAssignedPlayerSlot(string sessionId, out NetworkPlayerSlot playerSlot)
    {
        playerSlot = NetworkPlayerSlot.None;
        return sessionManager.TryGetSession(sessionId, out ServerSession session)
            && session.TryGetOnlyConnectedAssignedPlayerSlot(out playerSlot);
    }

    /// <summary>
    /// Stops the session's simulation and keeps the result until cleanup reports it.
    /// </summary>
    public void CompleteSession(string sessionId, DedicatedServerSessionResult result = default)
    {
        if (!sessionManager.TryGetSession(sessionId, out ServerSession session))
        {
            return;
        }

        session.MarkCompleted();
        sessionResultsById[sessionId] = result;
        Debug.Log($"[ServerHost] Session '{sessionId}' completed. winnerPlayerId={result.winnerPlayerId}, reason={result.reason}");
    }

    /// <summary>
    /// Disconnects the session's peers, destroys it and raises SessionCleaned with the state it
    /// had before teardown. False when the session is unknown.
    /// </summary>
    public bool CleanupSession(string sessionId)
    {
        if (!sessionManager.TryGetSession(sessionId, out ServerSession session))
        {
            return false;
        }

        ServerSessionState finalState = session.State;
        sessionResultsById.Remove(sessionId, out DedicatedServerSessionResult result);
        directTransportService.DisconnectSession(sessionId);
        sessionManager.DestroySession(sessionId);
        Debug.Log($"[ServerHost] Session '{sessionId}' cleaned up. finalState={finalState}");
        SessionCleaned?.Invoke(sessionId, finalState, result);
        return true;
    }

    private void HandleTickProcessed(ushort tick)
    {
        if (!IsServerProcessActive)
        {
            return;
        }

        // Only sessions whose match was started are ticked: a Lobby session's simulation has had no
        // StartMatch yet, and ticking it would serve and play a match before anyone is seated.
        foreach (string sessionId in sessionManager.ActiveSessionIds)
        {
            sessionManager.TryGetSession(sessionId, out ServerSession session);
            if (session.State == ServerSessionState.InMatch)
            {
                session.Tick(tick);
            }
        }
    }

    private void HandleServerPeerConnected(ServerPeerEvent peer)
    {
        if (!sessionManager.TryGetSession(peer.SessionId, out ServerSession session))
        {
            return;
        }

        session.SetPlayerConnected(peer.PlayerSlot, true);
        Debug.Log($"[ServerHost] Player '{peer.PlayerId}' took the {peer.PlayerSlot} seat of session '{peer.SessionId}'.");
    }

    private void HandleServerPeerDisconnected(ServerPeerEvent peer)
    {
        if (!sessionManager.TryGetSession(peer.SessionId, out ServerSession session))
        {
            return;
        }

        session.SetPlayerConnected(peer.PlayerSlot, false);
        Debug.Log($"[ServerHost] Player '{peer.PlayerId}' left the {peer.PlayerSlot} seat of session '{peer.SessionId}'.");
    }
}
