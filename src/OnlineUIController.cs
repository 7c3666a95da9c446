/*
 * Drives the online-play menu: it moves between sign-in, host/join choice, hosting, joining and
 * error screens, and starts online matches over a relay, a typed dedicated-server address, or a
 * proxy matchmaking request depending on the serialized connection mode. Button handlers start
 * async flows that only set a "busy" flag and a progress screen. The real outcome arrives later
 * through events from the relay, dedicated-server and matchmaking services, subscribed in OnEnable
 * and removed in OnDisable. Each screen change goes through ApplyUIState, which shows one panel
 * and refreshes both primary buttons from the busy flags and the session controller's current
 * state.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using TMPro;

public sealed class OnlineUIController : MonoBehaviour
{
    /// <summary>
    /// Every online flow and sign-in retry queues this game type.
    /// </summary>
    private const GameType RankedGameType = GameType.SingleBall;

    private enum OnlineConnectionMode : byte
    {
        Relay,
        DirectServer,
        ProxyServer
    }

    private enum OnlineUIState : byte
    {
        Hidden,
        SigningIn,
        SessionChoice,
        Hosting,
        Joining,
        Error
    }

    [Header("References")]
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private NetworkSessionController sessionController;
    [SerializeField] private RelayBootstrapService relayBootstrapService;
    [SerializeField] private RelaySessionCoordinator relaySessionCoordinator;
    [SerializeField] private RelayTransportService relayTransportService;
    [SerializeField] private RelayOnlineSessionBridge onlineSessionBridge;
    [SerializeField] private DedicatedServerSessionCoordinator dedicatedSessionCoordinator;
    [SerializeField] private DedicatedServerOnlineSessionBridge dedicatedOnlineSessionBridge;
    [SerializeField] private ProxyMatchmakingService proxyMatchmakingService;
    [SerializeField] private MatchmakingPanelController matchmakingPanelController;
    [SerializeField] private MatchFlowCoordinator duelMatchFlowCoordinator;

    [Header("Panels")]
    [SerializeField] private GameObject onlineRoot;
    [SerializeField] private GameObject onlineLoadingPanel;
    [SerializeField] private GameObject onlineSessionChoicePanel;
    [SerializeField] private GameObject onlineHostPanel;
    [SerializeField] private GameObject onlineJoinPanel;
    [SerializeField] private GameObject onlineErrorPanel;

    [Header("Text")]
    [SerializeField] private TMP_Text onlineStatusText;
    [SerializeField] private TMP_Text onlineErrorText;
    [SerializeField] private TMP_Text hostJoinCodeText;
    [SerializeField] private TMP_Text hostSessionIdText;
    [SerializeField] private TMP_Text onlineJoinTitleText;
    [SerializeField] private TMP_Text joinCodeTitleText;
    [SerializeField] private TMP_Text joinSessionStatusText;

    [Header("Input")]
    [SerializeField] private TMP_InputField joinCodeInput;

    [Header("Buttons")]
    [SerializeField] private Button hostPrimaryButton;
    [SerializeField] private Button joinPrimaryButton;
    [SerializeField] private Button onlineRetryButton;
    [SerializeField] private TMP_Text hostPrimaryButtonLabel;

    [Header("Audio")]
    [SerializeField] private MusicController musicController;
    [FormerlySerializedAs("uiAudioController")]
    [SerializeField] private SFXAndUIAudioController sfxAndUIAudioController;

    [Header("Connection")]
    [SerializeField] private OnlineConnectionMode connectionMode = OnlineConnectionMode.Relay;

    /// <summary>
    /// Game type handed to the relay host/join calls and to the dedicated-server connect info.
    /// </summary>
    private GameType pendingOnlineGameType = GameType.SingleBall;
    /// <summary>
    /// True from HostOnlineMatch until HandleHostSessionCreated or ShowError clears it. While true
    /// and no opponent can be started, the host button is not interactable.
    /// </summary>
    private bool isCreatingHostSession;
    /// <summary>
    /// True from JoinOnlineMatch until a join success, a dedicated lobby state or ShowError clears
    /// it. It disables the join button.
    /// </summary>
    private bool isJoiningSession;
    /// <summary>
    /// Set by each ShowError. It controls whether the retry button shows and whether
    /// RetryOnlineSignIn does anything.
    /// </summary>
    private bool canRetryLastError;
    /// <summary>
    /// Kept so that a later Failed session state can show the most recent error text instead of the
    /// generic one.
    /// </summary>
    private string lastErrorMessage = string.Empty;

    /// <summary>
    /// Outside online PvP the configured game starts at once; only online PvP goes through the
    /// online panels.
    /// </summary>
    public void HandlePrimaryStartPressed()
    {
        if (ixleTorManager == null)
        {
            return;
        }

        if (ixleTorManager.PlayerMode != PlayerMode.OnlinePvP)
        {
            ixleTorManager.StartConfiguredGame();
            return;
        }

        BeginOnlineFlow(ixleTorManager.GameType);
    }

    /// <summary>
    /// The queued game type is always RankedGameType. Relay starts with sign-in. DirectServer opens
    /// the address panel. ProxyServer opens the join panel and starts matchmaking at once, since it
    /// has no input to wait for.
    /// </summary>
    public void BeginOnlineFlow(GameType _gameType)
    {
        if (!ixleTorManager || ixleTorManager.PlayerMode != PlayerMode.OnlinePvP)
        {
            return;
        }

        pendingOnlineGameType = RankedGameType;

        switch (connectionMode)
        {
            case OnlineConnectionMode.Relay:
                BeginOnlineSignInFlow();
                break;
            case OnlineConnectionMode.DirectServer:
                OpenJoinPanel();
                break;
            case OnlineConnectionMode.ProxyServer:
                OpenJoinPanel();
                JoinOnlineMatch();
                break;
        }
    }

    /// <summary>
    /// Hosting exists only over relay, so the other modes are redirected to the join panel.
    /// </summary>
    public void OpenHostPanel()
    {
        if (!CanShowOnlineUi())
        {
            return;
        }

        if (connectionMode != OnlineConnectionMode.Relay)
        {
            OpenJoinPanel();
            return;
        }

        SetStatusText("Ready to host.");
        ApplyUIState(OnlineUIState.Hosting);
    }

    public void OpenJoinPanel()
    {
        if (!CanShowOnlineUi())
        {
            return;
        }

        ConfigureJoinInputForCurrentMode();
        SetJoinStatusText(GetJoinStatusPrompt());
        ApplyUIState(OnlineUIState.Joining);
    }

    /// <summary>
    /// Only relay mode has a host/join choice screen, so in the other modes "back" leaves the
    /// online flow entirely.
    /// </summary>
    public void BackToOnlineChoice()
    {
        if (!CanShowOnlineUi())
        {
            return;
        }

        if (connectionMode != OnlineConnectionMode.Relay)
        {
            BackToHome();
            return;
        }

        ApplyUIState(OnlineUIState.SessionChoice);
    }

    /// <summary>
    /// The leave call is chosen from the session controller's live network mode, not from
    /// connectionMode. When no relay or dedicated session is active, the duel flow coordinator
    /// returns home instead.
    /// </summary>
    public void BackToHome()
    {
        if (sfxAndUIAudioController) sfxAndUIAudioController.PlayMatchmakingExit();
        if (musicController) musicController.PlayMenuMusic();

        if (sessionController != null && sessionController.NetworkMode == NetworkMode.Relay)
        {
            onlineSessionBridge?.LeaveOnlineMatch();
        }
        else if (sessionController != null && sessionController.NetworkMode == NetworkMode.DedicatedServer)
        {
            dedicatedOnlineSessionBridge?.LeaveDedicatedMatch();
        }
        else
        {
            duelMatchFlowCoordinator?.ReturnToHome();
        }

        ApplyUIState(OnlineUIState.Hidden);
    }

    /// <summary>
    /// Proxy matchmaking cancellation is fire-and-forget, so the UI is hidden and the busy flags
    /// are cleared without waiting for the cancel request to finish.
    /// </summary>
    public void CancelOnlineFlow()
    {
        if (connectionMode == OnlineConnectionMode.ProxyServer)
        {
            CancelProxyMatchmaking();
        }

        if (sessionController != null && sessionController.NetworkMode == NetworkMode.Relay)
        {
            onlineSessionBridge?.LeaveOnlineMatch();
        }
        else if (sessionController != null && sessionController.NetworkMode == NetworkMode.DedicatedServer)
        {
            dedicatedOnlineSessionBridge?.LeaveDedicatedMatch();
        }

        isCreatingHostSession = false;
        isJoiningSession = false;
        ApplyUIState(OnlineUIState.Hidden);
    }

    /// <summary>
    /// Passes canRetry false, so the retry button is hidden and RetryOnlineSignIn ignores presses
    /// until a later error allows retry.
    /// </summary>
    public void ShowRankedSessionRequired()
    {
        ShowError("No account session is available. Return to the title screen to retry signing in, then try again.", canRetry: false);
    }

    /// <summary>
    /// The retry always restarts from sign-in. In non-relay modes BeginOnlineSignInFlow sends the
    /// user straight to the join panel.
    /// </summary>
    public void RetryOnlineSignIn()
    {
        if (!canRetryLastError)
        {
            return;
        }

        pendingOnlineGameType = RankedGameType;
        BeginOnlineSignInFlow();
    }

    /// <summary>
    /// One button serves two roles: once the relay bridge reports that the host can start, it
    /// confirms the match; before that, it creates a host session.
    /// </summary>
    public void HandleHostPrimaryAction()
    {
        if (onlineSessionBridge != null && onlineSessionBridge.CanHostStartMatch)
        {
            SetStatusText("Starting match...");
            onlineSessionBridge.ConfirmHostStartMatch();
            RefreshHostPrimaryButton();
            return;
        }

        HostOnlineMatch();
    }

    /// <summary>
    /// The async void method returns to the caller at the first await. Success is reported by the
    /// HostSessionCreated event and failure by SessionFailed or the transport failure event, not by
    /// this method.
    /// </summary>
    public async void HostOnlineMatch()
    {
        if (relaySessionCoordinator == null || !CanShowOnlineUi())
        {
            return;
        }

        isCreatingHostSession = true;
        SetStatusText("Creating relay session...");
        ApplyUIState(OnlineUIState.Hosting);
        RefreshHostPrimaryButton();

        try
        {
            await relaySessionCoordinator.HostOnlinePvPAsync(pendingOnlineGameType);
        }
        catch (Exception)
        {
            // The coordinator emits the user-facing error.
        }
    }

    /// <summary>
    /// ProxyServer skips the empty-input check because its input field is hidden. For the other
    /// modes the text is trimmed, so "  ABC  " is sent as "ABC".
    /// </summary>
    public async void JoinOnlineMatch()
    {
        if (!CanShowOnlineUi())
        {
            return;
        }

        string joinTarget = joinCodeInput != null
            ? joinCodeInput.text?.Trim() ?? string.Empty
            : string.Empty;

        if (connectionMode != OnlineConnectionMode.ProxyServer &&
            string.IsNullOrWhiteSpace(joinTarget))
        {
            ShowError(connectionMode == OnlineConnectionMode.DirectServer
                ? "Host and port are required."
                : "Join code is required.");
            return;
        }

        isJoiningSession = true;
        SetJoinStatusText(GetJoinProgressStatus());
        ApplyUIState(OnlineUIState.Joining);
        RefreshJoinButton();

        // Exceptions from the awaited coordinators are swallowed here. The proxy path catches its
        // own exceptions inside BeginProxyServerFlowInternalAsync and shows them itself.
        try
        {
            switch (connectionMode)
            {
                case OnlineConnectionMode.DirectServer:
                    if (dedicatedSessionCoordinator == null)
                    {
                        ShowError("Dedicated server connection is unavailable.");
                        return;
                    }

                    // An input that fails to parse, for example "myhost" with no port, shows the
                    // format hint. ShowError also clears isJoiningSession, which was set just
                    // above.
                    if (!TryParseDedicatedConnectionInfo(
                        joinTarget,
                        pendingOnlineGameType,
                        out DedicatedServerConnectInfo connectInfo))
                    {
                        ShowError("Use host:port or host:port|session|player|token.");
                        return;
                    }

                    await dedicatedSessionCoordinator.ConnectToDedicatedServerAsync(connectInfo);
                    break;

                case OnlineConnectionMode.ProxyServer:
                    await BeginProxyServerFlowAsync();
                    break;

                default:
                    if (relaySessionCoordinator == null)
                    {
                        return;
                    }

                    await relaySessionCoordinator.JoinOnlinePvPAsync(joinTarget, pendingOnlineGameType);
                    break;
            }
        }
        catch (Exception)
        {
            // The coordinator emits the user-facing error.
        }
    }

    /// <summary>
    /// In relay mode this shows a loading panel while the bootstrap service signs in. If the
    /// SignedIn event also fires, ShowSessionChoice runs twice, which only repeats the same text
    /// and state. If sign-in ends without IsSignedIn and without an exception, the loading panel
    /// stays until some event changes it.
    /// </summary>
    private async void BeginOnlineSignInFlow()
    {
        if (connectionMode != OnlineConnectionMode.Relay)
        {
            OpenJoinPanel();
            return;
        }

        if (relayBootstrapService == null)
        {
            return;
        }

        SetStatusText("Signing in...");
        ApplyUIState(OnlineUIState.SigningIn);

        try
        {
            await relayBootstrapService.EnsureInitializedAndSignedInAsync();

            if (relayBootstrapService.IsSignedIn)
            {
                ShowSessionChoice();
            }
        }
        catch (Exception)
        {
            // The bootstrap service emits the user-facing error.
        }
    }

    /// <summary>
    /// Relay shows the host/join choice. The other two modes go straight to the join panel, because
    /// they have no host option.
    /// </summary>
    private void ShowSessionChoice()
    {
        ConfigureJoinInputForCurrentMode();
        switch (connectionMode)
        {
            case OnlineConnectionMode.Relay:
                SetStatusText("Choose host or join.");
                ApplyUIState(OnlineUIState.SessionChoice);
                break;
            case OnlineConnectionMode.DirectServer:
                SetStatusText("Connect to a dedicated server.");
                ApplyUIState(OnlineUIState.Joining);
                break;
            case OnlineConnectionMode.ProxyServer:
                SetStatusText("Requesting a match through api.matchservice.example.");
                ApplyUIState(OnlineUIState.Joining);
                break;
        }
    }

    /// <summary>
    /// Every public entry point is guarded by this check, so online panels never open unless the
    /// manager exists and is in online PvP mode.
    /// </summary>
    private bool CanShowOnlineUi()
    {
        return ixleTorManager != null && ixleTorManager.PlayerMode == PlayerMode.OnlinePvP;
    }

    private void HandleSignedIn()
    {
        ShowSessionChoice();
    }

    private void HandleBootstrapFailed(string message)
    {
        ShowError(message);
    }

    private void HandleSessionFailed(string message)
    {
        ShowError(message);
    }

    private void HandleRelayTransportFailed(string message)
    {
        ShowError(message);
    }

    /// <summary>
    /// The join code and session id shown here are what the host passes to the opponent. Clearing
    /// the busy flag before the refresh lets the host button reflect the lobby state instead of the
    /// creating state.
    /// </summary>
    private void HandleHostSessionCreated(RelayConnectionInfo connectionInfo)
    {
        isCreatingHostSession = false;

        if (hostJoinCodeText != null)
        {
            hostJoinCodeText.text = connectionInfo.JoinCode;
        }

        if (hostSessionIdText != null)
        {
            hostSessionIdText.text = connectionInfo.SessionId;
        }

        SetStatusText("Waiting for opponent...");
        ApplyUIState(OnlineUIState.Hosting);
        RefreshHostPrimaryButton();
    }

    /// <summary>
    /// The input field is overwritten with the code returned by the coordinator, so the joined code
    /// stays visible.
    /// </summary>
    private void HandleClientSessionJoined(RelayConnectionInfo connectionInfo)
    {
        isJoiningSession = false;

        if (joinCodeInput != null)
        {
            joinCodeInput.text = connectionInfo.JoinCode;
        }

        SetJoinStatusText("Connected. Waiting for host...");
        ApplyUIState(OnlineUIState.Joining);
        RefreshJoinButton();
    }

    /// <summary>
    /// The client only reacts when the network controller says it is client-only and one of the
    /// dedicated modes is active. Without a matchmaking panel the match starts at once. With one,
    /// the match-found sequence plays first, and the match starts when that sequence completes, at
    /// the server-given start tick.
    /// </summary>
    private void HandleDedicatedMatchStartReceived(ushort serverCurrentTick, ushort startTick)
    {
        if (sessionController == null ||
            !sessionController.IsClientOnly ||
            ixleTorManager == null)
        {
            return;
        }

        if (connectionMode != OnlineConnectionMode.DirectServer &&
            connectionMode != OnlineConnectionMode.ProxyServer)
        {
            return;
        }

        if (matchmakingPanelController == null)
        {
            ixleTorManager.StartRemoteOnlineMatch(startTick);
            return;
        }

        NetworkSessionConfig config = sessionController.SessionConfig;
        NetworkPlayerSlot playerSlot = sessionController.LocalPlayerSlot;
        PlayerProfileSnapshot localProfile = ResolveProfile(config, playerSlot);
        PlayerProfileSnapshot opponentProfile = ResolveProfile(
            config,
            ResolveOpponentSlot(playerSlot));

        // An empty local name gets a fallback profile. The opponent profile is used as resolved,
        // even when it is the default value.
        if (string.IsNullOrWhiteSpace(localProfile.displayName))
        {
            localProfile = PlayerProfileUtility.CreateLocalPlayerProfile("Player", "bronze_3");
        }

        // Removes itself on the first SequenceComplete call, so each start message starts the
        // match at most once. It captures startTick from this call.
        void HandleDedicatedSequenceComplete()
        {
            matchmakingPanelController.SequenceComplete -= HandleDedicatedSequenceComplete;
            if (ixleTorManager != null)
            {
                ixleTorManager.StartRemoteOnlineMatch(startTick);
            }
        }

        matchmakingPanelController.SequenceComplete += HandleDedicatedSequenceComplete;

        matchmakingPanelController.PlayMatchFoundSequence(localProfile, opponentProfile);
    }

    /// <summary>
    /// Maps a slot to the matching ticket profile in the session config. Any other slot, such as
    /// None, gives the default snapshot.
    /// </summary>
    private static PlayerProfileSnapshot ResolveProfile(
    NetworkSessionConfig config,
    NetworkPlayerSlot playerSlot)
    {
        return playerSlot switch
        {
            NetworkPlayerSlot.Bottom => config.bottomPlayerTicket.profile,
            NetworkPlayerSlot.Top => config.topPlayerTicket.profile,
            _ => default
        };
    }

    /// <summary>
    /// Bottom and Top swap. Any other value maps to None, which ResolveProfile then turns into a
    /// default profile.
    /// </summary>
    private static NetworkPlayerSlot ResolveOpponentSlot(NetworkPlayerSlot localSlot)
    {
        return localSlot switch
        {
            NetworkPlayerSlot.Bottom => NetworkPlayerSlot.Top,
            NetworkPlayerSlot.Top => NetworkPlayerSlot.Bottom,
            _ => NetworkPlayerSlot.None
        };
    }

    /// <summary>
    /// The buttons are refreshed first, because their enabled state and labels depend on the
    /// session state that just changed.
    /// </summary>
    private void HandleSessionStateChanged(NetworkSessionState updatedState)
    {
        RefreshHostPrimaryButton();
        RefreshJoinButton();

        switch (updatedState)
        {
            case NetworkSessionState.Lobby:
                // Reaching the lobby as a dedicated-server client counts as a successful connect.
                // It clears the busy flag and the stored error, so a later Failed state falls back
                // to the generic message.
                if (connectionMode != OnlineConnectionMode.Relay &&
                    sessionController != null &&
                    sessionController.NetworkMode == NetworkMode.DedicatedServer &&
                    sessionController.IsClientOnly)
                {
                    lastErrorMessage = string.Empty;
                    isJoiningSession = false;
                    SetJoinStatusText("Connected. Waiting for opponent...");
                    ApplyUIState(OnlineUIState.Joining);
                    if (matchmakingPanelController != null)
                        matchmakingPanelController.ShowSearching();
                }
                break;

            case NetworkSessionState.InMatch:
                ApplyUIState(OnlineUIState.Hidden);
                break;

            case NetworkSessionState.Offline:
            case NetworkSessionState.Disconnected:
                // Disconnects hide the panels only while still in online PvP mode, so a mode
                // change elsewhere is not overridden.
                if (ixleTorManager != null &&
                    ixleTorManager.PlayerMode == PlayerMode.OnlinePvP)
                {
                    ApplyUIState(OnlineUIState.Hidden);
                }
                break;

            case NetworkSessionState.Failed:
                // Shows the last error reported through ShowError, or "Online session failed."
                // when none is stored.
                ShowError(string.IsNullOrWhiteSpace(lastErrorMessage)
                    ? "Online session failed."
                    : lastErrorMessage);
                break;
        }
    }

    private void HandleRemotePeerConnected()
    {
        SetStatusText("Opponent connected. Start when ready.");
        RefreshHostPrimaryButton();
    }

    /// <summary>
    /// The count includes this client, so 1 or more means this client is connected and waiting. The
    /// text changes only while the join panel is visible.
    /// </summary>
    private void HandleDedicatedPlayerCountChanged(int connectedPlayers)
    {
        if (connectionMode != OnlineConnectionMode.DirectServer &&
            connectionMode != OnlineConnectionMode.ProxyServer)
        {
            return;
        }

        if (onlineJoinPanel == null || !onlineJoinPanel.activeInHierarchy)
        {
            return;
        }

        SetJoinStatusText(connectedPlayers >= 1
            ? "Connected. Waiting for opponent..."
            : "Connecting to dedicated server...");
    }

    /// <summary>
    /// The matchmaking panel gets every proxy status. The join status line gets it only while the
    /// join panel is visible.
    /// </summary>
    private void HandleProxyMatchmakingStatusChanged(string status)
    {
        if (connectionMode == OnlineConnectionMode.ProxyServer &&
            matchmakingPanelController != null)
        {
            matchmakingPanelController.SetSearchingStatus(status);
        }

        if (connectionMode != OnlineConnectionMode.ProxyServer ||
            onlineJoinPanel == null ||
            !onlineJoinPanel.activeInHierarchy)
        {
            return;
        }

        SetJoinStatusText(status);
    }

    private void HandleProxyMatchFound(NetworkMatchDescriptor _descriptor)
    {
        if (connectionMode != OnlineConnectionMode.ProxyServer || matchmakingPanelController == null)
        {
            return;
        }

        matchmakingPanelController.SetSearchingStatus("Match found. Preparing session...");
    }

    /// <summary>
    /// Every failure path ends here. It clears both busy flags so the buttons become usable again,
    /// and it turns a blank message into a generic one before storing it for later Failed states.
    /// </summary>
    private void ShowError(string message, bool canRetry = true)
    {
        isCreatingHostSession = false;
        isJoiningSession = false;
        canRetryLastError = canRetry;
        lastErrorMessage = string.IsNullOrWhiteSpace(message)
            ? "Online flow failed."
            : message;

        if (onlineErrorText)
        {
            onlineErrorText.text = lastErrorMessage;
        }

        ApplyUIState(OnlineUIState.Error);
    }

    /// <summary>
    /// Returns the internal task so JoinOnlineMatch can await the whole proxy flow.
    /// </summary>
    private Task BeginProxyServerFlowAsync()
    {
        return BeginProxyServerFlowInternalAsync();
    }

    /// <summary>
    /// The flow has two steps in order: first ask matchmaking for dedicated-server connect info,
    /// then connect with the service's timeout. A cancellation during either await is ignored here,
    /// because CancelOnlineFlow has already hidden the UI. Any other exception stops the searching
    /// display and shows its message.
    /// </summary>
    private async Task BeginProxyServerFlowInternalAsync()
    {
        if (proxyMatchmakingService == null)
        {
            ShowError("Proxy matchmaking service is unavailable.");
            return;
        }

        if (dedicatedSessionCoordinator == null)
        {
            ShowError("Dedicated server connection is unavailable.");
            return;
        }

        try
        {
            if (matchmakingPanelController != null)
            {
                matchmakingPanelController.ShowSearching();
            }

            DedicatedServerConnectInfo connectInfo = await proxyMatchmakingService.RequestDedicatedServerConnectInfoAsync();
            SetJoinStatusText("Connecting to match server...");
            await dedicatedSessionCoordinator.ConnectToDedicatedServerAsync(
                connectInfo,
                proxyMatchmakingService.ServerConnectTimeoutSeconds);
        }
        catch (OperationCanceledException)
        {
            // Handled by CancelOnlineFlow and the user's Back action.
        }
        catch (Exception exception)
        {
            matchmakingPanelController?.CancelSearching();
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Called without awaiting from CancelOnlineFlow. A failed cancel is only logged, because the
    /// UI has already been closed.
    /// </summary>
    private async void CancelProxyMatchmaking()
    {
        if (proxyMatchmakingService == null)
        {
            return;
        }

        try
        {
            await proxyMatchmakingService.CancelMatchmakingAsync();
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Could not cancel ranked matchmaking cleanly: {exception.Message}", this);
        }
    }

    /// <summary>
    /// Accepts "host:port" or "host:port|session|player|token". Example: "myhost:7777|s1|p1|t1"
    /// splits into 4 parts, giving host "myhost", port 7777 and three ids. "myhost:7777|s1" has 2
    /// parts and fails. The out value is always assigned, but it may be partly filled when false is
    /// returned.
    /// </summary>
    private static bool TryParseDedicatedConnectionInfo(
        string connectionTarget,
        GameType gameType,
        out DedicatedServerConnectInfo connectInfo)
    {
        connectInfo = new DedicatedServerConnectInfo
        {
            host = string.Empty,
            port = 0,
            sessionId = string.Empty,
            playerId = string.Empty,
            playerToken = string.Empty,
            gameType = gameType
        };

        string[] parts = connectionTarget.Split('|');
        if (parts.Length != 1 && parts.Length != 4)
        {
            return false;
        }

        string hostPortPart = parts[0].Trim();
        // The last colon is used, so "a:b:9000" gives host "a:b". ":9000" (index 0) and "myhost:"
        // (colon at the end) are both rejected.
        int separatorIndex = hostPortPart.LastIndexOf(':');
        if (separatorIndex <= 0 || separatorIndex >= hostPortPart.Length - 1)
        {
            return false;
        }

        string host = hostPortPart.Substring(0, separatorIndex).Trim();
        string portText = hostPortPart.Substring(separatorIndex + 1).Trim();
        connectInfo.host = host;
        // The port must fit ushort, so "myhost:70000" fails. connectInfo.host has already been
        // written even when this check fails.
        if (string.IsNullOrWhiteSpace(host) || !ushort.TryParse(portText, out ushort port))
        {
            return false;
        }

        connectInfo.port = port;

        if (parts.Length == 1)
        {
            return true;
        }

        connectInfo.sessionId = parts[1].Trim();
        connectInfo.playerId = parts[2].Trim();
        connectInfo.playerToken = parts[3].Trim();

        // In the four-part form all three ids must be non-blank. For example, "h:1| |p|t" fails.
        return !string.IsNullOrWhiteSpace(connectInfo.sessionId) &&
               !string.IsNullOrWhiteSpace(connectInfo.playerId) &&
               !string.IsNullOrWhiteSpace(connectInfo.playerToken);
    }

    /// <summary>
    /// At most one panel is active for any state, and Hidden also turns off the root. The retry
    /// button is only updated when entering Error, so it reflects the canRetry value from the
    /// ShowError call that just ran.
    /// </summary>
    private void ApplyUIState(OnlineUIState state)
    {
        bool uiIsVisible = state != OnlineUIState.Hidden;

        if (onlineRoot)
        {
            onlineRoot.SetActive(uiIsVisible);
        }

        if (onlineLoadingPanel)
        {
            onlineLoadingPanel.SetActive(state == OnlineUIState.SigningIn);
        }

        if (onlineSessionChoicePanel)
        {
            onlineSessionChoicePanel.SetActive(state == OnlineUIState.SessionChoice);
        }

        if (onlineHostPanel)
        {
            onlineHostPanel.SetActive(state == OnlineUIState.Hosting);
        }

        if (onlineJoinPanel)
        {
            onlineJoinPanel.SetActive(state == OnlineUIState.Joining);
        }

        if (onlineErrorPanel)
        {
            onlineErrorPanel.SetActive(state == OnlineUIState.Error);
        }

        if (state == OnlineUIState.Error && onlineRetryButton)
        {
            onlineRetryButton.gameObject.SetActive(canRetryLastError);
        }

        RefreshHostPrimaryButton();
        RefreshJoinButton();
    }

    private void SetStatusText(string message)
    {
        if (onlineStatusText)
        {
            onlineStatusText.text = message;
        }
    }

    private void SetJoinStatusText(string message)
    {
        if (joinSessionStatusText)
        {
            joinSessionStatusText.text = message;
        }
    }

    /// <summary>
    /// Relay codes accept letters and digits only, up to 16 characters. The dedicated address uses
    /// standard text with a limit of 0, which TextMeshPro treats as no limit, so the '|', ':' and
    /// '.' characters can be typed. Proxy mode hides the input.
    /// </summary>
    private void ConfigureJoinInputForCurrentMode()
    {
        if (onlineJoinTitleText != null)
        {
            onlineJoinTitleText.text = connectionMode switch
            {
                OnlineConnectionMode.Relay => "Join Match",
                OnlineConnectionMode.DirectServer => "Connect to Server",
                OnlineConnectionMode.ProxyServer => "Find Match",
                _ => "Join Match"
            };
        }

        if (joinCodeTitleText != null)
        {
            joinCodeTitleText.text = connectionMode switch
            {
                OnlineConnectionMode.Relay => "Join Code",
                OnlineConnectionMode.DirectServer => "Server Address",
                OnlineConnectionMode.ProxyServer => "Matchmaking",
                _ => "Join Code"
            };
        }

        if (joinCodeInput == null)
        {
            return;
        }

        bool showInput = connectionMode != OnlineConnectionMode.ProxyServer;
        joinCodeInput.gameObject.SetActive(showInput);
        joinCodeInput.contentType = connectionMode == OnlineConnectionMode.DirectServer
            ? TMP_InputField.ContentType.Standard
            : TMP_InputField.ContentType.Alphanumeric;
        joinCodeInput.characterLimit = connectionMode == OnlineConnectionMode.DirectServer ? 0 : 16;

        if (joinCodeInput.placeholder is TMP_Text placeholderText)
        {
            placeholderText.text = connectionMode switch
            {
                OnlineConnectionMode.Relay => "Enter code",
                OnlineConnectionMode.DirectServer => "127.0.0.1:7777|session|player|token",
                OnlineConnectionMode.ProxyServer => "Looking for match...",
                _ => string.Empty
            };
        }
    }

    /// <summary>
    /// The label order is "Start Match" when the bridge allows starting, else "Waiting..." as relay
    /// authority in the lobby, else "Create Match". The button is clickable when starting is
    /// possible, or when neither waiting nor creating. For example, during creation before the
    /// lobby, canStart and waitingForOpponent are false but isCreatingHostSession is true, so the
    /// button is disabled.
    /// </summary>
    private void RefreshHostPrimaryButton()
    {
        if (!hostPrimaryButton)
        {
            return;
        }

        bool canStart = onlineSessionBridge != null && onlineSessionBridge.CanHostStartMatch;
        bool waitingForOpponent = sessionController &&
                                  sessionController.NetworkMode == NetworkMode.Relay &&
                                  sessionController.IsAuthority &&
                                  sessionController.SessionState == NetworkSessionState.Lobby;

        if (hostPrimaryButtonLabel)
        {
            hostPrimaryButtonLabel.text = canStart
                ? "Start Match"
                : waitingForOpponent
                    ? "Waiting..."
                    : "Create Match";
        }

        // Only the exact waiting text is replaced, so other status messages, such as errors or
        // "Starting match...", are left as they are.
        if (canStart && onlineStatusText && onlineStatusText.text == "Waiting for opponent...")
        {
            onlineStatusText.text = "Opponent connected. Start when ready.";
        }

        hostPrimaryButton.interactable = canStart || (!waitingForOpponent && !isCreatingHostSession);
    }

    /// <summary>
    /// A client waiting in the lobby has nothing left to submit, so the button is hidden. Proxy
    /// mode never shows it. When shown, it is disabled while a join is in progress.
    /// </summary>
    private void RefreshJoinButton()
    {
        if (!joinPrimaryButton)
        {
            return;
        }

        bool waitingForRelayHost = sessionController &&
                                   sessionController.NetworkMode != default(NetworkMode) &&
                                   sessionController.IsClientOnly &&
                                   sessionController.SessionState == NetworkSessionState.Lobby;

        bool showButton = !waitingForRelayHost;
        if (connectionMode == OnlineConnectionMode.ProxyServer)
        {
            showButton = false;
        }

        joinPrimaryButton.gameObject.SetActive(showButton);
        if (showButton)
        {
            joinPrimaryButton.interactable = !isJoiningSession;
        }
    }

    private string GetJoinStatusPrompt()
    {
        return connectionMode switch
        {
            OnlineConnectionMode.Relay => "Enter a join code.",
            OnlineConnectionMode.DirectServer => "Enter host:port or host:port|session|player|token.",
            OnlineConnectionMode.ProxyServer => "Looking for match...",
            _ => string.Empty
        };
    }

    private string GetJoinProgressStatus()
    {
        return connectionMode switch
        {
            OnlineConnectionMode.Relay => "Joining relay session...",
            OnlineConnectionMode.DirectServer => "Connecting to dedicated server...",
            OnlineConnectionMode.ProxyServer => "Looking for match...",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Resolves references before the first refresh so the panels and buttons start hidden and
    /// configured for the inspector's mode.
    /// </summary>
    private void Awake()
    {
        ResolveReferences();
        ConfigureJoinInputForCurrentMode();
        ApplyUIState(OnlineUIState.Hidden);
    }

    /// <summary>
    /// Runs in the editor when serialized values change, so empty reference slots are refilled
    /// without entering play mode.
    /// </summary>
    private void OnValidate()
    {
        ResolveReferences();
    }

    /// <summary>
    /// Subscribes to the instances held at this moment. OnDisable removes handlers from the
    /// instances held when it runs, so the two match when no reference changes while the component
    /// is enabled.
    /// </summary>
    private void OnEnable()
    {
        if (relayBootstrapService != null)
        {
            relayBootstrapService.SignedIn += HandleSignedIn;
            relayBootstrapService.BootstrapFailed += HandleBootstrapFailed;
        }

        if (relaySessionCoordinator != null)
        {
            relaySessionCoordinator.HostSessionCreated += HandleHostSessionCreated;
            relaySessionCoordinator.ClientSessionJoined += HandleClientSessionJoined;
            relaySessionCoordinator.SessionFailed += HandleSessionFailed;
        }

        if (relayTransportService != null)
        {
            relayTransportService.RelayTransportFailed += HandleRelayTransportFailed;
        }

        if (dedicatedSessionCoordinator != null)
        {
            dedicatedSessionCoordinator.SessionFailed += HandleSessionFailed;
        }

        if (sessionController != null)
        {
            sessionController.SessionStateChanged += HandleSessionStateChanged;
        }

        if (onlineSessionBridge != null)
        {
            onlineSessionBridge.RemotePeerConnected += HandleRemotePeerConnected;
        }

        if (dedicatedOnlineSessionBridge != null)
        {
            dedicatedOnlineSessionBridge.PlayerCountChanged += HandleDedicatedPlayerCountChanged;
            dedicatedOnlineSessionBridge.MatchStartReceived += HandleDedicatedMatchStartReceived;
        }

        if (proxyMatchmakingService != null)
        {
            proxyMatchmakingService.StatusChanged += HandleProxyMatchmakingStatusChanged;
            proxyMatchmakingService.MatchFound += HandleProxyMatchFound;
        }

        ConfigureJoinInputForCurrentMode();
        RefreshHostPrimaryButton();
        RefreshJoinButton();
    }

    private void OnDisable()
    {
        if (relayBootstrapService != null)
        {
            relayBootstrapService.SignedIn -= HandleSignedIn;
            relayBootstrapService.BootstrapFailed -= HandleBootstrapFailed;
        }

        if (relaySessionCoordinator != null)
        {
            relaySessionCoordinator.HostSessionCreated -= HandleHostSessionCreated;
            relaySessionCoordinator.ClientSessionJoined -= HandleClientSessionJoined;
            relaySessionCoordinator.SessionFailed -= HandleSessionFailed;
        }

        if (relayTransportService != null)
        {
            relayTransportService.RelayTransportFailed -= HandleRelayTransportFailed;
        }

        if (dedicatedSessionCoordinator != null)
        {
            dedicatedSessionCoordinator.SessionFailed -= HandleSessionFailed;
        }

        if (sessionController != null)
        {
            sessionController.SessionStateChanged -= HandleSessionStateChanged;
        }

        if (onlineSessionBridge != null)
        {
            onlineSessionBridge.RemotePeerConnected -= HandleRemotePeerConnected;
        }

        if (dedicatedOnlineSessionBridge != null)
        {
            dedicatedOnlineSessionBridge.PlayerCountChanged -= HandleDedicatedPlayerCountChanged;
            dedicatedOnlineSessionBridge.MatchStartReceived -= HandleDedicatedMatchStartReceived;
        }

        if (proxyMatchmakingService != null)
        {
            proxyMatchmakingService.StatusChanged -= HandleProxyMatchmakingStatusChanged;
            proxyMatchmakingService.MatchFound -= HandleProxyMatchFound;
        }
    }

    /// <summary>
    /// Overwrites the service references directly, with no resolve and no resubscription. The
    /// matchmaking panel reference is not touched.
    /// </summary>
    public void SetDependencies(
        IxleTorManager manager,
        NetworkSessionController updatedSessionController,
        RelayBootstrapService updatedRelayBootstrapService,
        RelaySessionCoordinator updatedRelaySessionCoordinator,
        RelayTransportService updatedRelayTransportService,
        RelayOnlineSessionBridge updatedOnlineSessionBridge,
        DedicatedServerSessionCoordinator updatedDedicatedSessionCoordinator,
        DedicatedServerOnlineSessionBridge updatedDedicatedOnlineSessionBridge,
        ProxyMatchmakingService updatedProxyMatchmakingService = null)
    {
        ixleTorManager = manager;
        sessionController = updatedSessionController;
        relayBootstrapService = updatedRelayBootstrapService;
        relaySessionCoordinator = updatedRelaySessionCoordinator;
        relayTransportService = updatedRelayTransportService;
        onlineSessionBridge = updatedOnlineSessionBridge;
        dedicatedSessionCoordinator = updatedDedicatedSessionCoordinator;
        dedicatedOnlineSessionBridge = updatedDedicatedOnlineSessionBridge;
        proxyMatchmakingService = updatedProxyMatchmakingService;
    }

    /// <summary>
    /// Each reference is replaced by the result of ComponentResolver.ResolveFromSelfOrParents,
    /// which is given the current value. Both Awake and OnValidate run this.
    /// </summary>
    private void ResolveReferences()
    {
        ixleTorManager = ComponentResolver.ResolveFromSelfOrParents(this, ixleTorManager);
        sessionController = ComponentResolver.ResolveFromSelfOrParents(this, sessionController);
        relayBootstrapService = ComponentResolver.ResolveFromSelfOrParents(this, relayBootstrapService);
        relaySessionCoordinator = ComponentResolver.ResolveFromSelfOrParents(this, relaySessionCoordinator);
        relayTransportService = ComponentResolver.ResolveFromSelfOrParents(this, relayTransportService);
        onlineSessionBridge = ComponentResolver.ResolveFromSelfOrParents(this, onlineSessionBridge);
        dedicatedSessionCoordinator = ComponentResolver.ResolveFromSelfOrParents(this, dedicatedSessionCoordinator);
        dedicatedOnlineSessionBridge = ComponentResolver.ResolveFromSelfOrParents(this, dedicatedOnlineSessionBridge);
        proxyMatchmakingService = ComponentResolver.ResolveFromSelfOrParents(this, proxyMatchmakingService);
        matchmakingPanelController = ComponentResolver.ResolveFromSelfOrParents(this, matchmakingPanelController);
    }
}
