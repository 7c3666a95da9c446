/*
 * Collects per-match counts for mission metrics from paddle returns, brick damage, healing and
 * conversion events, ball fall-outs, network ability snapshots and the local paddle's movement.
 * Only metrics named by missions that can still progress are recorded. BeginMatch resets the
 * counters and builds the tracked set, and the event handlers add to matchMetricProgress while
 * tracking is active. CompleteMatch adds the end-of-match metrics, folds the totals into each
 * mission's stored progress, then plays the progress overlay followed by the currency overlay.
 * DiscardMatchProgress, also run on disable, drops the totals without applying them. Player mode
 * and network slot decide which side counts as local.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IxleTor.Runtime;
using UnityEngine;

/// <summary>
/// Records match telemetry for active missions, then applies the batch when the match completes.
/// </summary>
[DisallowMultipleComponent]
public sealed class MissionRuntimeProgressTracker : MonoBehaviour
{
    /// <summary>
    /// These feed only the currency overlay: 15 for finishing plus VictoryRewardAmount on a win, so
    /// a ranked online victory shows 25.
    /// </summary>
    private const int CompletionRewardAmount = 15;
    private const int VictoryRewardAmount = 10;
    private const string CircuitShardCurrencyId = "circuit_shard";
    /// <summary>
    /// Source of player mode, session slot and paddles. When unassigned, Blue is the local faction,
    /// Bottom the local slot, and no paddle is tracked for travel.
    /// </summary>
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private BrickGrid brickGrid;
    [SerializeField] private BallLifecycleCoordinator ballLifecycleCoordinator;
    [SerializeField] private NetworkSnapshotService snapshotService;
    [SerializeField] private MissionStateController missionStateController;
    [SerializeField] private ApplicationStateProvider applicationStateProvider;
    [SerializeField] private MissionProgressOverlayController missionProgressOverlayController;
    [SerializeField] private MatchCurrencyGainOverlayController matchCurrencyGainOverlayController;
    /// <summary>
    /// BeginMatch and SetCurrentMatchRanked overwrite this, and it only gates the currency overlay.
    /// </summary>
    [SerializeField] private bool currentMatchIsRanked;
    /// <summary>
    /// Per-match totals keyed by metric id. Entries exist only for tracked metrics, and AddMetric
    /// and SetMetricMaximum ignore values of zero or less, so no total is ever negative.
    /// </summary>
    private readonly Dictionary<string, int> matchMetricProgress = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Last seen state per ability for the local slot, so that entering Active is counted once
    /// rather than on every snapshot that reports Active.
    /// </summary>
    private readonly Dictionary<WardenAbilityKind, WardenAbilityState> localAbilityStates = new Dictionary<WardenAbilityKind, WardenAbilityState>();
    private readonly HashSet<string> trackedMetrics = new HashSet<string>(StringComparer.Ordinal);
    private readonly List<MissionProgressChange> pendingChanges = new List<MissionProgressChange>();
    private ActiveMissionsResult activeMissions;
    /// <summary>
    /// matchInProgress spans BeginMatch to CompleteMatch or a discard. matchTrackingActive also
    /// needs at least one tracked metric, and every handler returns early while it is false.
    /// </summary>
    private bool matchInProgress;
    private bool matchTrackingActive;
    /// <summary>
    /// The streak resets whenever a ball falls out, and maxConsecutiveReturns keeps the highest
    /// value it reached this match.
    /// </summary>
    private int currentRallyReturns;
    private int maxConsecutiveReturns;
    private Vector3 previousWardenPosition;
    private bool hasPreviousWardenPosition;
    private float wardenTravelRemainderTenths;
    private int matchReturnCount;
    /// <summary>
    /// Kept apart from snapshotService so that, when the resolved service changes, the handler can
    /// be removed from the old instance.
    /// </summary>
    private NetworkSnapshotService subscribedSnapshotService;

    private void Awake()
    {
        snapshotService = ComponentResolver.ResolveFromSelfOrParents(this, snapshotService);
    }

    private void OnEnable()
    {
        // Subscribing here works because isActiveAndEnabled is already true inside OnEnable.
        RefreshSnapshotSubscription();

        if (missionStateController)
        {
            missionStateController.ActiveMissionsChanged += HandleActiveMissionsChanged;
            // Invoked at once with the current missions so the tracked set is correct without
            // waiting for the first change event.
            HandleActiveMissionsChanged(missionStateController.CurrentMissions);
        }

        if (brickGrid)
        {
            brickGrid.BrickDamaged += HandleBrickDamaged;
            brickGrid.BrickHealed += HandleBrickHealed;
            brickGrid.BrickConverted += HandleBrickConverted;
        }

        if (ballLifecycleCoordinator)
        {
            ballLifecycleCoordinator.BallFellOut += HandleBallFellOut;
        }

        // The event is static, so it is wired regardless of assigned references and has to be
        // removed in OnDisable.
        Paddle.BallReturned += HandleBallReturned;
    }

    private void OnDisable()
    {
        if (missionStateController)
        {
            missionStateController.ActiveMissionsChanged -= HandleActiveMissionsChanged;
        }

        if (brickGrid)
        {
            brickGrid.BrickDamaged -= HandleBrickDamaged;
            brickGrid.BrickHealed -= HandleBrickHealed;
            brickGrid.BrickConverted -= HandleBrickConverted;
        }

        if (ballLifecycleCoordinator)
        {
            ballLifecycleCoordinator.BallFellOut -= HandleBallFellOut;
        }

        if (subscribedSnapshotService)
        {
            subscribedSnapshotService.SnapshotApplied -= HandleSnapshotApplied;
        }

        // Cleared so the next RefreshSnapshotSubscription sees a different instance and subscribes
        // again. Without this, re-enabling would return early and leave the handler detached.
        subscribedSnapshotService = null;

        Paddle.BallReturned -= HandleBallReturned;

        // Totals not yet applied are lost on disable.
        DiscardMatchProgress();
    }

    private void Update()
    {
        // Travel is polled each frame only while that metric is tracked.
        if (!matchTrackingActive || !ShouldTrackMetric("warden_travel_distance"))
        {
            return;
        }

        Paddle trackedPaddle = ResolveLocalPaddle();
        if (!trackedPaddle)
        {
            // Forgetting the baseline means the first frame after a paddle reappears only records
            // a position, so no jump is counted.
            hasPreviousWardenPosition = false;
            return;
        }

        Vector3 worldPosition = trackedPaddle.transform.position;
        if (hasPreviousWardenPosition)
        {
            float distance = Vector3.Distance(previousWardenPosition, worldPosition);
            // Distance is stored in tenths of a world unit. Whole tenths are added each frame and
            // the fractional remainder carries into the next frame, so slow movement still adds up.
            float travelTenths = wardenTravelRemainderTenths + distance * 10f;
            // Example: a carried remainder of 0.4 plus a move of 0.37 units gives 4.1 tenths, so 4
            // is added and about 0.1 is carried.
            int wholeTenths = Mathf.FloorToInt(travelTenths);
            wardenTravelRemainderTenths = travelTenths - wholeTenths;
            AddMetric("warden_travel_distance", wholeTenths);
        }

        previousWardenPosition = worldPosition;
        hasPreviousWardenPosition = true;
    }

    public void BeginMatch(bool ranked = false)
    {
        RefreshSnapshotSubscription();
        // The tracked set must be rebuilt before the flag below is derived from its count.
        RebuildTrackedMetrics();
        matchMetricProgress.Clear();
        localAbilityStates.Clear();
        pendingChanges.Clear();
        currentRallyReturns = 0;
        maxConsecutiveReturns = 0;
        hasPreviousWardenPosition = false;
        wardenTravelRemainderTenths = 0f;
        matchReturnCount = 0;
        currentMatchIsRanked = ranked;
        matchInProgress = true;
        // If no mission can progress, tracking stays off and every handler ignores events for the
        // whole match.
        matchTrackingActive = trackedMetrics.Count > 0;
    }

    public void SetCurrentMatchRanked(bool ranked)
    {
        // It can be called after BeginMatch and only changes whether the currency overlay plays.
        currentMatchIsRanked = ranked;
    }

    public void CompleteMatch(BrickFaction winningFaction)
    {
        // Cleared first, so an ActiveMissionsChanged raised while progress is applied below only
        // rebuilds the tracked set and does not turn tracking back on.
        matchInProgress = false;

        // With nothing tracked, the mission overlay is skipped and the currency overlay plays
        // immediately.
        if (!matchTrackingActive)
        {
            matchTrackingActive = false;
            PlayCurrencyGainOverlay(winningFaction);
            return;
        }

        // AddMetric drops these unless some mission tracks the metric.
        AddMetric("match_completion", 1);

        if (DidLocalPlayerWin(winningFaction))
        {
            AddMetric("match_victory", 1);
        }

        // Requires at least 5 returns in this match.
        if (ShouldTrackMetric("completion_with_returns") &&
            matchReturnCount >= 5)
        {
            AddMetric("completion_with_returns", 1);
        }

        if (ShouldTrackMetric("max_consecutive_returns"))
        {
            // The best streak is recorded once, at the end, and SetMetricMaximum keeps the larger
            // of it and any existing value.
            SetMetricMaximum("max_consecutive_returns", maxConsecutiveReturns);
        }

        // This must run before the coroutine starts, because the routine animates the
        // pendingChanges filled here.
        ApplyCompletedMatchProgress();
        matchTrackingActive = false;
        StartCoroutine(PostMatchOverlayRoutine(winningFaction));
    }

    public void DiscardMatchProgress()
    {
        matchInProgress = false;
        matchTrackingActive = false;
        matchMetricProgress.Clear();
        localAbilityStates.Clear();
        pendingChanges.Clear();
        currentRallyReturns = 0;
        maxConsecutiveReturns = 0;
        hasPreviousWardenPosition = false;
        wardenTravelRemainderTenths = 0f;
        matchReturnCount = 0;
    }

    private void RefreshSnapshotSubscription()
    {
        snapshotService = ComponentResolver.ResolveFromSelfOrParents(this, snapshotService);
        // The same instance is already subscribed, so nothing needs to change.
        if (subscribedSnapshotService == snapshotService)
        {
            return;
        }

        if (subscribedSnapshotService)
        {
            subscribedSnapshotService.SnapshotApplied -= HandleSnapshotApplied;
        }

        subscribedSnapshotService = snapshotService;
        // The new reference is recorded either way, but the handler is attached only while the
        // component is active and enabled.
        if (isActiveAndEnabled && subscribedSnapshotService)
        {
            subscribedSnapshotService.SnapshotApplied += HandleSnapshotApplied;
        }
    }

    private void HandleActiveMissionsChanged(ActiveMissionsResult missions)
    {
        activeMissions = missions;
        RebuildTrackedMetrics();
        // Outside a match the flag is left alone, because BeginMatch derives it.
        if (matchInProgress)
        {
            matchTrackingActive = trackedMetrics.Count > 0;
        }
    }

    private void RebuildTrackedMetrics()
    {
        trackedMetrics.Clear();
        if (activeMissions == null)
        {
            return;
        }

        foreach (AccountMission mission in activeMissions.Missions)
        {
            // Skips null, claimed and expired missions, and those already at target. Progress is
            // the larger of the stored value and mission.Progress, and a target below 1 counts as
            // 1. Example: stored 3, mission.Progress 5 and target 5 means the mission is skipped.
            if (mission == null ||
                mission.IsClaimed ||
                mission.EndsAtUtc <= DateTimeOffset.UtcNow ||
                Mathf.Max(MissionProgressStore.GetProgress(mission.AssignmentId), mission.Progress) >= Mathf.Max(1, mission.Target))
            {
                continue;
            }

            string metric = mission.Definition.Metric;
            if (!string.IsNullOrWhiteSpace(metric))
            {
                // Missions sharing a metric add it once, and each of them later receives the same
                // match total.
                trackedMetrics.Add(metric);
            }
        }
    }

    private void HandleBallReturned(Paddle paddle, Ball ball, float normalizedImpactX)
    {
        // Only returns made by the local faction's paddle count.
        if (!matchTrackingActive || !paddle || !IsLocalFaction(paddle.Faction))
        {
            return;
        }

        AddMetric("breaker_returns", 1);
        matchReturnCount++;

        currentRallyReturns++;
        maxConsecutiveReturns = Mathf.Max(maxConsecutiveReturns, currentRallyReturns);

        // Impacts from 0.35 to 0.65 inclusive count as centre returns and all others as cap
        // returns, so each local return adds to exactly one of the two. For example, 0.5 counts as
        // centre and 0.2 as cap.
        if (normalizedImpactX >= 0.35f && normalizedImpactX <= 0.65f)
        {
            AddMetric("centre_returns", 1);
        }
        else
        {
            AddMetric("cap_returns", 1);
        }
    }

    private void HandleBrickDamaged(BrickFaction attackingFaction, BrickTier tier, int amount)
    {
        if (!matchTrackingActive || !IsLocalFaction(attackingFaction))
        {
            return;
        }

        // The amount goes to both the overall metric and the tier metric.
        AddMetric("actual_brick_damage", amount);
        AddMetric(ResolveTierDamageMetric(tier), amount);
    }

    private void HandleBrickHealed(BrickFaction healingFaction, BrickTier tier, int amount)
    {
        if (!matchTrackingActive || !IsLocalFaction(healingFaction))
        {
            return;
        }

        AddMetric("friendly_brick_health_restored", amount);
        AddMetric(ResolveTierHealingMetric(tier), amount);
    }

    private void HandleBrickConverted(BrickFaction attackingFaction, BrickTier tier)
    {
        if (!matchTrackingActive || !IsLocalFaction(attackingFaction))
        {
            return;
        }

        AddMetric("bricks_converted", 1);
        AddMetric(ResolveTierConversionMetric(tier), 1);
    }

    private void HandleBallFellOut(Ball ball, BrickFaction falloutSideFaction)
    {
        if (!matchTrackingActive)
        {
            return;
        }

        // The rally streak resets on a fall-out on either side, but only the local side's falls
        // count as court_falls.
        currentRallyReturns = 0;

        if (IsLocalFaction(falloutSideFaction))
        {
            AddMetric("court_falls", 1);
        }
    }

    private void HandleSnapshotApplied(NetworkSnapshot snapshot)
    {
        if (!matchTrackingActive || snapshot.abilities == null)
        {
            return;
        }

        NetworkPlayerSlot localSlot = ResolveLocalPlayerSlot();
        foreach (NetworkWardenAbilityState abilityState in snapshot.abilities)
        {
            // The local slot is cast to byte to match the snapshot's slot field.
            if (abilityState.playerSlot != (byte)localSlot)
            {
                continue;
            }

            WardenAbilityKind abilityKind = (WardenAbilityKind)abilityState.abilityId;
            WardenAbilityState state = (WardenAbilityState)abilityState.state;
            bool hadPreviousState = localAbilityStates.TryGetValue(abilityKind, out WardenAbilityState previousState);
            // Only the edge into Active counts. A first sighting as Active counts, a repeated
            // Active does not, and leaving Active and returning counts again.
            if (state == WardenAbilityState.Active && (!hadPreviousState || previousState != WardenAbilityState.Active))
            {
                AddMetric("ability_activations", 1);
            }

            localAbilityStates[abilityKind] = state;
        }
    }

    /// <summary>
    /// Each live mission whose metric has a positive match total gains that total, clamped to its
    /// target. Example: target 10, current 8 and delta 5 give a final value of 10, recorded as a
    /// change from 8 to 10.
    /// </summary>
    private void ApplyCompletedMatchProgress()
    {
        pendingChanges.Clear();
        if (activeMissions == null)
        {
            return;
        }

        bool autoClaimCompletedIncrementally = false;
        foreach (AccountMission mission in activeMissions.Missions)
        {
            if (mission == null || mission.IsClaimed || mission.EndsAtUtc <= DateTimeOffset.UtcNow)
            {
                continue;
            }

            string metric = mission.Definition.Metric;
            if (string.IsNullOrWhiteSpace(metric) || !matchMetricProgress.TryGetValue(metric, out int deltaAmount) || deltaAmount <= 0)
            {
                continue;
            }

            int target = Mathf.Max(1, mission.Target);
            int currentProgress = Mathf.Clamp(Mathf.Max(MissionProgressStore.GetProgress(mission.AssignmentId), mission.Progress), 0, target);
            int finalProgress = Mathf.Clamp(currentProgress + deltaAmount, 0, target);
            // A mission already at target clamps to its current value and is skipped, so it
            // produces no change.
            if (finalProgress <= currentProgress)
            {
                continue;
            }

            // Persisted per assignment. RebuildTrackedMetrics reads this value, so missions that
            // reach their target stop being tracked.
            MissionProgressStore.SetProgress(mission.AssignmentId, finalProgress);
            MissionProgressChange change = new MissionProgressChange(mission, currentProgress, finalProgress, target);
            pendingChanges.Add(change);
            // Only a flag is set here, and ClaimAll runs once after the loop rather than once per
            // mission.
            if (change.CompletedNow && PlayerSettingsPrefs.GetAutoClaimMissionsOnClear())
            {
                autoClaimCompletedIncrementally = true;
            }
        }

        if (pendingChanges.Count > 0 && missionStateController)
        {
            // Listeners are notified only when at least one mission actually advanced.
            missionStateController.NotifyLocalProgressChanged();
        }

        if (autoClaimCompletedIncrementally && missionStateController)
        {
            missionStateController.ClaimAll();
        }
    }

    private void AddMetric(string metric, int amount)
    {
        // Non-positive and untracked amounts are ignored.
        if (amount <= 0 || !ShouldTrackMetric(metric))
        {
            return;
        }

        // TryGetValue yields 0 for a missing key, so the first add creates the entry.
        matchMetricProgress.TryGetValue(metric, out int currentValue);
        matchMetricProgress[metric] = currentValue + amount;
    }

    private void SetMetricMaximum(string metric, int value)
    {
        if (value <= 0 || !ShouldTrackMetric(metric))
        {
            return;
        }

        matchMetricProgress.TryGetValue(metric, out int currentValue);
        matchMetricProgress[metric] = Mathf.Max(currentValue, value);
    }

    private bool ShouldTrackMetric(string metric)
    {
        return !string.IsNullOrWhiteSpace(metric) && trackedMetrics.Contains(metric);
    }

    private IEnumerator PostMatchOverlayRoutine(BrickFaction winningFaction)
    {
        // BeginMatch clears pendingChanges, so copying first keeps a new match from altering what
        // is animated.
        MissionProgressChange[] changesToAnimate = pendingChanges.ToArray();
        pendingChanges.Clear();

        if (missionProgressOverlayController && changesToAnimate.Length > 0)
        {
            // Waiting here makes the currency overlay follow the progress overlay instead of
            // playing alongside it.
            yield return missionProgressOverlayController.PlayRoutine(changesToAnimate);
        }

        PlayCurrencyGainOverlay(winningFaction);
    }

    private void PlayCurrencyGainOverlay(BrickFaction winningFaction)
    {
        if (!matchCurrencyGainOverlayController || !ShouldPlayCurrencyGainOverlay())
        {
            return;
        }

        // Example: a ranked online win shows 15 + 10 = 25 shards over the current balance.
        int shardGain = CompletionRewardAmount;
        if (DidLocalPlayerWin(winningFaction))
        {
            shardGain += VictoryRewardAmount;
        }

        matchCurrencyGainOverlayController.Play(
            ResolveCurrentCircuitShardBalance(),
            shardGain);
    }

    private bool ShouldPlayCurrencyGainOverlay()
    {
        // The overlay plays only for ranked online PvP.
        return currentMatchIsRanked &&
               ixleTorManager &&
               ixleTorManager.PlayerMode == PlayerMode.OnlinePvP;
    }

    private int ResolveCurrentCircuitShardBalance()
    {
        // Returns 0 when there is no provider, account, wallet list or matching wallet. Otherwise
        // the first wallet with the circuit shard id supplies the balance.
        AccountBootstrapResult account = applicationStateProvider ? applicationStateProvider.Account : null;
        if (account == null || account.Wallets == null)
        {
            return 0;
        }

        foreach (AccountWalletBalance wallet in account.Wallets)
        {
            if (string.Equals(wallet.CurrencyId, CircuitShardCurrencyId, StringComparison.Ordinal))
            {
                return wallet.Balance;
            }
        }

        return 0;
    }

    private bool DidLocalPlayerWin(BrickFaction winningFaction)
    {
        return IsLocalFaction(winningFaction);
    }

    private bool IsLocalFaction(BrickFaction faction)
    {
        // Blue is local in every branch except online PvP with a session controller whose local
        // slot is Top, where Red is local.
        if (!ixleTorManager)
        {
            return faction == BrickFaction.Blue;
        }

        if (ixleTorManager.PlayerMode == PlayerMode.LocalPvP)
        {
            return faction == BrickFaction.Blue;
        }

        if (ixleTorManager.PlayerMode == PlayerMode.OnlinePvP && ixleTorManager.SessionController)
        {
            return ixleTorManager.SessionController.LocalPlayerSlot == NetworkPlayerSlot.Top
                ? faction == BrickFaction.Red
                : faction == BrickFaction.Blue;
        }

        return faction == BrickFaction.Blue;
    }

    private Paddle ResolveLocalPaddle()
    {
        // Mirrors IsLocalFaction. The top paddle is used only for the online Top slot, otherwise
        // the bottom paddle.
        if (!ixleTorManager)
        {
            return null;
        }

        if (ixleTorManager.PlayerMode == PlayerMode.OnlinePvP &&
            ixleTorManager.SessionController &&
            ixleTorManager.SessionController.LocalPlayerSlot == NetworkPlayerSlot.Top)
        {
            return ixleTorManager.TopPlayerPaddle;
        }

        return ixleTorManager.BottomPlayerPaddle;
    }

    private NetworkPlayerSlot ResolveLocalPlayerSlot()
    {
        if (ixleTorManager &&
            ixleTorManager.PlayerMode == PlayerMode.OnlinePvP &&
            ixleTorManager.SessionController)
        {
            return ixleTorManager.SessionController.LocalPlayerSlot;
        }

        // Bottom is the default, used offline and when the session controller is missing.
        return NetworkPlayerSlot.Bottom;
    }

    private static string ResolveTierDamageMetric(BrickTier tier)
    {
        // Tier2 and Tier3 have their own names. Any other tier maps to the tier1 metric, and the
        // two functions below follow the same rule.
        switch (tier)
        {
            case BrickTier.Tier2:
                return "tier2_brick_damage";
            case BrickTier.Tier3:
                return "tier3_brick_damage";
            default:
                return "tier1_brick_damage";
        }
    }

    private static string ResolveTierConversionMetric(BrickTier tier)
    {
        switch (tier)
        {
            case BrickTier.Tier2:
                return "tier2_bricks_converted";
            case BrickTier.Tier3:
                return "tier3_bricks_converted";
            default:
                return "tier1_bricks_converted";
        }
    }

    private static string ResolveTierHealingMetric(BrickTier tier)
    {
        switch (tier)
        {
            case BrickTier.Tier2:
                return "tier2_brick_health_restored";
            case BrickTier.Tier3:
                return "tier3_brick_health_restored";
            default:
                return "tier1_brick_health_restored";
        }
    }
}
