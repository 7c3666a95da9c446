/*
 * Carries every setting a local or networked match session needs. These are the transport mode and
 * role, the local player's slot and credentials, the match rules, two per-slot connection tickets,
 * bot entries, each side's manual ability and each side's visual loadouts. Fields come in
 * bottom/top pairs, and the accessors pick one by slot: sanitized visuals for Bottom or Top,
 * defaults for any other slot. The two TryGetAssignedTicket overloads find a ticket either by slot
 * or by id and token. Five factory methods build presets for local play, relay host and client,
 * and dedicated server and client. Each starts from default, so any field it does not set is zero
 * or null.
 */
using System;

[Serializable]
public struct NetworkSessionConfig
{
    public NetworkMode networkMode;
    public NetworkAuthorityRole authorityRole;
    public NetworkPlayerSlot localPlayerSlot;
    /// <summary>
    /// The local player's id and token; every factory sets both to empty strings rather than null.
    /// </summary>
    public string localPlayerId;
    public string localPlayerToken;
    public PlayerMode playerMode;
    public GameType gameType;
    public BoardType boardType;
    /// <summary>
    /// maxPlayers, tickRate and snapshotRate are bytes, so each is capped at 255.
    /// </summary>
    public byte maxPlayers;
    /// <summary>
    /// Tick and snapshot rates are kept apart: the dedicated presets tick at 60 but send 30
    /// snapshots, while the local and relay presets use 60 for both.
    /// </summary>
    public byte tickRate;
    public byte snapshotRate;
    public uint matchSeed;
    public string sessionId;
    public string joinCode;
    /// <summary>
    /// Bottom and top tickets are stored by value; HasAssignedDedicatedPlayers and both lookups
    /// read their IsAssigned and Matches.
    /// </summary>
    public NetworkPlayerConnectionTicket bottomPlayerTicket;
    public NetworkPlayerConnectionTicket topPlayerTicket;
    /// <summary>
    /// Can be null on a config not built by a factory; every factory sets an empty array instead.
    /// </summary>
    public ServerBotConfig[] botConfigs;
    /// <summary>
    /// Manual ability for each side; every preset starts both sides on Missile.
    /// </summary>
    public WardenAbilityKind bottomManualAbilityKind;
    public WardenAbilityKind topManualAbilityKind;
    public WardenVisualLoadout bottomWardenVisuals;
    public WardenVisualLoadout topWardenVisuals;
    public BrickVisualLoadout bottomBrickVisuals;
    public BrickVisualLoadout topBrickVisuals;
    public BreakerVisualLoadout bottomBreakerVisuals;
    public BreakerVisualLoadout topBreakerVisuals;
    public FalloutVisualLoadout bottomFalloutVisuals;
    public FalloutVisualLoadout topFalloutVisuals;
    public FieldVisualLoadout bottomFieldVisuals;
    public FieldVisualLoadout topFieldVisuals;

    public bool HasAssignedDedicatedPlayers
    {
        get
        {
            // True when either side has an assigned ticket, so one assigned player is enough.
            return bottomPlayerTicket.IsAssigned || topPlayerTicket.IsAssigned;
        }
    }

    public NetworkPlayerIdentity BottomPlayerIdentity
    {
        get
        {
            // Built from the ticket whether or not it is assigned; an unassigned ticket yields its
            // default playerId and profile.
            return new NetworkPlayerIdentity(NetworkPlayerSlot.Bottom, bottomPlayerTicket.playerId, bottomPlayerTicket.profile);
        }
    }

    public NetworkPlayerIdentity TopPlayerIdentity
    {
        get
        {
            return new NetworkPlayerIdentity(NetworkPlayerSlot.Top, topPlayerTicket.playerId, topPlayerTicket.profile);
        }
    }

