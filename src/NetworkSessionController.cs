/*
 * Holds the session's NetworkSessionConfig and NetworkSessionState and publishes their changes.
 * Config writes from the relay, dedicated server, dedicated client and per-field update methods
 * all pass through ApplySessionConfig, which runs SanitizeConfig and then raises
 * SessionConfigChanged. State writes go through SetSessionState, which raises SessionStateChanged
 * only when the value differs. The Configure methods rebuild the config from a mode default and
 * set a matching state, while the Update and Set methods edit selected fields of the current
 * config. Properties such as IsAuthority and IsClientOnly are read from the config's role.
 */
using System;
using UnityEngine;

public sealed class NetworkSessionController : MonoBehaviour
{
    [Header("Session")]
    [SerializeField] private NetworkSessionConfig sessionConfig = NetworkSessionConfig.CreateLocalDefault();
    /// <summary>
    /// Serialized so the inspector can set a starting state. At runtime, code in this class changes
    /// it only through SetSessionState.
    /// </summary>
    [SerializeField] private NetworkSessionState sessionState;

    public event Action<NetworkSessionState> SessionStateChanged;
    public event Action<NetworkSessionConfig> SessionConfigChanged;

    public NetworkSessionConfig SessionConfig => sessionConfig;

    public NetworkSessionState SessionState => sessionState;

    public NetworkMode NetworkMode => SessionConfig.networkMode;

    public NetworkPlayerSlot LocalPlayerSlot => SessionConfig.localPlayerSlot;

    /// <summary>
    /// Every mode except Local counts as online, including the dedicated modes.
    /// </summary>
    public bool IsOnline => SessionConfig.networkMode != NetworkMode.Local;

    /// <summary>
    /// True for the Host and DedicatedServer roles. After sanitizing, a Local config always has the
    /// Host role, so it counts as authority.
    /// </summary>
    public bool IsAuthority => SessionConfig.authorityRole is
        NetworkAuthorityRole.Host or
        NetworkAuthorityRole.DedicatedServer;

    /// <summary>
    /// True only for the Client role; Host and DedicatedServer are never client-only.
    /// </summary>
    public bool IsClientOnly => SessionConfig.authorityRole == NetworkAuthorityRole.Client;

    private void Awake()
    {
        SanitizeConfig();
        SetSessionState(sessionState);
    }

    private void OnValidate()
    {
        SanitizeConfig();
    }

    /// <summary>
    /// Replaces the whole config with the relay-host default, so fields not passed here, such as
    /// tickets and visuals, take that default's values. The state then moves to Lobby.
    /// </summary>
    public void ConfigureRelayHost(
        PlayerMode playerMode,
        GameType gameType,
        BoardType boardType,
        string sessionId,
        string joinCode)
    {
        NetworkSessionConfig nextConfig = NetworkSessionConfig.CreateRelayHostDefault();
        nextConfig.playerMode = playerMode;
        nextConfig.gameType = gameType;
        nextConfig.boardType = boardType;
        nextConfig.sessionId = sessionId;
        nextConfig.joinCode = joinCode;
        ApplySessionConfig(nextConfig);
        SetSessionState(NetworkSessionState.Lobby);
    }

    /// <summary>
    /// Works like the host version but starts from the client default for the given slot. boardType
    /// is left at that default's value.
    /// </summary>
    public void ConfigureRelayClient(
        PlayerMode playerMode,
        GameType gameType,
        string sessionId,
        string joinCode,
        NetworkPlayerSlot localPlayerSlot)
    {
        NetworkSessionConfig nextConfig = NetworkSessionConfig.CreateRelayClientDefault(localPlayerSlot);
        nextConfig.playerMode = playerMode;
        nextConfig.gameType = gameType;
        nextConfig.sessionId = sessionId;
        nextConfig.joinCode = joinCode;
        ApplySessionConfig(nextConfig);
        SetSessionState(NetworkSessionState.Lobby);
    }

