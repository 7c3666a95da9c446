/*
 * Stores a player's active missions in PlayerPrefs as JSON and reads them back. Save flattens an
 * ActiveMissionsResult into the serializable CachedMissionData and MissionAssignmentCacheData
 * shapes, writing timestamps as round-trip strings. TryLoad reverses this and rebuilds the
 * immutable objects. Entries are keyed by the trimmed player id and tagged with a format version.
 * An entry is deleted if it fails to deserialize, carries another format version, or contains a
 * mission that cannot be rebuilt, so the next load starts clean.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Public-field mirror of AccountMission so JsonUtility can serialize it. Timestamps are strings,
/// and an empty completedAtUtc or claimedAtUtc means no value.
/// </summary>
[Serializable]
public sealed class CachedMissionData
{
    public string assignmentId;
    public CachedMissionDefinitionData definition;
    public string startsAtUtc;
    public string endsAtUtc;
    public int progress;
    public int target;
    public string completedAtUtc;
    public string claimedAtUtc;
}

/// <summary>
/// Public-field mirror of AccountMissionDefinition, copied field for field on save and load.
/// </summary>
[Serializable]
public sealed class CachedMissionDefinitionData
{
    public string id;
    public int catalogVersion;
    public string periodKind;
    public string family;
    public string tier;
    public string metric;
    public int target;
    public string rewardCurrencyId;
    public int rewardAmount;
    public int sortOrder;
}

public static class MissionAssignmentCache
{
    /// <summary>
    /// Written into every saved entry. TryLoad discards entries whose formatVersion differs, so
    /// change this whenever the stored shape changes.
    /// </summary>
    private const int CurrentFormatVersion = 1;
    private const string CacheKeyPrefix = "missions.cache.";

    /// <summary>
    /// Returns false with missions set to null when the player id is blank, no entry exists, or the
    /// entry is unusable. Unusable entries are also deleted.
    /// </summary>
    public static bool TryLoad(string playerId, out ActiveMissionsResult missions)
    {
        missions = null;

        if (string.IsNullOrWhiteSpace(playerId))
        {
            return false;
        }

        string cacheKey = GetCacheKey(playerId);
        if (!PlayerPrefs.HasKey(cacheKey))
        {
            return false;
        }

        // JsonUtility.FromJson throws on malformed text, and the catch treats that like any other
        // bad entry: it logs and clears.
        try
        {
            MissionAssignmentCacheData data = JsonUtility.FromJson<MissionAssignmentCacheData>(
                PlayerPrefs.GetString(cacheKey));

            // An entry whose JSON parses but has another format, for example formatVersion 0
            // against CurrentFormatVersion 1, fails here and is cleared.
            if (data != null
                && data.formatVersion == CurrentFormatVersion
                && TryBuildResult(data, out missions))
            {
                return true;
            }

            Clear(playerId);
            return false;
        }
        catch (Exception exception)
        {
            Debug.LogWarning($"Failed to load cached missions: {exception.Message}");
            Clear(playerId);
            return false;
        }
    }

    /// <summary>
    /// Does nothing for a blank player id or a null result. Otherwise it overwrites the player's
    /// entry and flushes PlayerPrefs immediately.
    /// </summary>
    public static void Save(string playerId, ActiveMissionsResult missions)
    {
        if (string.IsNullOrWhiteSpace(playerId) || missions == null)
        {
            return;
        }

        string serialized = JsonUtility.ToJson(BuildCacheData(missions));
        PlayerPrefs.SetString(GetCacheKey(playerId), serialized);
        PlayerPrefs.Save();
    }

    public static void Clear(string playerId)
    {
        if (string.IsNullOrWhiteSpace(playerId))
        {
            return;
        }

        PlayerPrefs.DeleteKey(GetCacheKey(playerId));
        PlayerPrefs.Save();
    }

    private static MissionAssignmentCacheData BuildCacheData(ActiveMissionsResult missions)
    {
        CachedMissionData[] items = new CachedMissionData[missions.Missions.Count];
        for (int index = 0; index < missions.Missions.Count; index++)
        {
            items[index] = BuildCachedMission(missions.Missions[index]);
        }

        return new MissionAssignmentCacheData
        {
            formatVersion = CurrentFormatVersion,
            catalogVersion = missions.CatalogVersion,
            dailyPeriodId = missions.DailyPeriodId,
            weeklyPeriodId = missions.WeeklyPeriodId,
            loadedAtUtc = FormatTimestamp(missions.LoadedAtUtc),
            missions = items
        };
    }

    private static CachedMissionData BuildCachedMission(AccountMission mission)
    {
        AccountMissionDefinition definition = mission.Definition;

        return new CachedMissionData
        {
            assignmentId = mission.AssignmentId,
            definition = new CachedMissionDefinitionData
            {
                id = definition.Id,
                catalogVersion = definition.CatalogVersion,
                periodKind = definition.PeriodKind,
                family = definition.Family,
                tier = definition.Tier,
                metric = definition.Metric,
                target = definition.Target,
                rewardCurrencyId = definition.RewardCurrencyId,
                rewardAmount = definition.RewardAmount,
                sortOrder = definition.SortOrder
            },
            startsAtUtc = FormatTimestamp(mission.StartsAtUtc),
            endsAtUtc = FormatTimestamp(mission.EndsAtUtc),
            progress = mission.Progress,
            target = mission.Target,
            completedAtUtc = FormatNullableTimestamp(mission.CompletedAtUtc),
            claimedAtUtc = FormatNullableTimestamp(mission.ClaimedAtUtc)
        };
    }

    /// <summary>
    /// Succeeds only if the load time and every mission parse. One bad mission rejects the whole
    /// entry instead of being dropped alone. A null missions array becomes an empty list.
    /// </summary>
    private static bool TryBuildResult(MissionAssignmentCacheData data, out ActiveMissionsResult result)
    {
        result = null;

        if (!TryParseTimestamp(data.loadedAtUtc, out DateTimeOffset loadedAtUtc))
        {
            return false;
        }

        CachedMissionData[] cachedMissions = data.missions ?? Array.Empty<CachedMissionData>();
        List<AccountMission> missions = new List<AccountMission>(cachedMissions.Length);

        foreach (CachedMissionData cachedMission in cachedMissions)
        {
            if (!TryBuildMission(cachedMission, out AccountMission mission))
            {
                return false;
            }

            missions.Add(mission);
        }

        result = new ActiveMissionsResult(
            data.catalogVersion,
            data.dailyPeriodId,
            data.weeklyPeriodId,
            missions.ToArray(),
            loadedAtUtc);
        return true;
    }

    /// <summary>
    /// Rejects a mission that is null, lacks a definition, has a blank assignment id, or has a
    /// start time, end time, or non-blank completion or claim time that does not parse.
    /// </summary>
    private static bool TryBuildMission(CachedMissionData data, out AccountMission mission)
    {
        mission = null;

        if (data == null || data.definition == null || string.IsNullOrWhiteSpace(data.assignmentId))
        {
            return false;
        }

        if (!TryParseTimestamp(data.startsAtUtc, out DateTimeOffset startsAtUtc)
            || !TryParseTimestamp(data.endsAtUtc, out DateTimeOffset endsAtUtc)
            || !TryParseNullableTimestamp(data.completedAtUtc, out DateTimeOffset? completedAtUtc)
            || !TryParseNullableTimestamp(data.claimedAtUtc, out DateTimeOffset? claimedAtUtc))
        {
            return false;
        }

        CachedMissionDefinitionData definitionData = data.definition;
        AccountMissionDefinition definition = new AccountMissionDefinition(
            definitionData.id,
            definitionData.catalogVersion,
            definitionData.periodKind,
            definitionData.family,
            definitionData.tier,
            definitionData.metric,
            definitionData.target,
            definitionData.rewardCurrencyId,
            definitionData.rewardAmount,
            definitionData.sortOrder);

        // Clamps counts on load. A stored progress of -3 becomes 0 and a target of 0 becomes 1, so
        // IsComplete never compares against a zero or negative target.
        mission = new AccountMission(
            data.assignmentId,
            definition,
            startsAtUtc,
            endsAtUtc,
            Mathf.Max(0, data.progress),
            Mathf.Max(1, data.target),
            completedAtUtc,
            claimedAtUtc);
        return true;
    }

    private static string FormatTimestamp(DateTimeOffset timestamp)
    {
        // The "O" round-trip format keeps the offset and full precision, so TryParseTimestamp with
        // RoundtripKind restores the same instant.
        return timestamp.ToString("O", CultureInfo.InvariantCulture);
    }

    private static string FormatNullableTimestamp(DateTimeOffset? timestamp)
    {
        // A missing timestamp is stored as an empty string, which TryParseNullableTimestamp reads
        // back as null.
        return timestamp.HasValue ? FormatTimestamp(timestamp.Value) : string.Empty;
    }

    private static bool TryParseTimestamp(string value, out DateTimeOffset timestamp)
    {
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out timestamp);
    }

    /// <summary>
    /// Blank input counts as a successful parse to null. Only a non-blank string that fails to
    /// parse returns false.
    /// </summary>
    private static bool TryParseNullableTimestamp(string value, out DateTimeOffset? timestamp)
    {
        timestamp = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        if (!TryParseTimestamp(value, out DateTimeOffset parsedTimestamp))
        {
            return false;
        }

        timestamp = parsedTimestamp;
        return true;
    }

    /// <summary>
    /// Trimming makes " p1 " and "p1" share one entry. Every public caller rejects blank ids first,
    /// because Trim on null would throw.
    /// </summary>
    private static string GetCacheKey(string playerId)
    {
        return CacheKeyPrefix + playerId.Trim();
    }
}
