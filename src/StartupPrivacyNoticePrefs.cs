/*
 * Records in PlayerPrefs whether the user has acknowledged the startup privacy notice, storing the
 * acknowledged notice version.
 */
using UnityEngine;

public static class StartupPrivacyNoticePrefs
{
    private const string AcknowledgedVersionKey = "startup.privacy-notice-version";
    private const int CurrentVersion = 1;

    /// <summary>
    /// Raising CurrentVersion makes any lower stored version read as unacknowledged.
    /// </summary>
    public static bool HasAcknowledged => PlayerPrefs.GetInt(AcknowledgedVersionKey, 0) >= CurrentVersion;

    public static void Acknowledge()
    {
        PlayerPrefs.SetInt(AcknowledgedVersionKey, CurrentVersion);
        PlayerPrefs.Save();
    }

    public static void Reset()
    {
        PlayerPrefs.DeleteKey(AcknowledgedVersionKey);
        PlayerPrefs.Save();
    }
}
