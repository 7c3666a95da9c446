/*
 * Tracks two tutorial milestones as PlayerPrefs flags. A separate static helper stores the UTC
 * time the profile display name was last updated. Each write flushes with PlayerPrefs.Save.
 */
using UnityEngine;

public sealed class PlayerPrefsTutorialProgressRepository : ITutorialProgressRepository
{
    private const string PromptedKey = "tutorial.prompted";
    private const string CompletedKey = "tutorial.completed";

    /// <summary>
    /// Both flags depend on key presence alone, and the stored int value is never read. Only
    /// deleting the key, as ResetAll does, clears a flag.
    /// </summary>
    public bool HasBeenPrompted => PlayerPrefs.HasKey(PromptedKey);
    public bool HasBeenCompleted => PlayerPrefs.HasKey(CompletedKey);

    public void MarkPrompted()
    {
        PlayerPrefs.SetInt(PromptedKey, 1);
        PlayerPrefs.Save();
    }

    public void MarkCompleted()
    {
        PlayerPrefs.SetInt(CompletedKey, 1);
        PlayerPrefs.Save();
    }

    public void ResetAll()
    {
        PlayerPrefs.DeleteKey(PromptedKey);
        PlayerPrefs.DeleteKey(CompletedKey);
        PlayerPrefs.Save();
    }
}

public static class PlayerProfileDisplayNameSyncPrefs
{
    private const string DisplayNameUpdatedAtKey = "profile.displayNameUpdatedAt";

    public static System.DateTimeOffset LoadUpdatedAtUtc()
    {
        var raw = PlayerPrefs.GetString(DisplayNameUpdatedAtKey, string.Empty);
        // A missing or blank value yields DateTimeOffset.MinValue, as does unparseable text below,
        // so callers cannot tell an absent timestamp from a corrupt one.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return System.DateTimeOffset.MinValue;
        }

        if (!System.DateTimeOffset.TryParse(
                raw,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var parsed))
        {
            return System.DateTimeOffset.MinValue;
        }

        return parsed;
    }

    public static void SaveUpdatedAtUtc(System.DateTimeOffset updatedAtUtc)
    {
        PlayerPrefs.SetString(
            DisplayNameUpdatedAtKey,
            updatedAtUtc.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
    }
}
