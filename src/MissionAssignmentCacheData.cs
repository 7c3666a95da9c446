/*
 * JsonUtility root object for one player's cached missions. The missions field defaults to an
 * empty array rather than null.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class MissionAssignmentCacheData
{
    public int formatVersion;
    public int catalogVersion;
    public string dailyPeriodId;
    public string weeklyPeriodId;
    public string loadedAtUtc;
    public CachedMissionData[] missions = Array.Empty<CachedMissionData>();
}
