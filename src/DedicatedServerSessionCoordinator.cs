/*
 * Starts a dedicated server or connects a client to one. When a ServerHost is set, the work is
 * handed to it; otherwise the code drives NetworkSessionController and DirectTransportService
 * directly. References are filled at Awake and in the editor, and SetDependencies can swap them at
 * runtime. While enabled, the component listens to the transport for failures and peer connections
 * and turns them into session state changes and the SessionFailed event. The client connect path
 * can poll the controller's session state until it settles, or until a timeout stops the transport
 * and marks the session failed.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

public sealed class DedicatedServerSessionCoordinator : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private DirectTransportService directTransportService;
    [SerializeField] private ServerHost serverHost;

    [Header("Timing")]
    [SerializeField] private float clientJoinPollIntervalSeconds = 0.1f;

    /// <summary>
    /// Raised with a message when the transport reports a failure or when the client connect wait
    /// times out.
    /// </summary>
    public event Action<string> SessionFailed;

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
        // Without a transport there is nothing to subscribe to. OnDisable makes the same check, so
        // subscriptions and unsubscriptions stay paired.
        if (directTransportService == null)
        {
            return;
        }

        directTransportService.TransportFailed += HandleTransportFailed;
        directTransportService.PeerConnected += HandlePeerConnected;
    }

    private void OnDisable()
    {
        if (directTransportService == null)
        {
            return;
        }

        directTransportService.TransportFailed -= HandleTransportFailed;
        directTransportService.PeerConnected -= HandlePeerConnected;
    }

    /// <summary>
    /// Unsubscribes from the old transport before swapping references and subscribes to the new one
    /// afterwards, so handlers never stay attached to a replaced service. When the component is
    /// inactive it only swaps, and the next OnEnable subscribes. Omitting the third argument clears
    /// serverHost.
    /// </summary>
    public void SetDependencies(
        NetworkSessionController updatedSessionController,
        DirectTransportService updatedDirectTransportService,
        ServerHost updatedServerHost = null)
    {
        bool subscribed = isActiveAndEnabled;
        if (subscribed)
        {
            OnDisable();
        }

        sessionController = updatedSessionController;
        directTransportService = updatedDirectTransportService;
        serverHost = updatedServerHost;

        if (subscribed)
        {
            OnEnable();
        }
    }

    /// <summary>
    /// Passes each current reference to ComponentResolver.ResolveFromSelfOrParents and stores
    /// whatever it returns.
    /// </summary>
    private void ResolveReferences()
    {
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        directTransportService = ComponentResolver.ResolveFromSelfOrParents(this, directTransportService);
        serverHost = ComponentResolver.ResolveFromSelfOrParents(this, serverHost);
    }

    public bool StartDedicatedServerProcess(ushort port, DedicatedServerProcessConfig processConfig)
    {
        Debug.Log(
            $"[DedicatedServerSessionCoordinator] Process start requested. port={port}, " +
            $"serverHostSet={serverHost != null}, sessionControllerSet={sessionController != null}, " +
            $"directTransportSet={directTransportService != null}");

        // A set ServerHost takes over completely and receives processConfig. The direct-transport
        // path below uses only the port.
        if (serverHost != null)
        {
            bool handled = serverHost.StartServerProcess(processConfig);
            Debug.Log($"[DedicatedServerSessionCoordinator] serverHost.StartServerProcess returned {handled}.");
            return handled;
        }

        if (sessionController == null)
        {
            Debug.LogError("[DedicatedServerSessionCoordinator] Cannot start process: sessionController is null.");
            return false;
        }

        if (directTransportService == null)
        {
            Debug.LogError("[DedicatedServerSessionCoordinator] Cannot start process: directTransportService is null.");
            return false;
        }

        // Resets to the idle dedicated-server config in the Offline state before opening the port,
        // so a failed start leaves that idle config marked Failed.
        sessionController.ConfigureDedicatedServerIdle();
        if (!directTransportService.StartServerTransport(port))
        {
            Debug.LogError(
                $"[DedicatedServerSessionCoordinator] Cannot start process: direct transport failed on port {port}.");
            sessionController.MarkFailed();
            return false;
        }

        Debug.Log($"[DedicatedServerSessionCoordinator] Direct transport started on port {port}.");
        return true;
    }

    public bool StartAssignedSession(ServerSessionConfig sessionConfig)
    {
        // Uses the same delegation rule as process start. Otherwise the controller is configured
        // from sessionConfig and put in Lobby.
        if (serverHost != null)
        {
            bool handled = serverHost.StartAssignedSession(sessionConfig);
            Debug.Log($"[DedicatedServerSessionCoordinator] serverHost.StartAssignedSession returned {handled}.");
            return handled;
        }

        if (sessionController == null)
        {
            Debug.LogError("[DedicatedServerSessionCoordinator] Cannot start assigned session: sessionController is null.");
            return false;
        }

        sessionController.ConfigureDedicatedServer(sessionConfig);
        sessionController.MarkLobby();
        return true;
    }

    public async Task ConnectToDedicatedServerAsync(
        DedicatedServerConnectInfo connectInfo,
        float readyTimeoutSeconds = 0f)
    {
        // Missing references end the call silently, with no state change and no SessionFailed.
        if (sessionController == null || directTransportService == null)
        {
            return;
        }

        sessionController.ConfigureDedicatedClient(connectInfo);
        sessionController.MarkConnecting();

        if (!directTransportService.StartClientTransport(
                connectInfo.host,
                connectInfo.port,
                connectInfo.playerId,
                connectInfo.playerToken))
        {
            sessionController.MarkFailed();
            return;
        }

        // A zero or negative timeout returns as soon as the transport starts. The Connecting state
        // is then advanced only by HandlePeerConnected or HandleTransportFailed.
        if (readyTimeoutSeconds <= 0f)
        {
            return;
        }

        // realtimeSinceStartup is not affected by Time.timeScale, so slowing or pausing the game
        // does not stretch the timeout.
        float startedAt = Time.realtimeSinceStartup;
        while ((Time.realtimeSinceStartup - startedAt) < readyTimeoutSeconds)
        {
            // Lobby or InMatch means the client joined; Failed or Disconnected means another path
            // already ended the attempt. In either case the wait ends without touching state, and
            // any other state keeps polling.
            switch (sessionController.SessionState)
            {
                case NetworkSessionState.Lobby:
                case NetworkSessionState.InMatch:
                    return;

                case NetworkSessionState.Failed:
                case NetworkSessionState.Disconnected:
                    return;
            }

            // With the default 0.1 s this waits 100 ms. A value such as 0.0004 s rounds to 0 and
            // is raised to 1 ms.
            await Task.Delay(
                Mathf.Max(1, Mathf.RoundToInt(clientJoinPollIntervalSeconds * 1000f)));
        }

        // Reached only when the timeout elapses while the state is still unsettled.
        directTransportService.StopTransport();
        sessionController.MarkFailed();
        SessionFailed?.Invoke("Timed out connecting to match server.");
    }

    private void HandleTransportFailed(string message)
    {
        sessionController?.MarkFailed();
        SessionFailed?.Invoke(message);
    }

    private void HandlePeerConnected(NetworkPlayerSlot playerSlot)
    {
        // Only a client-only session treats a peer connection as reaching the lobby. On a host or
        // server the event is ignored here.
        if (sessionController == null || !sessionController.IsClientOnly)
        {
            return;
        }

        sessionController.MarkLobby();
    }
}
