/*
 * Starts a local dedicated server process and one pre-assigned two-player session from serialized
 * settings, then logs the connect strings a bottom and a top client would use. Start runs this
 * flow once automatically in play mode outside batch mode, and the same flow is available from the
 * context menu. Each step first checks ServerHost, so a process that is already running or a
 * session with the same id is reused instead of started again. Any failure logs an error and stops
 * before the later steps. References are resolved again on Awake, OnValidate and before each run.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class LocalDedicatedServerLauncher : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private DedicatedServerSessionCoordinator dedicatedServerSessionCoordinator;
    [SerializeField] private ServerHost serverHost;

    [Header("Local Server")]
    [SerializeField] private bool autoStartInPlayMode = true;
    /// <summary>
    /// The same port goes into the process start call, the process config and the logged loopback
    /// address.
    /// </summary>
    [SerializeField] private ushort port = 7777;
    /// <summary>
    /// Zero values for these byte settings are replaced by defaults in the config builders below.
    /// </summary>
    [SerializeField] private byte tickRate = 60;
    [SerializeField] private byte maxSessions = 1;
    [SerializeField] private byte maxPlayers = 2;
    [SerializeField] private string serverId = "local-dev-server";
    [SerializeField] private string region = "local";
    [SerializeField] private string provider = "editor";

    [Header("Local Session")]
    [SerializeField] private bool autoCreateAssignedSession = true;
    [SerializeField] private string sessionId = "local-session";
    [SerializeField] private PlayerMode playerMode = PlayerMode.OnlinePvP;
    [SerializeField] private GameType gameType = GameType.SingleBall;
    [SerializeField] private byte snapshotRate = 30;
    [SerializeField] private uint matchSeed = 1;

    [Header("Bottom Player")]
    [SerializeField] private string bottomPlayerId = "local-bottom";
    [SerializeField] private string bottomPlayerToken = "local-bottom-token";

    [Header("Top Player")]
    [SerializeField] private string topPlayerId = "local-top";
    [SerializeField] private string topPlayerToken = "local-top-token";

    /// <summary>
    /// Set only after the whole flow succeeds. It blocks a repeat run from Start, but the
    /// context-menu entry can still run the flow again.
    /// </summary>
    private bool hasStartedLocalFlow;

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnValidate()
    {
        ResolveReferences();
    }

    private void Start()
    {
        // Skips the run in edit mode, in batch mode, when auto-start is off, or once the flow has
        // already completed.
        if (!Application.isPlaying
            || Application.isBatchMode
            || !autoStartInPlayMode
            || hasStartedLocalFlow)
        {
            return;
        }

        StartLocalServerAndSession();
    }

    [ContextMenu("Start Local Server And Session")]
    public void StartLocalServerAndSession()
    {
        ResolveReferences();

        if (dedicatedServerSessionCoordinator == null)
        {
            Debug.LogError("[LocalDedicatedServerLauncher] Missing dedicatedServerSessionCoordinator reference.");
            return;
        }

        // A missing ServerHost cannot report process state, so the process is started anyway.
        if (serverHost == null || !serverHost.IsServerProcessActive)
        {
            var processStarted = dedicatedServerSessionCoordinator.StartDedicatedServerProcess(port, BuildProcessConfig());
            if (!processStarted)
            {
                Debug.LogError("[LocalDedicatedServerLauncher] Failed to start local dedicated server process.");
                return;
            }
        }

        if (autoCreateAssignedSession)
        {
            // Without a ServerHost the session cannot be looked up, so it is treated as absent and
            // created.
            var sessionAlreadyExists = serverHost != null
                && serverHost.TryGetSession(sessionId, out _);
            if (!sessionAlreadyExists)
            {
                var sessionStarted = dedicatedServerSessionCoordinator.StartAssignedSession(BuildSessionConfig());
                if (!sessionStarted)
                {
                    Debug.LogError("[LocalDedicatedServerLauncher] Failed to start local assigned session.");
                    return;
                }
            }
        }

        // Reached only when every requested step succeeded or was already done. With
        // autoCreateAssignedSession off, only the process step counts.
        hasStartedLocalFlow = true;
        LogConnectStrings();
    }

    [ContextMenu("Log Local Connect Strings")]
    public void LogConnectStrings()
    {
        // Each string joins the loopback address and port, the session id, the player id and the
        // token with pipes, in that order.
        var serverAddress = $"127.0.0.1:{port}";
        Debug.Log($"[LocalDedicatedServerLauncher] Bottom connect: {serverAddress}|{sessionId}|{bottomPlayerId}|{bottomPlayerToken}");
        Debug.Log($"[LocalDedicatedServerLauncher] Top connect: {serverAddress}|{sessionId}|{topPlayerId}|{topPlayerToken}");
    }

    /// <summary>
    /// Zero limits fall back to defaults: maxSessions 0 becomes 1, maxPlayers 0 becomes 2 and
    /// tickRate 0 becomes 60.
    /// </summary>
    private DedicatedServerProcessConfig BuildProcessConfig()
    {
        return new DedicatedServerProcessConfig
        {
            serverId = serverId,
            region = region,
            provider = provider,
            port = port,
            maxSessions = maxSessions > 0 ? maxSessions : (byte)1,
            maxPlayers = maxPlayers > 0 ? maxPlayers : (byte)2,
            tickRate = tickRate > 0 ? tickRate : (byte)60,
        };
    }

    /// <summary>
    /// Builds a Standard-board session whose two tickets pair each slot with its configured id and
    /// token. Zero rates fall back as in BuildProcessConfig, and snapshotRate 0 becomes 30.
    /// </summary>
    private ServerSessionConfig BuildSessionConfig()
    {
        return new ServerSessionConfig
        {
            sessionId = sessionId,
            playerMode = playerMode,
            gameType = gameType,
            boardType = BoardType.Standard,
            maxPlayers = maxPlayers > 0 ? maxPlayers : (byte)2,
            tickRate = tickRate > 0 ? tickRate : (byte)60,
            snapshotRate = snapshotRate > 0 ? snapshotRate : (byte)30,
            matchSeed = matchSeed,
            bottomPlayerTicket = new NetworkPlayerConnectionTicket
            {
                playerSlot = NetworkPlayerSlot.Bottom,
                playerId = bottomPlayerId,
                playerToken = bottomPlayerToken,
            },
            topPlayerTicket = new NetworkPlayerConnectionTicket
            {
                playerSlot = NetworkPlayerSlot.Top,
                playerId = topPlayerId,
                playerToken = topPlayerToken,
            },
        };
    }

    private void ResolveReferences()
    {
        dedicatedServerSessionCoordinator = ComponentResolver.ResolveFromSelfOrParents(this, dedicatedServerSessionCoordinator);
        serverHost = ComponentResolver.ResolveFromSelfOrParents(this, serverHost);
    }
}
