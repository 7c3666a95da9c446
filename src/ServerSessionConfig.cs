/*
 * Describes one match a server hosts: its rules, the two player tickets, bot entries, each side's
 * manual ability and each side's visuals. Per-slot accessors return sanitized visuals for Bottom
 * or Top and defaults for any other slot. Bot lookups scan botConfigs for the first assigned entry
 * on a slot and treat a null array as having no bots.
 */
using System;

[Serializable]
public struct ServerSessionConfig
{
    public string sessionId;
    public PlayerMode playerMode;
    public GameType gameType;
    public BoardType boardType;
    public byte maxPlayers;
    public byte tickRate;
    public byte snapshotRate;
    public uint matchSeed;
    public NetworkPlayerConnectionTicket bottomPlayerTicket;
    public NetworkPlayerConnectionTicket topPlayerTicket;
    public ServerBotConfig[] botConfigs;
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

    public bool HasAssignedPlayers
    {
        get
        {
            // True when either ticket is assigned, so one assigned player is enough.
            return bottomPlayerTicket.IsAssigned || topPlayerTicket.IsAssigned;
        }
    }

    public NetworkPlayerIdentity GetPlayerIdentity(NetworkPlayerSlot playerSlot)
    {
        // Any slot other than Bottom or Top reads a default ticket, so the identity keeps the
        // requested slot but has a default playerId and profile.
        NetworkPlayerConnectionTicket ticket =
            playerSlot == NetworkPlayerSlot.Bottom
                ? bottomPlayerTicket
                : (playerSlot == NetworkPlayerSlot.Top ? topPlayerTicket : default(NetworkPlayerConnectionTicket));
        return new NetworkPlayerIdentity(playerSlot, ticket.playerId, ticket.profile);
    }

    /// <summary>
    /// Sanitized result for Bottom or Top, a fresh default for any other slot; the four getters
    /// below repeat this.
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

    public bool IsBotSlot(NetworkPlayerSlot playerSlot)
    {
        // A null array, as on a default struct, means no bots.
        if (botConfigs == null)
        {
            return false;
        }

        for (int i = 0; i < botConfigs.Length; i++)
        {
            // Entries that fail IsAssigned are skipped even when their slot matches. Because
            // IsAssigned needs Bottom or Top, asking about None always returns false.
            if (botConfigs[i].IsAssigned && botConfigs[i].playerSlot == playerSlot)
            {
                return true;
            }
        }

        return false;
    }

    public bool TryGetBotConfig(NetworkPlayerSlot playerSlot, out ServerBotConfig botConfig)
    {
        // The out value is set before any check, so it is default on every false return.
        botConfig = default(ServerBotConfig);
        if (botConfigs == null)
        {
            return false;
        }

        for (int i = 0; i < botConfigs.Length; i++)
        {
            // The first assigned entry for the slot wins; later entries for the same slot are
            // never returned.
            if (botConfigs[i].IsAssigned && botConfigs[i].playerSlot == playerSlot)
            {
                botConfig = botConfigs[i];
                return true;
            }
        }

        return false;
    }
}
