// Stand-in for the game's backend: the ranked hub of RankedClient and the ranked standing that finished matches update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>
/// One season on the game's rank ladder: three wins of progress rank a player up (paying the
/// rank-up reward), a loss takes one back.
/// </summary>
public sealed partial class BackendServer
{
    private const string SeasonId = "season_1";
    private const int WinsPerRank = 3;
    private const string RankUpRewardCurrencyId = "season_mark";
    private const int RankUpRewardAmount = 5;
    private const int MatchHistoryLength = 10;
    private const int LeaderboardLength = 20;

    private static readonly string[] Ladder =
    {
        "bronze_3", "bronze_2", "bronze_1",
        "silver_5", "silver_4", "silver_3", "silver_2", "silver_1",
        "gold_5", "gold_4", "gold_3", "gold_2", "gold_1",
        "rank_crown",
    };

    private void AddRankedRoutes()
    {
        Map("GET", "/ranked/hub", request => WithPlayer(request, player => Ok(RankedHubJson(player))));
    }

    private JsonObject RankedHubJson(PlayerRecord player)
    {
        int rankIndex = Array.IndexOf(Ladder, player.RankId);
        bool top = rankIndex == Ladder.Length - 1;
        return new JsonObject
        {
            ["rankState"] = RankStateJson(player),
            ["rankGuidance"] = new JsonObject
            {
                ["nextRankId"] = top ? string.Empty : Ladder[rankIndex + 1],
                ["rankUpRewardCurrencyId"] = RankUpRewardCurrencyId,
                ["rankUpRewardAmount"] = top ? 0 : RankUpRewardAmount,
                ["canRankUp"] = !top,
                ["canRankDown"] = false,
                ["winsToRankUp"] = top ? 0 : WinsPerRank - player.RankProgress,
                ["lossesToRankDown"] = 0,
            },
            ["currentLoadout"] = RankedLoadoutJson(player),
            ["matchHistory"] = new JsonArray(player.MatchHistory.Select(entry => entry.DeepClone()).ToArray()),
            ["seasonHistory"] = new JsonArray(),
            ["leaderboard"] = new JsonArray(playersByUser.Values
                .Where(candidate => candidate.Status != "deleted" && candidate.Wins + candidate.Losses > 0)
                .OrderByDescending(candidate => Array.IndexOf(Ladder, candidate.RankId))
                .ThenByDescending(candidate => candidate.RankProgress)
                .ThenByDescending(candidate => candidate.Wins)
                .Take(LeaderboardLength)
                .Select(candidate =>
                {
                    JsonObject entry = RankedIdentityJson(candidate);
                    entry["rankId"] = candidate.RankId;
                    entry["wins"] = candidate.Wins;
                    entry["losses"] = candidate.Losses;
                    entry["winStreak"] = candidate.WinStreak;
                    return (JsonNode)entry;
                })
                .ToArray()),
        };
    }

    private static JsonObject RankStateJson(PlayerRecord player)
    {
        return new JsonObject
        {
            ["playerId"] = player.PlayerId,
            ["seasonId"] = SeasonId,
            ["rankId"] = player.RankId,
            ["rankProgress"] = player.RankProgress,
            ["winStreak"] = player.WinStreak,
            ["lossStreak"] = player.LossStreak,
            ["crownPromotionWins"] = 0,
            ["crownLossStreak"] = 0,
            ["bronzeOnboardingComplete"] = player.Wins + player.Losses > 0,
            ["createdAt"] = Iso(player.CreatedAt),
            ["updatedAt"] = Iso(player.RankUpdatedAt),
        };
    }

    private static JsonObject RankedLoadoutJson(PlayerRecord player)
    {
        JsonObject loadout = LoadoutJson(player);
        loadout.Remove("playerId");
        loadout.Remove("updatedAt");
        return loadout;
    }

    private static JsonObject RankedIdentityJson(PlayerRecord player)
    {
        return new JsonObject
        {
            ["playerId"] = player.PlayerId,
            ["displayName"] = player.DisplayName,
            ["profileIconId"] = player.ProfileIconId,
            ["profileBorderId"] = player.ProfileBorderId,
            ["loadout"] = RankedLoadoutJson(player),
        };
    }

    /// <summary>
    /// Records one finished ranked match for both players, newest first in their histories: the bottom seat plays
    /// the azure side, the top seat the crimson.
    /// </summary>
    private static void RecordRankedResult(MatchSession session, PlayerRecord winner, PlayerRecord loser)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        winner.Wins++;
        winner.WinStreak++;
        winner.LossStreak = 0;
        winner.RankProgress++;
        int rankIndex = Array.IndexOf(Ladder, winner.RankId);
        if (winner.RankProgress >= WinsPerRank && rankIndex < Ladder.Length - 1)
        {
            winner.RankId = Ladder[rankIndex + 1];
            winner.RankProgress = 0;
            winner.Wallets[RankUpRewardCurrencyId] = winner.Wallets.GetValueOrDefault(RankUpRewardCurrencyId) + RankUpRewardAmount;
            winner.WalletsUpdatedAt = now;
        }

        loser.Losses++;
        loser.LossStreak++;
        loser.WinStreak = 0;
        loser.RankProgress = Math.Max(0, loser.RankProgress - 1);
        foreach (PlayerRecord player in new[] { winner, loser })
        {
            player.RankUpdatedAt = now;
            player.MatchHistory.Insert(0, new JsonObject
            {
                ["matchId"] = session.Id,
                ["completedAt"] = Iso(now),
                ["won"] = player == winner,
                ["azurePlayer"] = RankedIdentityJson(session.Bottom.Player),
                ["crimsonPlayer"] = RankedIdentityJson(session.Top.Player),
            });
            if (player.MatchHistory.Count > MatchHistoryLength)
            {
                player.MatchHistory.RemoveAt(MatchHistoryLength);
            }
        }
    }
}
