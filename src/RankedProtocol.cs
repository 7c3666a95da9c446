using System;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Flat convenience DTO for one compact Ranked loadout strip.
/// </summary>
[Serializable]
public sealed class RankedPlayerLoadout
{
    public string wardenId;
    public string wardenSkinId;
    public string breakerSkinId;
    public string brickSkinId;
    public string wallSkinId;
    public string falloutSkinId;
    public string fieldSkinId;

    /// <summary>
    /// Null maps to null, so a missing loadout passes straight through to the strip view.
    /// </summary>
    public static RankedPlayerLoadout FromAccountLoadout(AccountLoadout loadout)
    {
        if (loadout == null)
        {
            return null;
        }

        // One field for each AccountLoadout slot; a slot added there must also be copied here, or
        // it is lost.
        return new RankedPlayerLoadout
        {
            wardenId = loadout.WardenId,
            wardenSkinId = loadout.WardenSkinId,
            breakerSkinId = loadout.BreakerSkinId,
            brickSkinId = loadout.BrickSkinId,
            wallSkinId = loadout.WallSkinId,
            falloutSkinId = loadout.FalloutSkinId,
            fieldSkinId = loadout.FieldSkinId
        };
    }
}

/// <summary>
/// Flat convenience DTO for a player's currently displayed Ranked identity.
/// </summary>
[Serializable]
public sealed class RankedPlayerIdentity
{
    public string playerId;
    public string displayName;
    public string profileIconId;
    public string profileBorderId;
    public RankedPlayerLoadout loadout;
}

/// <summary>
/// One per-Season Ranked state for one Player.
/// </summary>
[Serializable]
public sealed class RankedRankState
{
    public string playerId;
    public string seasonId;
    public string rankId;
    public int rankProgress;
    public int winStreak;
    public int lossStreak;
    public int crownPromotionWins;
    public int crownLossStreak;
    public bool bronzeOnboardingComplete;
}

/// <summary>
/// Rank a Player reached in an archived Season.
/// </summary>
[Serializable]
public sealed class RankedSeasonHistoryEntry
{
    public string seasonId;
    public string rankId;
}