    /// <summary>
    /// Only the local slot changes, and SanitizeConfig may still override it. For example, a Local
    /// config always ends with Bottom, and a non-client dedicated config ends with None.
    /// </summary>
    public void UpdateLocalPlayerSlot(NetworkPlayerSlot updatedLocalPlayerSlot)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.localPlayerSlot = updatedLocalPlayerSlot;
        ApplySessionConfig(nextConfig);
    }

    /// <summary>
    /// Edits four match fields and keeps everything else. maxPlayers is still raised to the mode's
    /// minimum by SanitizeConfig; for example, 0 becomes 2 in DedicatedServer mode.
    /// </summary>
    public void UpdateMatchConfig(
        PlayerMode updatedPlayerMode,
        GameType updatedGameType,
        BoardType updatedBoardType,
        byte updatedMaxPlayers)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.playerMode = updatedPlayerMode;
        nextConfig.gameType = updatedGameType;
        nextConfig.boardType = updatedBoardType;
        nextConfig.maxPlayers = updatedMaxPlayers;
        ApplySessionConfig(nextConfig);
    }

    /// <summary>
    /// Applies a match descriptor without touching boardType. A null match or player id becomes an
    /// empty string, and the two ticket slots are pinned to Bottom and Top whatever they held
    /// before.
    /// </summary>
    public void UpdateMatchConfig(NetworkMatchDescriptor descriptor)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.playerMode = descriptor.playerMode;
        nextConfig.gameType = descriptor.gameType;
        nextConfig.maxPlayers = descriptor.maxPlayers;
        nextConfig.sessionId = descriptor.matchId ?? string.Empty;
        nextConfig.bottomPlayerTicket.playerSlot = NetworkPlayerSlot.Bottom;
        nextConfig.bottomPlayerTicket.playerId = descriptor.bottomPlayerIdentity.playerId ?? string.Empty;
        nextConfig.bottomPlayerTicket.profile = descriptor.bottomPlayerIdentity.profile;
        nextConfig.topPlayerTicket.playerSlot = NetworkPlayerSlot.Top;
        nextConfig.topPlayerTicket.playerId = descriptor.topPlayerIdentity.playerId ?? string.Empty;
        nextConfig.topPlayerTicket.profile = descriptor.topPlayerIdentity.profile;
        // Each visual loadout is replaced only when the descriptor marks it configured. An
        // unconfigured entry keeps whatever the session already had.
        if (descriptor.bottomWardenVisuals.IsConfigured)
        {
            nextConfig.bottomWardenVisuals = descriptor.bottomWardenVisuals.Sanitized();
        }

        if (descriptor.topWardenVisuals.IsConfigured)
        {
            nextConfig.topWardenVisuals = descriptor.topWardenVisuals.Sanitized();
        }

        if (descriptor.bottomBrickVisuals.IsConfigured)
        {
            nextConfig.bottomBrickVisuals = descriptor.bottomBrickVisuals.Sanitized();
        }

        if (descriptor.topBrickVisuals.IsConfigured)
        {
            nextConfig.topBrickVisuals = descriptor.topBrickVisuals.Sanitized();
        }

        if (descriptor.bottomBreakerVisuals.IsConfigured)
        {
            nextConfig.bottomBreakerVisuals = descriptor.bottomBreakerVisuals.Sanitized();
        }

        if (descriptor.topBreakerVisuals.IsConfigured)
        {
            nextConfig.topBreakerVisuals = descriptor.topBreakerVisuals.Sanitized();
        }

        if (descriptor.bottomFalloutVisuals.IsConfigured)
        {
            nextConfig.bottomFalloutVisuals = descriptor.bottomFalloutVisuals.Sanitized();
        }

        if (descriptor.topFalloutVisuals.IsConfigured)
        {
            nextConfig.topFalloutVisuals = descriptor.topFalloutVisuals.Sanitized();
        }

        if (descriptor.bottomFieldVisuals.IsConfigured)
        {
            nextConfig.bottomFieldVisuals = descriptor.bottomFieldVisuals.Sanitized();
        }

        if (descriptor.topFieldVisuals.IsConfigured)
        {
            nextConfig.topFieldVisuals = descriptor.topFieldVisuals.Sanitized();
        }
        // All of the descriptor's changes are applied at once, so listeners get a single
        // SessionConfigChanged.
        ApplySessionConfig(nextConfig);
    }

    public void UpdateLocalAbilityKinds(
        WardenAbilityKind bottomAbilityKind,
        WardenAbilityKind topAbilityKind)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        // Both sides' manual ability kinds change together in one config event.
        nextConfig.bottomManualAbilityKind = bottomAbilityKind;
        nextConfig.topManualAbilityKind = topAbilityKind;
        ApplySessionConfig(nextConfig);
    }

    public void UpdateWardenVisuals(
        WardenVisualLoadout bottomVisuals,
        WardenVisualLoadout topVisuals)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        // Loadouts are sanitized here and again inside ApplySessionConfig. The visual update
        // methods below follow the same pattern, each replacing the bottom and top loadouts
        // together.
        nextConfig.bottomWardenVisuals = bottomVisuals.Sanitized();
        nextConfig.topWardenVisuals = topVisuals.Sanitized();
        ApplySessionConfig(nextConfig);
    }

    public void UpdateBrickVisuals(
        BrickVisualLoadout bottomVisuals,
        BrickVisualLoadout topVisuals)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.bottomBrickVisuals = bottomVisuals.Sanitized();
        nextConfig.topBrickVisuals = topVisuals.Sanitized();
        ApplySessionConfig(nextConfig);
    }

    public void UpdateFieldVisuals(
        FieldVisualLoadout bottomVisuals,
        FieldVisualLoadout topVisuals)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.bottomFieldVisuals = bottomVisuals.Sanitized();
        nextConfig.topFieldVisuals = topVisuals.Sanitized();
        ApplySessionConfig(nextConfig);
    }

    public void UpdateBreakerVisuals(
        BreakerVisualLoadout bottomVisuals,
        BreakerVisualLoadout topVisuals)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.bottomBreakerVisuals = bottomVisuals.Sanitized();
        nextConfig.topBreakerVisuals = topVisuals.Sanitized();
        ApplySessionConfig(nextConfig);
    }

    public void UpdateFalloutVisuals(
        FalloutVisualLoadout bottomVisuals,
        FalloutVisualLoadout topVisuals)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.bottomFalloutVisuals = bottomVisuals.Sanitized();
        nextConfig.topFalloutVisuals = topVisuals.Sanitized();
        ApplySessionConfig(nextConfig);
    }

    public void SetLocalPlayerTickets(
        NetworkPlayerConnectionTicket bottomTicket,
        NetworkPlayerConnectionTicket topTicket)
    {
        NetworkSessionConfig nextConfig = SessionConfig;
        // Tickets are stored as given, unlike the descriptor overload of UpdateMatchConfig, which
        // pins their slots.
        nextConfig.bottomPlayerTicket = bottomTicket;
        nextConfig.topPlayerTicket = topTicket;
        ApplySessionConfig(nextConfig);
    }

    public void ConfigureDedicatedServerIdle()
    {
        // Resets to the dedicated-server default in the Offline state. This is the state
        // DedicatedServerSessionCoordinator sets before opening its transport.
        ApplySessionConfig(NetworkSessionConfig.CreateDedicatedServerDefault());
        SetSessionState(NetworkSessionState.Offline);
    }

    public void ConfigureDedicatedServer(ServerSessionConfig dedicatedSessionConfig)
    {
        // Rebuilds from the dedicated-server default and copies every match, ticket, bot, ability
        // and visual field from the assigned session, then enters Lobby.
        NetworkSessionConfig nextConfig = NetworkSessionConfig.CreateDedicatedServerDefault();
        nextConfig.playerMode = dedicatedSessionConfig.playerMode;
        nextConfig.gameType = dedicatedSessionConfig.gameType;
        nextConfig.boardType = dedicatedSessionConfig.boardType;
        nextConfig.maxPlayers = dedicatedSessionConfig.maxPlayers;
        nextConfig.tickRate = dedicatedSessionConfig.tickRate;
        nextConfig.snapshotRate = dedicatedSessionConfig.snapshotRate;
        nextConfig.matchSeed = dedicatedSessionConfig.matchSeed;
        nextConfig.sessionId = dedicatedSessionConfig.sessionId;
        nextConfig.bottomPlayerTicket = dedicatedSessionConfig.bottomPlayerTicket;
        nextConfig.topPlayerTicket = dedicatedSessionConfig.topPlayerTicket;
        nextConfig.botConfigs = dedicatedSessionConfig.botConfigs;
        nextConfig.bottomManualAbilityKind = dedicatedSessionConfig.bottomManualAbilityKind;
        nextConfig.topManualAbilityKind = dedicatedSessionConfig.topManualAbilityKind;
        nextConfig.bottomWardenVisuals = dedicatedSessionConfig.bottomWardenVisuals.Sanitized();
        nextConfig.topWardenVisuals = dedicatedSessionConfig.topWardenVisuals.Sanitized();
        nextConfig.bottomBrickVisuals = dedicatedSessionConfig.bottomBrickVisuals.Sanitized();
        nextConfig.topBrickVisuals = dedicatedSessionConfig.topBrickVisuals.Sanitized();
        nextConfig.bottomBreakerVisuals = dedicatedSessionConfig.bottomBreakerVisuals.Sanitized();
        nextConfig.topBreakerVisuals = dedicatedSessionConfig.topBreakerVisuals.Sanitized();
        nextConfig.bottomFalloutVisuals = dedicatedSessionConfig.bottomFalloutVisuals.Sanitized();
        nextConfig.topFalloutVisuals = dedicatedSessionConfig.topFalloutVisuals.Sanitized();
        nextConfig.bottomFieldVisuals = dedicatedSessionConfig.bottomFieldVisuals.Sanitized();
        nextConfig.topFieldVisuals = dedicatedSessionConfig.topFieldVisuals.Sanitized();
        ApplySessionConfig(nextConfig);
        SetSessionState(NetworkSessionState.Lobby);
    }

    public void ConfigureDedicatedClient(DedicatedServerConnectInfo connectInfo)
    {
        // The player mode is fixed to OnlinePvP. A null session id, player id or token becomes an
        // empty string, and the state moves to Connecting.
        NetworkSessionConfig nextConfig = NetworkSessionConfig.CreateDedicatedClientDefault();
        nextConfig.playerMode = PlayerMode.OnlinePvP;
        nextConfig.gameType = connectInfo.gameType;
        nextConfig.sessionId = connectInfo.sessionId ?? string.Empty;
        nextConfig.localPlayerId = connectInfo.playerId ?? string.Empty;
        nextConfig.localPlayerToken = connectInfo.playerToken ?? string.Empty;
        ApplySessionConfig(nextConfig);
        SetSessionState(NetworkSessionState.Connecting);
    }

    public void ApplyDedicatedServerWelcome(NetworkServerWelcome welcome)
    {
        // Merges the values the server assigned into the current config without changing state.
        // The client's own player id, token and game type stay as configured.
        NetworkSessionConfig nextConfig = SessionConfig;
        nextConfig.sessionId = welcome.AcceptedSessionId ?? string.Empty;
        nextConfig.localPlayerSlot = welcome.AssignedPlayerSlot;
        nextConfig.tickRate = welcome.ServerTickRate;
        nextConfig.snapshotRate = welcome.SnapshotRate;
        nextConfig.matchSeed = welcome.MatchSeed;
        nextConfig.bottomPlayerTicket = welcome.BottomPlayerTicket;
        nextConfig.topPlayerTicket = welcome.TopPlayerTicket;
        ApplySessionConfig(nextConfig);
    }

    /// <summary>
    /// In this class, every config write except SanitizeConfig's own passes through here, so
    /// listeners always receive the sanitized config.
    /// </summary>
    private void ApplySessionConfig(NetworkSessionConfig updatedConfig)
    {
        sessionConfig = updatedConfig;
        SanitizeConfig();
        SessionConfigChanged?.Invoke(SessionConfig);
    }

    /// <summary>
    /// Raises both events with the current values even if nothing changed, so listeners that
    /// attached later can receive the present config and state.
    /// </summary>
    public void AttachRuntimeState()
    {
        SanitizeConfig();
        SessionConfigChanged?.Invoke(SessionConfig);
        SessionStateChanged?.Invoke(SessionState);
    }

    private void SetSessionState(NetworkSessionState updatedState)
    {
        // A request for the current state is ignored. For example, MarkLobby right after a
        // Configure method that already set Lobby raises no second event.
        if (SessionState == updatedState)
        {
            return;
        }

        sessionState = updatedState;
        SessionStateChanged?.Invoke(SessionState);
    }

    public void MarkConnecting()
    {
        SetSessionState(NetworkSessionState.Connecting);
    }

    public void MarkLobby()
    {
        SetSessionState(NetworkSessionState.Lobby);
    }

    public void MarkInMatch()
    {
        SetSessionState(NetworkSessionState.InMatch);
    }

    public void MarkDisconnecting()
    {
        SetSessionState(NetworkSessionState.Disconnecting);
    }

    public void MarkDisconnected()
    {
        SetSessionState(NetworkSessionState.Disconnected);
    }

    public void MarkFailed()
    {
        SetSessionState(NetworkSessionState.Failed);
    }

    /// <summary>
    /// Applies its rules in order. A tickRate below 1 becomes 60, all ten visual loadouts are
    /// sanitized, and then the network mode decides the role, slot and player-count minimum.
    /// </summary>
    private void SanitizeConfig()
    {
        NetworkSessionConfig nextConfig = SessionConfig;

        if (nextConfig.tickRate < 1)
        {
            nextConfig.tickRate = 60;
        }

        nextConfig.bottomWardenVisuals = nextConfig.bottomWardenVisuals.Sanitized();
        nextConfig.topWardenVisuals = nextConfig.topWardenVisuals.Sanitized();
        nextConfig.bottomBrickVisuals = nextConfig.bottomBrickVisuals.Sanitized();
        nextConfig.topBrickVisuals = nextConfig.topBrickVisuals.Sanitized();
        nextConfig.bottomBreakerVisuals = nextConfig.bottomBreakerVisuals.Sanitized();
        nextConfig.topBreakerVisuals = nextConfig.topBreakerVisuals.Sanitized();
        nextConfig.bottomFalloutVisuals = nextConfig.bottomFalloutVisuals.Sanitized();
        nextConfig.topFalloutVisuals = nextConfig.topFalloutVisuals.Sanitized();
        nextConfig.bottomFieldVisuals = nextConfig.bottomFieldVisuals.Sanitized();
        nextConfig.topFieldVisuals = nextConfig.topFieldVisuals.Sanitized();

        // Local play always hosts from the Bottom slot with at least one player; for example,
        // maxPlayers 0 becomes 1.
        if (nextConfig.networkMode == NetworkMode.Local)
        {
            nextConfig.authorityRole = NetworkAuthorityRole.Host;
            nextConfig.localPlayerSlot = NetworkPlayerSlot.Bottom;
            nextConfig.maxPlayers = (byte)Mathf.Max(nextConfig.maxPlayers, 1);
            sessionConfig = nextConfig;
            return;
        }

        // Any mode other than Local and DedicatedServer keeps its role, slot and player count
        // unchanged.
        if (nextConfig.networkMode != NetworkMode.DedicatedServer)
        {
            sessionConfig = nextConfig;
            return;
        }

        // A dedicated session needs at least two players, so maxPlayers 0 or 1 becomes 2.
        // Mathf.Max works on int, and the result is cast back to byte.
        nextConfig.maxPlayers = (byte)Mathf.Max(nextConfig.maxPlayers, 2);
        // A dedicated client keeps its role and slot, such as the slot applied by
        // ApplyDedicatedServerWelcome.
        if (nextConfig.authorityRole == NetworkAuthorityRole.Client)
        {
            sessionConfig = nextConfig;
            return;
        }

        // Any non-client role in dedicated mode, including Host, becomes DedicatedServer with no
        // local player slot.
        nextConfig.authorityRole = NetworkAuthorityRole.DedicatedServer;
        nextConfig.localPlayerSlot = NetworkPlayerSlot.None;
        sessionConfig = nextConfig;
    }
}
