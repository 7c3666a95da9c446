/*
 * Decides which missions stay active and which assignment ids count as removed. RemoveExpired
 * filters out missions whose end time has passed. Reconcile runs RemoveExpired on both the cached
 * and server sets and keeps the server set as the result. It collects removed ids from five
 * sources: expiry, server-side claims, changed definitions or windows between matching
 * assignments, daily or weekly period rollovers, and cached assignments the server no longer
 * lists. Ids are gathered in ordinal hash sets, so duplicates collapse and blank ids are never
 * reported.
 */
using System;
using System.Collections.Generic;

public static class MissionAssignmentReconciler
{
    /// <summary>
    /// A null input yields a null result with no removals. Null entries are skipped without being
    /// reported.
    /// </summary>
    public static MissionReconciliationResult RemoveExpired(
        ActiveMissionsResult missions,
        DateTimeOffset now)
    {
        if (missions == null)
        {
            return new MissionReconciliationResult(null, Array.Empty<string>());
        }

        List<AccountMission> activeMissions = new List<AccountMission>(missions.Missions.Count);
        HashSet<string> removedAssignmentIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (AccountMission mission in missions.Missions)
        {
            if (mission == null)
            {
                continue;
            }

            // The end time is exclusive: a mission ending exactly at now counts as expired.
            if (mission.EndsAtUtc <= now)
            {
                AddAssignmentId(removedAssignmentIds, mission.AssignmentId);
                continue;
            }

            activeMissions.Add(mission);
        }

        // The surviving missions keep the original catalog version, period ids and load time.
        ActiveMissionsResult activeResult = new ActiveMissionsResult(
            missions.CatalogVersion,
            missions.DailyPeriodId,
            missions.WeeklyPeriodId,
            activeMissions.ToArray(),
            missions.LoadedAtUtc);

        return new MissionReconciliationResult(activeResult, ToArray(removedAssignmentIds));
    }

    /// <summary>
    /// When server data exists, the returned missions are the expiry-filtered server set. The cache
    /// only contributes extra ids to remove.
    /// </summary>
    public static MissionReconciliationResult Reconcile(
        ActiveMissionsResult cachedMissions,
        ActiveMissionsResult serverMissions,
        DateTimeOffset now)
    {
        MissionReconciliationResult cached = RemoveExpired(cachedMissions, now);
        MissionReconciliationResult server = RemoveExpired(serverMissions, now);

        // Server Missions is null only when no server result was passed. In that case the filtered
        // cache is returned with just its own expired ids.
        if (server.Missions == null)
        {
            return cached;
        }

        HashSet<string> removedAssignmentIds = new HashSet<string>(StringComparer.Ordinal);
        AddAssignmentIds(removedAssignmentIds, cached.RemovedAssignmentIds);
        AddAssignmentIds(removedAssignmentIds, server.RemovedAssignmentIds);

        ActiveMissionsResult cachedResult = cached.Missions;
        ActiveMissionsResult serverResult = server.Missions;

        // With no cache, the only ids reported are expired and already-claimed server assignments.
        if (cachedResult == null)
        {
            AddClaimedAssignmentIds(removedAssignmentIds, serverResult);
            return new MissionReconciliationResult(serverResult, ToArray(removedAssignmentIds));
        }

        // Period ids are compared as exact strings. Any difference, including one side being null,
        // marks that cycle as rolled over.
        bool dailyCycleChanged = !string.Equals(
            cachedResult.DailyPeriodId,
            serverResult.DailyPeriodId,
            StringComparison.Ordinal);
        bool weeklyCycleChanged = !string.Equals(
            cachedResult.WeeklyPeriodId,
            serverResult.WeeklyPeriodId,
            StringComparison.Ordinal);

        Dictionary<string, AccountMission> cachedByAssignmentId =
            BuildAssignmentLookup(cachedResult);
        HashSet<string> serverAssignmentIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (AccountMission serverMission in serverResult.Missions)
        {
            if (serverMission == null)
            {
                continue;
            }

            AddAssignmentId(serverAssignmentIds, serverMission.AssignmentId);

            // Claimed server missions stay in the returned set but are also listed as removed.
            if (serverMission.IsClaimed)
            {
                AddAssignmentId(removedAssignmentIds, serverMission.AssignmentId);
            }

            // An assignment on both sides with any differing definition field, target or window is
            // reported as removed. For example, a cached target of 10 against a server target of
            // 15.
            if (cachedByAssignmentId.TryGetValue(
                serverMission.AssignmentId,
                out AccountMission cachedMission)
                && AssignmentsConflict(cachedMission, serverMission))
            {
                AddAssignmentId(removedAssignmentIds, serverMission.AssignmentId);
            }
        }

        foreach (AccountMission cachedMission in cachedResult.Missions)
        {
            if (cachedMission == null)
            {
                continue;
            }

            // Rollover is judged per mission. A daily mission is reported only when the daily id
            // changed, a weekly one only when the weekly id changed, and other period kinds never
            // roll over here.
            bool rolledOver = (IsDaily(cachedMission) && dailyCycleChanged)
                || (IsWeekly(cachedMission) && weeklyCycleChanged);
            // The server set is already expiry-filtered, so a cached mission whose server copy has
            // expired is also caught by this check.
            bool removedByServer = !serverAssignmentIds.Contains(cachedMission.AssignmentId);

            if (rolledOver || removedByServer)
            {
                AddAssignmentId(removedAssignmentIds, cachedMission.AssignmentId);
            }
        }

        return new MissionReconciliationResult(
            serverResult,
            ToArray(removedAssignmentIds));
    }

