/*
 * Holds one session assignment from a heartbeat reply and turns it into a ServerSessionConfig.
 * JsonUtility fills the public fields by name, leaving absent ones at their defaults.
 * ToSessionConfig copies the scalar settings and tickets across. It groups each side's skin id
 * strings into one visual loadout value per side and category. It resolves an unset board type for
 * online PvP.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class AssignedSessionResponse
{
    public string sessionId;
    public PlayerMode playerMode;
    public GameType gameType;
    public BoardType boardType;
    public byte maxPlayers;
    public byte tickRate;
    public byte snapshotRate;
    public uint matchSeed;
    public WardenAbilityKind bottomManualAbilityKind;
    public WardenAbilityKind topManualAbilityKind;
    public string bottomWardenId;
    public string bottomWardenSkinId;
    public string topWardenId;
    public string topWardenSkinId;
    public string bottomBrickSkinId;
    public string topBrickSkinId;
    public string bottomBreakerSkinId;
    public string topBreakerSkinId;
    public string bottomFalloutSkinId;
    public string topFalloutSkinId;
    public string bottomFieldSkinId;
    public string topFieldSkinId;
    public NetworkPlayerConnectionTicket bottomPlayerTicket;
    public NetworkPlayerConnectionTicket topPlayerTicket;
    /// <summary>
    /// Arrays are reference types, so the config built below shares this array instead of holding
    /// its own copy.
    /// </summary>
    public ServerBotConfig[] botConfigs;

    /// <summary>
    /// Each call builds a fresh config. Bottom and top fields pair one-to-one with the same-named
    /// loadout fields, so adding a side-specific skin means adding both the string field here and
    /// its loadout line below.
    /// </summary>
    public ServerSessionConfig ToSessionConfig()
    {
        return new ServerSessionConfig
        {
            sessionId = sessionId,
            playerMode = playerMode,
            gameType = gameType,
            boardType = ResolveBoardType(),
            maxPlayers = maxPlayers,
            tickRate = tickRate,
            snapshotRate = snapshotRate,
            matchSeed = matchSeed,
            bottomPlayerTicket = bottomPlayerTicket,
            topPlayerTicket = topPlayerTicket,
            botConfigs = botConfigs,
            bottomManualAbilityKind = bottomManualAbilityKind,
            topManualAbilityKind = topManualAbilityKind,
            bottomWardenVisuals = new WardenVisualLoadout(bottomWardenId, bottomWardenSkinId),
            topWardenVisuals = new WardenVisualLoadout(topWardenId, topWardenSkinId),
            bottomBrickVisuals = new BrickVisualLoadout(bottomBrickSkinId),
            topBrickVisuals = new BrickVisualLoadout(topBrickSkinId),
            bottomBreakerVisuals = new BreakerVisualLoadout(bottomBreakerSkinId),
            topBreakerVisuals = new BreakerVisualLoadout(topBreakerSkinId),
            bottomFalloutVisuals = new FalloutVisualLoadout(bottomFalloutSkinId),
            topFalloutVisuals = new FalloutVisualLoadout(topFalloutSkinId),
            bottomFieldVisuals = new FieldVisualLoadout(bottomFieldSkinId),
            topFieldVisuals = new FieldVisualLoadout(topFieldSkinId)
        };
    }

    /// <summary>
    /// Keeps the received value unless it is the zero value and the mode is OnlinePvP. For example,
    /// 0 with OnlinePvP gives Standard, while 0 with any other mode stays 0, and any non-zero value
    /// is returned unchanged.
    /// </summary>
    private BoardType ResolveBoardType()
    {
        if (boardType != 0 || playerMode != PlayerMode.OnlinePvP)
        {
            return boardType;
        }

        return BoardType.Standard;
    }

}