    /// <summary>
    /// Returns the Sanitized result for Bottom or Top and a fresh default for any other slot, such
    /// as None. The four visual getters below follow the same pattern.
    /// </summary>
    public WardenVisualLoadout GetWardenVisuals(NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return bottomWardenVisuals.Sanitized();
            case NetworkPlayerSlot.Top:
                return topWardenVisuals.Sanitized();
            default:
                return WardenVisualLoadout.CreateDefault();
        }
    }

    public BrickVisualLoadout GetBrickVisuals(NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return bottomBrickVisuals.Sanitized();
            case NetworkPlayerSlot.Top:
                return topBrickVisuals.Sanitized();
            default:
                return BrickVisualLoadout.CreateDefault();
        }
    }

    public FieldVisualLoadout GetFieldVisuals(NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return bottomFieldVisuals.Sanitized();
            case NetworkPlayerSlot.Top:
                return topFieldVisuals.Sanitized();
            default:
                return FieldVisualLoadout.CreateDefault();
        }
    }

    public BreakerVisualLoadout GetBreakerVisuals(NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return bottomBreakerVisuals.Sanitized();
            case NetworkPlayerSlot.Top:
                return topBreakerVisuals.Sanitized();
            default:
                return BreakerVisualLoadout.CreateDefault();
        }
    }

    public FalloutVisualLoadout GetFalloutVisuals(NetworkPlayerSlot playerSlot)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                return bottomFalloutVisuals.Sanitized();
            case NetworkPlayerSlot.Top:
                return topFalloutVisuals.Sanitized();
            default:
                return FalloutVisualLoadout.CreateDefault();
        }
    }

    /// <summary>
    /// The out ticket is filled for Bottom and Top even when unassigned, so only the return value
    /// tells an assigned ticket from an empty one.
    /// </summary>
    public bool TryGetAssignedTicket(NetworkPlayerSlot playerSlot, out NetworkPlayerConnectionTicket ticket)
    {
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                ticket = bottomPlayerTicket;
                break;
            case NetworkPlayerSlot.Top:
                ticket = topPlayerTicket;
                break;
            default:
                ticket = default(NetworkPlayerConnectionTicket);
                break;
        }

        return ticket.IsAssigned;
    }

    public bool TryGetAssignedTicket(string playerId, string playerToken, out NetworkPlayerConnectionTicket ticket)
    {
        // Bottom is checked first, so if both tickets match the same id and token, the bottom
        // ticket is returned.
        if (bottomPlayerTicket.Matches(playerId, playerToken))
        {
            ticket = bottomPlayerTicket;
            return true;
        }

        if (topPlayerTicket.Matches(playerId, playerToken))
        {
            ticket = topPlayerTicket;
            return true;
        }

        // With no match, the out ticket is left at its default.
        ticket = default(NetworkPlayerConnectionTicket);
        return false;
    }

    public static NetworkSessionConfig CreateLocalDefault()
    {
        // Starting from default zeroes every field, so any field a preset skips keeps its zero or
        // null value.
        NetworkSessionConfig config = default(NetworkSessionConfig);
        config.networkMode = NetworkMode.Local;
        config.authorityRole = NetworkAuthorityRole.Host;
        config.localPlayerSlot = NetworkPlayerSlot.Bottom;
        config.localPlayerId = string.Empty;
        config.localPlayerToken = string.Empty;
        // Local preset: one player against AI, board explicitly Standard, and tick and snapshot
        // rates of 60.
        config.playerMode = PlayerMode.PvAI;
        config.gameType = GameType.SingleBall;
        config.boardType = BoardType.Standard;
        config.maxPlayers = 1;
        config.tickRate = 60;
        config.snapshotRate = 60;
        config.matchSeed = 0;
        config.sessionId = string.Empty;
        config.joinCode = string.Empty;
        config.bottomPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.topPlayerTicket = default(NetworkPlayerConnectionTicket);
        // An empty array rather than null, so botConfigs.Length can be read on any fresh preset.
        config.botConfigs = Array.Empty<ServerBotConfig>();
        config.bottomManualAbilityKind = WardenAbilityKind.Missile;
        config.topManualAbilityKind = WardenAbilityKind.Missile;
        config.bottomWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.topWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.bottomBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.topBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.bottomBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.topBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.bottomFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.topFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.bottomFieldVisuals = FieldVisualLoadout.CreateDefault();
        config.topFieldVisuals = FieldVisualLoadout.CreateDefault();
        return config;
    }

    public static NetworkSessionConfig CreateRelayHostDefault()
    {
        // Relay host preset: bottom slot, online PvP for two players, rates of 60 and 60.
        // boardType is not set here, so it keeps default(BoardType), as in the three presets
        // below.
        NetworkSessionConfig config = default(NetworkSessionConfig);
        config.networkMode = NetworkMode.Relay;
        config.authorityRole = NetworkAuthorityRole.Host;
        config.localPlayerSlot = NetworkPlayerSlot.Bottom;
        config.localPlayerId = string.Empty;
        config.localPlayerToken = string.Empty;
        config.playerMode = PlayerMode.OnlinePvP;
        config.gameType = GameType.SingleBall;
        config.maxPlayers = 2;
        config.tickRate = 60;
        config.snapshotRate = 60;
        config.matchSeed = 0;
        config.sessionId = string.Empty;
        config.joinCode = string.Empty;
        config.bottomPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.topPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.botConfigs = Array.Empty<ServerBotConfig>();
        config.bottomManualAbilityKind = WardenAbilityKind.Missile;
        config.topManualAbilityKind = WardenAbilityKind.Missile;
        config.bottomWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.topWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.bottomBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.topBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.bottomBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.topBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.bottomFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.topFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.bottomFieldVisuals = FieldVisualLoadout.CreateDefault();
        config.topFieldVisuals = FieldVisualLoadout.CreateDefault();
        return config;
    }

    public static NetworkSessionConfig CreateRelayClientDefault(NetworkPlayerSlot localPlayerSlot)
    {
        NetworkSessionConfig config = default(NetworkSessionConfig);
        config.networkMode = NetworkMode.Relay;
        config.authorityRole = NetworkAuthorityRole.Client;
        // The relay client is the only preset whose local slot comes from the caller.
        config.localPlayerSlot = localPlayerSlot;
        config.localPlayerId = string.Empty;
        config.localPlayerToken = string.Empty;
        config.playerMode = PlayerMode.OnlinePvP;
        config.gameType = GameType.SingleBall;
        config.maxPlayers = 2;
        config.tickRate = 60;
        config.snapshotRate = 60;
        config.matchSeed = 0;
        config.sessionId = string.Empty;
        config.joinCode = string.Empty;
        config.bottomPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.topPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.botConfigs = Array.Empty<ServerBotConfig>();
        config.bottomManualAbilityKind = WardenAbilityKind.Missile;
        config.topManualAbilityKind = WardenAbilityKind.Missile;
        config.bottomWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.topWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.bottomBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.topBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.bottomBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.topBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.bottomFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.topFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.bottomFieldVisuals = FieldVisualLoadout.CreateDefault();
        config.topFieldVisuals = FieldVisualLoadout.CreateDefault();
        return config;
    }

    public static NetworkSessionConfig CreateDedicatedServerDefault()
    {
        // Dedicated server preset: server role with no local slot, two players, and 30 snapshots
        // against a tick rate of 60.
        NetworkSessionConfig config = default(NetworkSessionConfig);
        config.networkMode = NetworkMode.DedicatedServer;
        config.authorityRole = NetworkAuthorityRole.DedicatedServer;
        config.localPlayerSlot = NetworkPlayerSlot.None;
        config.localPlayerId = string.Empty;
        config.localPlayerToken = string.Empty;
        config.playerMode = PlayerMode.OnlinePvP;
        config.gameType = GameType.SingleBall;
        config.maxPlayers = 2;
        config.tickRate = 60;
        config.snapshotRate = 30;
        config.matchSeed = 0;
        config.sessionId = string.Empty;
        config.joinCode = string.Empty;
        config.bottomPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.topPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.botConfigs = Array.Empty<ServerBotConfig>();
        config.bottomManualAbilityKind = WardenAbilityKind.Missile;
        config.topManualAbilityKind = WardenAbilityKind.Missile;
        config.bottomWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.topWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.bottomBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.topBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.bottomBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.topBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.bottomFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.topFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.bottomFieldVisuals = FieldVisualLoadout.CreateDefault();
        config.topFieldVisuals = FieldVisualLoadout.CreateDefault();
        return config;
    }

    public static NetworkSessionConfig CreateDedicatedClientDefault()
    {
        NetworkSessionConfig config = default(NetworkSessionConfig);
        // The dedicated client uses the DedicatedServer network mode with a Client role. Like the
        // server preset, it has no local slot and rates of 60 and 30.
        config.networkMode = NetworkMode.DedicatedServer;
        config.authorityRole = NetworkAuthorityRole.Client;
        config.localPlayerSlot = NetworkPlayerSlot.None;
        config.localPlayerId = string.Empty;
        config.localPlayerToken = string.Empty;
        config.playerMode = PlayerMode.OnlinePvP;
        config.gameType = GameType.SingleBall;
        config.maxPlayers = 2;
        config.tickRate = 60;
        config.snapshotRate = 30;
        config.matchSeed = 0;
        config.sessionId = string.Empty;
        config.joinCode = string.Empty;
        config.bottomPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.topPlayerTicket = default(NetworkPlayerConnectionTicket);
        config.botConfigs = Array.Empty<ServerBotConfig>();
        config.bottomManualAbilityKind = WardenAbilityKind.Missile;
        config.topManualAbilityKind = WardenAbilityKind.Missile;
        config.bottomWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.topWardenVisuals = WardenVisualLoadout.CreateDefault();
        config.bottomBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.topBrickVisuals = BrickVisualLoadout.CreateDefault();
        config.bottomBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.topBreakerVisuals = BreakerVisualLoadout.CreateDefault();
        config.bottomFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.topFalloutVisuals = FalloutVisualLoadout.CreateDefault();
        config.bottomFieldVisuals = FieldVisualLoadout.CreateDefault();
        config.topFieldVisuals = FieldVisualLoadout.CreateDefault();
        return config;
    }
}
