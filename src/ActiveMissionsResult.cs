/*
 * Immutable set of active missions, together with the catalog version, daily and weekly period
 * ids, and load time they arrived with.
 */
using System;
using System.Collections.Generic;

public sealed class ActiveMissionsResult
{
    public int CatalogVersion { get; }
    public string DailyPeriodId { get; }
    public string WeeklyPeriodId { get; }
    public IReadOnlyList<AccountMission> Missions { get; }
    public DateTimeOffset LoadedAtUtc { get; }

    internal ActiveMissionsResult(
        int catalogVersion,
        string dailyPeriodId,
        string weeklyPeriodId,
        AccountMission[] missions,
        DateTimeOffset loadedAtUtc)
    {
        CatalogVersion = catalogVersion;
        DailyPeriodId = dailyPeriodId;
        WeeklyPeriodId = weeklyPeriodId;
        // Array.AsReadOnly wraps the passed array rather than copying it, so later writes to that
        // array would still show through Missions.
        Missions = Array.AsReadOnly(missions);
        LoadedAtUtc = loadedAtUtc;
    }
}
