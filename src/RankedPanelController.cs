/*
 * Drives the Ranked hub panel, its three tabs and the views that show one player's ranked data.
 * OpenHub first requires a session, then reveals the online root and panel, selects the Match tab
 * and shows a locally resolved loadout at once. When asked, it starts RefreshAsync, which fetches
 * a hub snapshot through a RankedClient created on first use. Apply then hands the snapshot to the
 * rank texts, the loadout strip, the match and season history, and the leaderboard. One shared
 * CancellationTokenSource lets a newer refresh, or destruction, cancel the fetch still in flight.
 * Button listeners and the loadout and matchmaking events are attached in Awake and detached in
 * OnDestroy.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Scene-owned Ranked match hub.
/// The OnlineHUD background remains visible behind it; this controller owns only the panel.
/// </summary>
[DisallowMultipleComponent]
public sealed class RankedPanelController : MonoBehaviour
{
    /// <summary>
    /// The three mutually exclusive tabs. ShowTab activates exactly one of their panels and tints
    /// the tab images to match.
    /// </summary>
    private enum RankedTab : byte
    {
        Match,
        History,
        Leaderboard
    }

    [Header("Dependencies")]
    [SerializeField] private ApplicationStateProvider applicationStateProvider;
    [SerializeField] private AppEnvironmentProvider environmentProvider;
    [SerializeField] private MatchFlowCoordinator matchFlowCoordinator;
    [SerializeField] private OnlineUIController onlineUiController;
    [SerializeField] private MatchmakingPanelController matchmakingPanelController;
    [SerializeField] private LoadoutPanelController loadoutPanelController;
    [SerializeField] private RankVisualLibrary rankVisualLibrary;

    [Header("Panels")]
    [SerializeField] private GameObject onlineRoot;
    [SerializeField] private GameObject rankedPanelRoot;
    [SerializeField] private GameObject matchPanel;
    [SerializeField] private GameObject historyPanel;
    [SerializeField] private GameObject leaderboardPanel;
    [SerializeField] private GameObject rankPanel;

    [Header("Navigation")]
    [SerializeField] private Button dismissButton;
    [SerializeField] private Button matchTabButton;
    [SerializeField] private Button historyTabButton;
    [SerializeField] private Button leaderboardTabButton;
    [SerializeField] private Image matchTabImage;
    [SerializeField] private Image historyTabImage;
    [SerializeField] private Image leaderboardTabImage;
    [SerializeField] private Button viewRanksButton;
    [SerializeField] private Button findOpponentButton;
    [SerializeField] private Button changeLoadoutButton;

    [Header("Match")]
    [SerializeField] private Image currentLeagueImage;
    [SerializeField] private Image currentRankNumberImage;
    [SerializeField] private TMP_Text rankStatusText;
    [SerializeField] private TMP_Text nextRankText;
    [SerializeField] private TMP_Text rankRewardText;
    [SerializeField] private RankedLoadoutStripView loadoutStripView;

    [Header("History")]
    [SerializeField] private Sprite winSprite;
    [SerializeField] private Sprite lossSprite;
    /// <summary>
    /// Rows are fixed in the scene. Entries beyond the row count are never shown, and the
    /// empty-array default keeps the loops safe when nothing is assigned.
    /// </summary>
    [SerializeField] private RankedMatchHistoryRowView[] matchHistoryRows = Array.Empty<RankedMatchHistoryRowView>();
    [SerializeField] private TMP_Text noMatchHistoryText;
    [SerializeField] private RankedSeasonHistoryCardView[] seasonHistoryCards = Array.Empty<RankedSeasonHistoryCardView>();
    [SerializeField] private TMP_Text noSeasonHistoryText;

    [Header("Leaderboard")]
    [SerializeField] private RankedLeaderboardRowView[] leaderboardRows = Array.Empty<RankedLeaderboardRowView>();

    /// <summary>
    /// Created by the first successful RefreshAsync and reused after that. The API base URL is read
    /// only at creation, so later config changes do not reach it.
    /// </summary>
    private RankedClient rankedClient;
    /// <summary>
    /// Replaced by every refresh after the previous source is cancelled and disposed. It is
    /// cancelled one last time in OnDestroy.
    /// </summary>
    private CancellationTokenSource loadCancellation;
    private Color selectedTabColor;
    private Color unselectedTabColor;

    private void Awake()
    {
        // The tab colours are sampled from the scene as authored. Match's colour becomes
        // "selected" and History's becomes "unselected", so the scene must be saved with Match
        // looking selected; white and gray are used when an image is unassigned.
        selectedTabColor = matchTabImage ? matchTabImage.color : Color.white;
        unselectedTabColor = historyTabImage ? historyTabImage.color : Color.gray;
        // Starts with the empty-state texts showing and all rows and cards hidden until a snapshot
        // arrives.
        ClearVariableContent();
        BindButtons();
        if (loadoutPanelController)
        {
            loadoutPanelController.LoadoutChanged += HandleLoadoutChanged;
        }

        if (matchmakingPanelController)
        {
            matchmakingPanelController.SearchCancelled += ReturnFromMatchmaking;
        }
    }

    private void OnDestroy()
    {
        // Signals any pending hub fetch before the views it would fill are destroyed.
        loadCancellation?.Cancel();
        loadCancellation?.Dispose();
        if (loadoutPanelController)
        {
            loadoutPanelController.LoadoutChanged -= HandleLoadoutChanged;
        }

        if (matchmakingPanelController)
        {
            matchmakingPanelController.SearchCancelled -= ReturnFromMatchmaking;
        }

        UnbindButtons();
    }

    /// <summary>
    /// Parameterless entry point that always refreshes.
    /// </summary>
    public void OpenHub()
    {
        OpenHub(refresh: true);
    }

    public void OpenHub(bool refresh)
    {
        // Without a session the hub stays hidden, and the online UI is asked to show its
        // session-required state instead.
        if (!HasAccountSession(applicationStateProvider ? applicationStateProvider.Session : null))
        {
            SetRankedPanelVisible(false);
            onlineUiController?.ShowRankedSessionRequired();
            return;
        }
        if (onlineRoot)
        {
            onlineRoot.SetActive(true);
        }

        SetRankedPanelVisible(true);
        ShowTab(RankedTab.Match);
        // The local loadout appears immediately. A later snapshot's currentLoadout replaces it
        // through Apply.
        ApplyCurrentLocalLoadout();
        if (refresh)
        {
            RefreshAsync();
        }
    }

    /// <summary>
    /// Only a null check. Any non-null session counts, whatever its contents.
    /// </summary>
    internal static bool HasAccountSession(AuthSession session)
    {
        return session != null;
    }

    /// <summary>
    /// Runs when matchmaking search is cancelled. The online flow is torn down, then the hub
    /// reopens without refreshing, so the last loaded data stays on screen.
    /// </summary>
    public void ReturnFromMatchmaking()
    {
        onlineUiController?.CancelOnlineFlow();
        OpenHub(refresh: false);
    }

    /// <summary>
    /// Method groups create new delegate instances, but they compare equal by target and method, so
    /// UnbindButtons can remove them.
    /// </summary>
    private void BindButtons()
    {
        dismissButton?.onClick.AddListener(BackToHome);
        matchTabButton?.onClick.AddListener(ShowMatch);
        historyTabButton?.onClick.AddListener(ShowHistory);
        leaderboardTabButton?.onClick.AddListener(ShowLeaderboard);
        viewRanksButton?.onClick.AddListener(ToggleRanks);
        findOpponentButton?.onClick.AddListener(FindOpponent);
        changeLoadoutButton?.onClick.AddListener(OpenLoadout);
    }

    private void UnbindButtons()
    {
        dismissButton?.onClick.RemoveListener(BackToHome);
        matchTabButton?.onClick.RemoveListener(ShowMatch);
        historyTabButton?.onClick.RemoveListener(ShowHistory);
        leaderboardTabButton?.onClick.RemoveListener(ShowLeaderboard);
        viewRanksButton?.onClick.RemoveListener(ToggleRanks);
        findOpponentButton?.onClick.RemoveListener(FindOpponent);
        changeLoadoutButton?.onClick.RemoveListener(OpenLoadout);
    }

    /// <summary>
    /// Hides both the ranked panel and the online root before handing control back to the home
    /// flow.
    /// </summary>
    private void BackToHome()
    {
        SetRankedPanelVisible(false);
        if (onlineRoot)
        {
            onlineRoot.SetActive(false);
        }

        matchFlowCoordinator?.ReturnToHome();
    }

    private void ShowMatch() => ShowTab(RankedTab.Match);
    private void ShowHistory() => ShowTab(RankedTab.History);
    private void ShowLeaderboard() => ShowTab(RankedTab.Leaderboard);

    private void ShowTab(RankedTab tab)
    {
        matchPanel?.SetActive(tab == RankedTab.Match);
        historyPanel?.SetActive(tab == RankedTab.History);
        leaderboardPanel?.SetActive(tab == RankedTab.Leaderboard);

        if (matchTabImage)
        {
            matchTabImage.color = tab == RankedTab.Match ? selectedTabColor : unselectedTabColor;
        }

        if (historyTabImage)
        {
            historyTabImage.color = tab == RankedTab.History ? selectedTabColor : unselectedTabColor;
        }

        if (leaderboardTabImage)
        {
            leaderboardTabImage.color = tab == RankedTab.Leaderboard ? selectedTabColor : unselectedTabColor;
        }
    }

    /// <summary>
    /// Independent of the tab state, so the rank overlay can stay open while tabs are switched.
    /// </summary>
    private void ToggleRanks()
    {
        if (rankPanel)
        {
            rankPanel.SetActive(!rankPanel.activeSelf);
        }
    }

    /// <summary>
    /// The hub is hidden while searching. A cancelled search comes back through
    /// ReturnFromMatchmaking.
    /// </summary>
    private void FindOpponent()
    {
        SetRankedPanelVisible(false);
        onlineUiController?.BeginOnlineFlow(GameType.SingleBall);
    }

    private void SetRankedPanelVisible(bool visible)
    {
        if (rankedPanelRoot)
        {
            rankedPanelRoot.SetActive(visible);
        }
    }

    private void OpenLoadout()
    {
        loadoutPanelController?.OpenPanel();
    }

    /// <summary>
    /// This is async void, so every failure must be caught here. Cancellations are ignored, and
    /// other errors are logged, leaving the views cleared.
    /// </summary>
    private async void RefreshAsync()
    {
        // Cleared before loading so stale data is never shown, even when the early return below is
        // taken.
        ClearVariableContent();
        if (!applicationStateProvider || !environmentProvider ||
            applicationStateProvider.Session == null)
        {
            return;
        }

        // Cancels an earlier refresh so only the newest one reaches Apply.
        loadCancellation?.Cancel();
        loadCancellation?.Dispose();
        loadCancellation = new CancellationTokenSource();

        try
        {
            if (rankedClient == null)
            {
                rankedClient = new RankedClient(
                    environmentProvider.Config.ApiBaseUrl,
                    new UnityWebRequestJsonHttpClient());
            }

            Apply(await rankedClient.GetHubAsync(
                applicationStateProvider.Session,
                loadCancellation.Token));
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer hub refresh.
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"Ranked hub refresh failed: {ex.Message}", this);
        }
    }

    /// <summary>
    /// A missing snapshot or missing rank state resets every list view. Otherwise each section is
    /// applied, and the Apply* helpers treat null arrays as empty.
    /// </summary>
    private void Apply(RankedHubSnapshot snapshot)
    {
        if (snapshot?.rankState == null)
        {
            ClearVariableContent();
            return;
        }

        ApplyRank(snapshot.rankState, snapshot.rankGuidance);
        loadoutStripView?.Apply(snapshot.currentLoadout);
        ApplyMatchHistory(snapshot.matchHistory);
        ApplySeasonHistory(snapshot.seasonHistory);
        ApplyLeaderboard(snapshot.leaderboard);
    }

    /// <summary>
    /// Resets only the history and leaderboard views. The rank images, rank texts and loadout strip
    /// keep their last values.
    /// </summary>
    private void ClearVariableContent()
    {
        SetHistoryEmptyState(noMatchHistoryText, true);
        foreach (RankedMatchHistoryRowView row in matchHistoryRows)
        {
            if (row)
            {
                row.Clear();
            }
        }

        SetHistoryEmptyState(noSeasonHistoryText, true);
        foreach (RankedSeasonHistoryCardView card in seasonHistoryCards)
        {
            if (card)
            {
                card.Clear();
            }
        }

        foreach (RankedLeaderboardRowView row in leaderboardRows)
        {
            if (row)
            {
                row.Clear();
            }
        }
    }

    private void ApplyRank(RankedRankState rankState, RankedRankGuidance guidance)
    {
        // When the library cannot resolve rankId, both images keep their previous sprites.
        if (rankVisualLibrary && rankVisualLibrary.TryGetSprites(
                rankState.rankId,
                out Sprite leagueSprite,
                out Sprite numberSprite))
        {
            currentLeagueImage.sprite = leagueSprite;
            // The implicit bool on a Unity object hides the number image when the rank has no
            // number sprite.
            currentRankNumberImage.gameObject.SetActive(numberSprite);
            currentRankNumberImage.sprite = numberSprite;
        }

        if (guidance == null)
        {
            rankStatusText.text = "Rank status unavailable";
            nextRankText.text = "Next rank unavailable";
            rankRewardText.text = "—";
            return;
        }

        string nextRankId = guidance.nextRankId;
        rankStatusText.text = FormatRankStatus(guidance);
        // An empty nextRankId means the top rank. For example, "rank_gold_2" shows as "Next Rank:
        // Gold 2", and the reward shows the integer rankUpRewardAmount.
        nextRankText.text = string.IsNullOrEmpty(nextRankId)
            ? "Highest Rank"
            : "Next Rank: " + FormatRank(nextRankId);
        rankRewardText.text = string.IsNullOrEmpty(nextRankId)
            ? "—"
            : guidance.rankUpRewardAmount.ToString();
    }

    /// <summary>
    /// A null loadout turns into a null strip model, because FromAccountLoadout returns null for
    /// null input.
    /// </summary>
    private void HandleLoadoutChanged(AccountLoadout loadout)
    {
        loadoutStripView?.Apply(RankedPlayerLoadout.FromAccountLoadout(loadout));
    }

    private void ApplyCurrentLocalLoadout()
    {
        AccountLoadout fallback = applicationStateProvider
            ? applicationStateProvider.Account?.Loadout
            : null;
        AccountBootstrapResult account = applicationStateProvider
            ? applicationStateProvider.Account
            : null;
        // The account's stored loadout is passed as the fallback. If the result is still null, a
        // default is built for the player id, which itself may be null.
        AccountLoadout loadout = PlayerLoadoutPrefs.ResolveMostRecent(fallback);
        if (loadout == null)
        {
            loadout = PlayerLoadoutPrefs.CreateDefault(account?.Player?.PlayerId);
        }

        HandleLoadoutChanged(loadout);
    }

    /// <summary>
    /// The empty-state text shows only when there are no entries. Rows are filled in order and
    /// surplus rows are cleared; for example, 3 entries and 5 rows fill rows 0–2 and clear rows
    /// 3–4.
    /// </summary>
    private void ApplyMatchHistory(RankedMatchHistoryEntry[] entries)
    {
        entries ??= Array.Empty<RankedMatchHistoryEntry>();
        SetHistoryEmptyState(noMatchHistoryText, entries.Length == 0);

        for (int i = 0; i < matchHistoryRows.Length; i++)
        {
            if (i < entries.Length)
            {
                matchHistoryRows[i].Apply(entries[i], winSprite, lossSprite);
            }
            else
            {
                matchHistoryRows[i].Clear();
            }
        }
    }

    private void ApplySeasonHistory(RankedSeasonHistoryEntry[] entries)
    {
        entries ??= Array.Empty<RankedSeasonHistoryEntry>();
        // Works like match history, but each card gets only its entry's rankId and resolves its
        // own sprites.
        SetHistoryEmptyState(noSeasonHistoryText, entries.Length == 0);

        for (int i = 0; i < seasonHistoryCards.Length; i++)
        {
            if (i < entries.Length)
            {
                seasonHistoryCards[i].Apply(entries[i].rankId, rankVisualLibrary);
            }
            else
            {
                seasonHistoryCards[i].Clear();
            }
        }
    }

    private static void SetHistoryEmptyState(TMP_Text emptyStateText, bool visible)
    {
        if (emptyStateText)
        {
            emptyStateText.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Has the same row filling as the history lists but no empty-state text.
    /// </summary>
    private void ApplyLeaderboard(RankedLeaderboardEntry[] entries)
    {
        entries ??= Array.Empty<RankedLeaderboardEntry>();

        for (int i = 0; i < leaderboardRows.Length; i++)
        {
            if (i < entries.Length)
            {
                leaderboardRows[i].Apply(entries[i], rankVisualLibrary);
            }
            else
            {
                leaderboardRows[i].Clear();
            }
        }
    }

    /// <summary>
    /// Combines the promotion and demotion hints. With wins 2 and losses 1 it gives "Rank up in 2
    /// consecutive wins • Rank down in 1 consecutive loss". With only demotion possible, losses 3
    /// gives "Highest rank • Rank down in 3 consecutive losses", and with neither it gives "Highest
    /// rank".
    /// </summary>
    internal static string FormatRankStatus(RankedRankGuidance guidance)
    {
        if (guidance == null)
        {
            return string.Empty;
        }

        string rankUpText = guidance.canRankUp
            ? FormatExpectedGames(guidance.winsToRankUp, "win", "wins", "Rank up")
            : string.Empty;
        string rankDownText = guidance.canRankDown
            ? FormatExpectedGames(guidance.lossesToRankDown, "loss", "losses", "Rank down")
            : string.Empty;

        if (!string.IsNullOrEmpty(rankUpText) && !string.IsNullOrEmpty(rankDownText))
        {
            return rankUpText + " • " + rankDownText;
        }

        if (!string.IsNullOrEmpty(rankUpText))
        {
            return rankUpText;
        }

        if (!string.IsNullOrEmpty(rankDownText))
        {
            return "Highest rank • " + rankDownText;
        }

        return "Highest rank";
    }

    private static string FormatExpectedGames(
        int games,
        string singularOutcome,
        string pluralOutcome,
        string result)
    {
        // A count of zero or less yields an empty string, so a flag set with no positive count is
        // treated as if that direction were impossible.
        if (games <= 0)
        {
            return string.Empty;
        }

        string outcome = games == 1 ? singularOutcome : pluralOutcome;
        return $"{result} in {games} consecutive {outcome}";
    }

    /// <summary>
    /// Removes every "rank_" occurrence, turns underscores into spaces and title-cases with the
    /// invariant culture. For example, "rank_silver_3" becomes "Silver 3".
    /// </summary>
    private static string FormatRank(string rankId)
    {
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
            rankId.Replace("rank_", string.Empty).Replace('_', ' '));
    }
}