    /// <summary>
    /// Compares every definition field plus the assignment's own target, start time and end time.
    /// Progress and completion or claim times are not compared, so ordinary progress updates never
    /// count as a conflict.
    /// </summary>
    private static bool AssignmentsConflict(
        AccountMission cachedMission,
        AccountMission serverMission)
    {
        AccountMissionDefinition cachedDefinition = cachedMission.Definition;
        AccountMissionDefinition serverDefinition = serverMission.Definition;

        return !string.Equals(cachedDefinition.Id, serverDefinition.Id, StringComparison.Ordinal)
            || cachedDefinition.CatalogVersion != serverDefinition.CatalogVersion
            || !string.Equals(
                cachedDefinition.PeriodKind,
                serverDefinition.PeriodKind,
                StringComparison.Ordinal)
            || !string.Equals(
                cachedDefinition.Family,
                serverDefinition.Family,
                StringComparison.Ordinal)
            || !string.Equals(cachedDefinition.Tier, serverDefinition.Tier, StringComparison.Ordinal)
            || !string.Equals(cachedDefinition.Metric, serverDefinition.Metric, StringComparison.Ordinal)
            || cachedDefinition.Target != serverDefinition.Target
            || !string.Equals(
                cachedDefinition.RewardCurrencyId,
                serverDefinition.RewardCurrencyId,
                StringComparison.Ordinal)
            || cachedDefinition.RewardAmount != serverDefinition.RewardAmount
            || cachedDefinition.SortOrder != serverDefinition.SortOrder
            || cachedMission.Target != serverMission.Target
            || cachedMission.StartsAtUtc != serverMission.StartsAtUtc
            || cachedMission.EndsAtUtc != serverMission.EndsAtUtc;
    }

    private static bool IsDaily(AccountMission mission)
    {
        return string.Equals(mission.Definition.PeriodKind, "daily", StringComparison.Ordinal);
    }

    private static bool IsWeekly(AccountMission mission)
    {
        return string.Equals(mission.Definition.PeriodKind, "weekly", StringComparison.Ordinal);
    }

    /// <summary>
    /// Skips missions with blank ids. For a duplicate assignment id, the later mission replaces the
    /// earlier one.
    /// </summary>
    private static Dictionary<string, AccountMission> BuildAssignmentLookup(ActiveMissionsResult missions)
    {
        Dictionary<string, AccountMission> missionsByAssignmentId =
            new Dictionary<string, AccountMission>(StringComparer.Ordinal);

        foreach (AccountMission mission in missions.Missions)
        {
            if (mission == null || string.IsNullOrWhiteSpace(mission.AssignmentId))
            {
                continue;
            }

            missionsByAssignmentId[mission.AssignmentId] = mission;
        }

        return missionsByAssignmentId;
    }

    private static void AddClaimedAssignmentIds(
        HashSet<string> assignmentIds,
        ActiveMissionsResult missions)
    {
        foreach (AccountMission mission in missions.Missions)
        {
            if (mission != null && mission.IsClaimed)
            {
                AddAssignmentId(assignmentIds, mission.AssignmentId);
            }
        }
    }

    private static void AddAssignmentIds(
        HashSet<string> destination,
        IReadOnlyList<string> assignmentIds)
    {
        if (assignmentIds == null)
        {
            return;
        }

        foreach (string assignmentId in assignmentIds)
        {
            AddAssignmentId(destination, assignmentId);
        }
    }

    /// <summary>
    /// Blank or null ids are dropped here rather than reported, for every caller.
    /// </summary>
    private static void AddAssignmentId(HashSet<string> assignmentIds, string assignmentId)
    {
        if (!string.IsNullOrWhiteSpace(assignmentId))
        {
            assignmentIds.Add(assignmentId);
        }
    }

    /// <summary>
    /// The order of the returned ids follows HashSet enumeration, which is not guaranteed to match
    /// insertion order.
    /// </summary>
    private static string[] ToArray(HashSet<string> assignmentIds)
    {
        string[] array = new string[assignmentIds.Count];
        assignmentIds.CopyTo(array);
        return array;
    }
}
