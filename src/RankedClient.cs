/*
 * Fetches the ranked hub snapshot for a signed-in player through an injected JSON HTTP client and
 * parses it with Unity's JsonUtility. The constructor fixes the hub endpoint once. Each
 * GetHubAsync call builds a bearer-authenticated GET with a fifteen-second timeout, and it turns a
 * failed, empty or null-parsed reply into an InvalidOperationException. The Serializable classes
 * below are the shapes JsonUtility fills from the response body.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// JSON client for ranked hub and character customization.
/// </summary>
public sealed class RankedClient
{
    private const int TimeoutSeconds = 15;
    private readonly IJsonHttpClient httpClient;
    private readonly string hubUrl;

    public RankedClient(string apiBaseUrl, IJsonHttpClient httpClient)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            throw new ArgumentException("API base URL is missing.", nameof(apiBaseUrl));
        }

        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Trimming trailing slashes avoids a double slash: bases ending in "/api/" and "/api" both
        // yield "/api/ranked/hub".
        hubUrl = apiBaseUrl.TrimEnd('/') + "/ranked/hub";
    }

    public async Awaitable<RankedHubSnapshot> GetHubAsync(
        AuthSession session,
        CancellationToken cancellationToken)
    {
        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        var headers = new Dictionary<string, string>
        {
            { "Authorization", "Bearer " + session.AccessToken },
            { "Accept", "application/json" }
        };

        var request = new JsonHttpRequest(
            hubUrl,
            "GET",
            string.Empty,
            TimeoutSeconds,
            headers);
        JsonHttpResponse response = await httpClient.SendAsync(request, cancellationToken);
        // A null response, a non-success status and a blank body all count as the same load
        // failure, so callers get one exception type and no attempt is made to parse empty text.
        if (response == null || !response.IsSuccess || string.IsNullOrWhiteSpace(response.Body))
        {
            throw new InvalidOperationException("Ranked hub data could not be loaded.");
        }

        RankedHubSnapshot snapshot = JsonUtility.FromJson<RankedHubSnapshot>(response.Body);
        return snapshot ?? throw new InvalidOperationException("Ranked hub returned invalid data.");
    }
}

[Serializable]
public sealed class RankedHubSnapshot
{
    public RankedRankState rankState;
    public RankedRankGuidance rankGuidance;
    public RankedPlayerLoadout currentLoadout;
    /// <summary>
    /// Empty-array initializers give a snapshot constructed in code iterable collections instead of
    /// null.
    /// </summary>
    public RankedMatchHistoryEntry[] matchHistory = Array.Empty<RankedMatchHistoryEntry>();
    public RankedSeasonHistoryEntry[] seasonHistory = Array.Empty<RankedSeasonHistoryEntry>();
    public RankedLeaderboardEntry[] leaderboard = Array.Empty<RankedLeaderboardEntry>();
}

[Serializable]
public sealed class RankedRankGuidance
{
    public string nextRankId;
    public string rankUpRewardCurrencyId;
    public int rankUpRewardAmount;
    public bool canRankUp;
    public bool canRankDown;
    public int winsToRankUp;
    public int lossesToRankDown;
}

[Serializable]
public sealed class RankedLeaderboardEntry
{
    public string playerId;
    public string displayName;
    public string profileIconId;
    public string profileBorderId;
    public RankedPlayerLoadout loadout;
    public string rankId;
    public int wins;
    public int losses;
    public int winStreak;
}
