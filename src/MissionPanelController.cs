/*
 * Shows a panel of daily and weekly missions backed by a MissionStateController and keeps it in
 * step with that controller's events and with UTC reset times. Awake wires the buttons, computes
 * the reset boundaries, hides the panel and paints it once. OnEnable subscribes to the state
 * events and repaints. While the panel is visible, Update repaints every frame so the countdowns
 * tick, and once a reset boundary passes it starts a single server refresh that recomputes the
 * boundaries when it ends. Claim requests from rows and from the claim-all button go straight to
 * the state controller.
 */
using System;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class MissionPanelController : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private MissionStateController missionStateController;
    [SerializeField] private CurrencyIconCatalog currencyIconCatalog;

    [Header("Panel")]
    [SerializeField] private GameObject panel;
    [SerializeField] private Button openButton;
    [SerializeField] private Button dismissButton;
    [SerializeField] private Button claimAllButton;

    [Header("Labels")]
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private TMP_Text dailyResetText;
    [SerializeField] private TMP_Text weeklyResetText;

    [Header("Rows")]
    [SerializeField] private MissionRowView[] dailyRows = Array.Empty<MissionRowView>();
    [SerializeField] private MissionRowView[] weeklyRows = Array.Empty<MissionRowView>();

    /// <summary>
    /// Its token goes to every server refresh started by OpenPanel or at a reset. This lets
    /// RefreshAtResetAsync tell teardown cancellation apart from other cancellations.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();
    /// <summary>
    /// The next midnight UTC. The weekly field below holds the next Sunday midnight UTC. They are
    /// recomputed on enable, on open, on a mission list change and after each reset refresh.
    /// </summary>
    private DateTimeOffset dailyResetAtUtc;
    private DateTimeOffset weeklyResetAtUtc;
    /// <summary>
    /// True while a reset-triggered refresh is running, so Update does not start another one every
    /// frame. It is cleared in the finally block of RefreshAtResetAsync.
    /// </summary>
    private bool refreshingAtReset;

    private void Awake()
    {
        Bind();
        ResetRefreshBoundaries();
        HidePanel();
        RefreshView();
    }

    private void OnEnable()
    {
        // Paired with the removal in OnDisable, so a disabled panel gets no callbacks and
        // re-enabling does not stack duplicate handlers.
        if (missionStateController)
        {
            missionStateController.ActiveMissionsChanged += HandleActiveMissionsChanged;
            missionStateController.StateChanged += HandleMissionStateChanged;
        }

        ResetRefreshBoundaries();
        RefreshView();
    }

    private void OnDisable()
    {
        if (missionStateController)
        {
            missionStateController.ActiveMissionsChanged -= HandleActiveMissionsChanged;
            missionStateController.StateChanged -= HandleMissionStateChanged;
        }
    }

    private void Update()
    {
        // Only the visible panel needs per-frame work. The countdown labels and each row's
        // period-ended check depend on the clock, so they are repainted every frame while open.
        if (!panel || !panel.activeSelf)
        {
            return;
        }

        RefreshView();
        TryRefreshAtReset();
    }

    private void OnDestroy()
    {
        Unbind();
        // The token is cancelled before the source is disposed, so a refresh still awaiting it
        // observes the cancellation.
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
    }

    private void Bind()
    {
        if (openButton)
        {
            openButton.onClick.AddListener(OpenPanel);
        }

        if (dismissButton)
        {
            dismissButton.onClick.AddListener(HidePanel);
        }

        if (claimAllButton)
        {
            claimAllButton.onClick.AddListener(ClaimAll);
        }
    }

    private void Unbind()
    {
        if (openButton)
        {
            openButton.onClick.RemoveListener(OpenPanel);
        }

        if (dismissButton)
        {
            dismissButton.onClick.RemoveListener(HidePanel);
        }

        if (claimAllButton)
        {
            claimAllButton.onClick.RemoveListener(ClaimAll);
        }
    }

    public void OpenPanel()
    {
        if (panel)
        {
            panel.SetActive(true);
        }

        ResetRefreshBoundaries();
        RefreshView();
        if (missionStateController)
        {
            // Not awaited. Cached missions are painted at once, and the state controller's change
            // events repaint the panel when new data arrives.
            missionStateController.RefreshFromServerAsync(lifetimeCancellation.Token);
        }
    }

    public void HidePanel()
    {
        if (panel)
        {
            panel.SetActive(false);
        }
    }

    private void RefreshView()
    {
        // Without a state controller, every flag reads false and missions is null, so the view
        // shows its unavailable state instead of throwing.
        ActiveMissionsResult missions = missionStateController ? missionStateController.CurrentMissions : null;
        bool online = missionStateController && missionStateController.HasActiveAccount;
        bool loading = missionStateController && missionStateController.IsLoading;
        bool claiming = missionStateController && missionStateController.IsClaiming;
        bool syncingProgress = missionStateController && missionStateController.IsSyncingProgress;
        bool refreshFailed = missionStateController && missionStateController.LastRefreshFailed;

        if (statusText)
        {
            statusText.text = ResolveStatusText(missions, online, loading, claiming, syncingProgress, refreshFailed);
        }

        if (dailyResetText)
        {
            dailyResetText.text = ResolveResetText(dailyResetAtUtc);
        }

        if (weeklyResetText)
        {
            weeklyResetText.text = ResolveResetText(weeklyResetAtUtc);
        }

        // Rows are bound as offline after a failed refresh, even while cached missions are still
        // shown in them.
        ApplyRows(dailyRows, "daily", missions, online && !refreshFailed);
        ApplyRows(weeklyRows, "weekly", missions, online && !refreshFailed);

        if (claimAllButton)
        {
            bool hasClaimable = HasClaimableMission(missions);
            claimAllButton.gameObject.SetActive(hasClaimable);
            // The button is visible whenever any mission is claimable, but clickable only while
            // online and with no load, claim or progress sync running.
            claimAllButton.interactable = hasClaimable && online && !loading && !claiming && !syncingProgress;
        }
    }

    private string ResolveStatusText(ActiveMissionsResult missions, bool online, bool loading, bool claiming, bool syncingProgress, bool refreshFailed)
    {
        // The order of checks matters. Claim and sync messages win first. The loading, logged-out
        // and failed messages apply only with nothing cached. With cached missions, loading gives
        // "Refreshing missions..." instead of "Loading missions...".
        if (!missionStateController)
        {
            return "Mission state unavailable.";
        }

        if (claiming)
        {
            return "Receiving mission rewards...";
        }

        if (syncingProgress)
        {
            return "Saving mission progress...";
        }

        if (loading && missions == null)
        {
            return "Loading missions...";
        }

        if (!online && missions == null)
        {
            return "Login to load missions.";
        }

        if (refreshFailed && missions == null)
        {
            return "Unable to load missions.";
        }

        if (loading)
        {
            return "Refreshing missions...";
        }

        if (refreshFailed)
        {
            return "Progress saved locally. Retrying when online.";
        }

        return missions == null ? "No missions loaded." : "Mission progress is tracked.";
    }

    private static string ResolveResetText(DateTimeOffset resetAtUtc)
    {
        TimeSpan remaining = resetAtUtc - DateTimeOffset.UtcNow;
        // A boundary that has already passed shows "0m 00s" until the reset refresh moves it
        // forward.
        return remaining <= TimeSpan.Zero ? "0m 00s" : FormatDuration(remaining);
    }

    private void ApplyRows(MissionRowView[] rows, string periodKind, ActiveMissionsResult missions, bool online)
    {
        // Missions of the requested period fill rows in list order. Null missions and other
        // periods are skipped, surplus missions are dropped, and unused rows are cleared. For
        // example, 3 weekly rows and 2 weekly missions bind rows 0 and 1 and clear row 2.
        int rowIndex = 0;
        if (missions != null)
        {
            foreach (AccountMission mission in missions.Missions)
            {
                if (mission == null || !string.Equals(mission.Definition.PeriodKind, periodKind, StringComparison.Ordinal))
                {
                    continue;
                }

                if (rowIndex >= rows.Length)
                {
                    break;
                }

                MissionRowView row = rows[rowIndex++];
                if (row)
                {
                    // Uses the mission's own end time, not the panel's reset boundaries.
                    bool periodEnded = mission.EndsAtUtc <= DateTimeOffset.UtcNow;
                    row.SetCurrencyIconCatalog(currencyIconCatalog);
                    row.Bind(mission, online, periodEnded, HandleClaimRequested);
                }
            }
        }

        while (rowIndex < rows.Length)
        {
            MissionRowView row = rows[rowIndex++];
            if (row)
            {
                row.Clear();
            }
        }
    }

    private async Awaitable RefreshAtResetAsync(CancellationToken cancellationToken)
    {
        // A cancellation is swallowed only when the lifetime token was cancelled. Any other
        // exception propagates, but the finally still runs either way.
        try
        {
            await missionStateController.RefreshFromServerAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            // Moving the boundaries past now stops TryRefreshAtReset from firing again next frame,
            // even after a failed refresh.
            ResetRefreshBoundaries();
            refreshingAtReset = false;
        }
    }

    public void RequestClaim(AccountMission mission)
    {
        HandleClaimRequested(mission);
    }

    public void ClaimAll()
    {
        if (missionStateController)
        {
            missionStateController.ClaimAll();
        }
    }

    public void RefreshLocalProgress()
    {
        RefreshView();
    }

    private void HandleClaimRequested(AccountMission mission)
    {
        if (missionStateController)
        {
            missionStateController.RequestClaim(mission);
        }
    }

    private void HandleActiveMissionsChanged(ActiveMissionsResult _)
    {
        ResetRefreshBoundaries();
        RefreshView();
    }

    private void HandleMissionStateChanged()
    {
        RefreshView();
    }

    private void TryRefreshAtReset()
    {
        // Also waits while any other load is running, so the reset refresh is deferred until that
        // load ends.
        if (refreshingAtReset || !missionStateController || missionStateController.IsLoading)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Passing either boundary is enough. At Sunday midnight both pass together, but the flag
        // allows only one refresh.
        if (now < dailyResetAtUtc && now < weeklyResetAtUtc)
        {
            return;
        }

        refreshingAtReset = true;
        RefreshAtResetAsync(lifetimeCancellation.Token);
    }

    private void ResetRefreshBoundaries()
    {
        dailyResetAtUtc = GetNextUtcDay();
        weeklyResetAtUtc = GetNextUtcWeek();
    }

    private static bool HasClaimableMission(ActiveMissionsResult missions)
    {
        if (missions == null)
        {
            return false;
        }

        foreach (AccountMission mission in missions.Missions)
        {
            if (IsMissionClaimable(mission))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsMissionClaimable(AccountMission mission)
    {
        // The target is floored at 1, so a mission with a target of 0 still needs at least 1
        // progress and a completion time to be claimable.
        return mission != null
            && !mission.IsClaimed
            && mission.EndsAtUtc > DateTimeOffset.UtcNow
            && mission.CompletedAtUtc.HasValue
            && mission.Progress >= Mathf.Max(1, mission.Target);
    }

    private static DateTimeOffset GetNextUtcDay()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Truncates now to midnight UTC and adds a day. For example, 13:45 UTC gives the following
        // 00:00 UTC.
        return new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, TimeSpan.Zero).AddDays(1);
    }

    private static DateTimeOffset GetNextUtcWeek()
    {
        DateTimeOffset nextDay = GetNextUtcDay();
        // The +7 keeps the modulo non-negative. If the next midnight is a Thursday (4), (0 - 4 +
        // 7) % 7 = 3, giving the Sunday three days later. If it is already a Sunday, the result is
        // 0, so that midnight is the weekly reset.
        int daysUntilSunday = ((int)DayOfWeek.Sunday - (int)nextDay.DayOfWeek + 7) % 7;
        return nextDay.AddDays(daysUntilSunday);
    }

    private static string FormatDuration(TimeSpan remaining)
    {
        // Shows the two largest units. For example, 29.5 hours gives "1d 5h", 127 minutes gives
        // "2h 7m", and 245 seconds gives "4m 05s" with zero-padded seconds.
        if (remaining.TotalDays >= 1d)
        {
            return $"{Mathf.FloorToInt((float)remaining.TotalDays)}d {remaining.Hours}h";
        }

        if (remaining.TotalHours >= 1d)
        {
            return $"{Mathf.FloorToInt((float)remaining.TotalHours)}h {remaining.Minutes}m";
        }

        return $"{Mathf.Max(0, remaining.Minutes)}m {Mathf.Max(0, remaining.Seconds):D2}s";
    }
}
