/*
 * Stores progress for each assignment in PlayerPrefs under a fixed prefix plus the trimmed
 * assignment id, so ids that differ only by surrounding whitespace share one key. Every public
 * method ignores blank ids, and reads and writes clamp negative values to zero. Each write or
 * removal is saved to disk straight away.
 */
using System.Collections.Generic;
using UnityEngine;

// Local cache of account mission progress, keyed by assignment id.
public static class MissionProgressStore
{
    private const string ProgressKeyPrefix = "mission.progress.";

    public static int GetProgress(string assignmentId)
    {
        if (string.IsNullOrWhiteSpace(assignmentId))
            return 0;

        // A missing key reads as 0, and so does a stored negative value.
        return Mathf.Max(0, PlayerPrefs.GetInt(GetProgressKey(assignmentId), 0));
    }

    public static void SetProgress(string assignmentId, int progress)
    {
        if (string.IsNullOrWhiteSpace(assignmentId))
            return;

        PlayerPrefs.SetInt(GetProgressKey(assignmentId), Mathf.Max(0, progress));
        PlayerPrefs.Save();
    }

    public static void ClearProgress(string assignmentId)
    {
        if (string.IsNullOrWhiteSpace(assignmentId))
            return;

        string key = GetProgressKey(assignmentId);
        // Returning early for an absent key skips a needless Save.
        if (!PlayerPrefs.HasKey(key))
            return;

        PlayerPrefs.DeleteKey(key);
        PlayerPrefs.Save();
    }

    // Deletes the stored progress of every given assignment and saves once
    // if at least one key was removed.
    public static void ClearProgress(IEnumerable<string> assignmentIds)
    {
        if (assignmentIds == null)
            return;

        bool changed = false;
        foreach (string assignmentId in assignmentIds)
        {
            if (string.IsNullOrWhiteSpace(assignmentId))
                continue;

            string key = GetProgressKey(assignmentId);
            if (!PlayerPrefs.HasKey(key))
                continue;

            PlayerPrefs.DeleteKey(key);
            // Saving is deferred to after the loop, so a batch of removals costs one Save.
            changed = true;
        }

        if (changed)
            PlayerPrefs.Save();
    }

    private static string GetProgressKey(string assignmentId)
    {
        // Callers check for blank ids first, so the id passed in here is never null.
        return ProgressKeyPrefix + assignmentId.Trim();
    }
}
