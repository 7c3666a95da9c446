/*
 * Stores one auth session per project reference as versioned JSON in PlayerPrefs, behind
 * IAuthSessionRepository. The constructor fixes the storage key from the validated project
 * reference, and TryLoad, Save and Clear all work on that one key. Save and Clear flush
 * PlayerPrefs immediately. Entries that are blank, outdated or unreadable are deleted when
 * loading.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class PlayerPrefsAuthSessionRepository : IAuthSessionRepository
{
    private const int CurrentStorageVersion = 1;
    private const string StorageKeyPrefix = "auth.supabase.";
    private const string StorageKeySuffix = ".session";
    /// <summary>
    /// Allows only lowercase letters, digits, underscore and hyphen, so the reference goes into the
    /// key without other characters.
    /// </summary>
    private static readonly Regex ProjectRefRegex = new("^[a-z0-9_-]+$", RegexOptions.Compiled);
    private readonly string storageKey;

    public PlayerPrefsAuthSessionRepository(string projectRef)
    {
        if (string.IsNullOrWhiteSpace(projectRef) || !ProjectRefRegex.IsMatch(projectRef))
        {
            throw new ArgumentException("Supabase project reference is invalid.", nameof(projectRef));
        }

        // The key is prefix, reference and suffix joined, so each project reference gets its own
        // separate entry.
        storageKey = StorageKeyPrefix + projectRef + StorageKeySuffix;
    }

    public bool TryLoad(out AuthSession session)
    {
        session = null;
        if (!PlayerPrefs.HasKey(storageKey))
        {
            return false;
        }

        var rawJson = PlayerPrefs.GetString(storageKey, string.Empty);
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            Clear();
            return false;
        }

        try
        {
            var stored = JsonUtility.FromJson<StoredAuthSession>(rawJson);
            // Any other storage version is cleared rather than migrated.
            if (stored == null || stored.storageVersion != CurrentStorageVersion)
            {
                Clear();
                return false;
            }

            // Exceptions of the three types caught below, whether thrown here or during
            // deserialization, clear the entry and report no session.
            session = new AuthSession(
                stored.accessToken,
                stored.refreshToken,
                stored.expiresAtUnixSeconds,
                stored.userId,
                stored.isAnonymous);
            return true;
        }
        catch (ArgumentException)
        {
            Clear();
            return false;
        }
        catch (FormatException)
        {
            Clear();
            return false;
        }
        catch (OverflowException)
        {
            Clear();
            return false;
        }
    }

    public void Save(AuthSession session)
    {
        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        var stored = new StoredAuthSession
        {
            storageVersion = CurrentStorageVersion,
            accessToken = session.AccessToken,
            refreshToken = session.RefreshToken,
            expiresAtUnixSeconds = session.ExpiresAtUnixSeconds,
            userId = session.UserId,
            isAnonymous = session.IsAnonymous,
        };

        PlayerPrefs.SetString(storageKey, JsonUtility.ToJson(stored));
        PlayerPrefs.Save();
    }

    public void Clear()
    {
        PlayerPrefs.DeleteKey(storageKey);
        PlayerPrefs.Save();
    }

    [Serializable]
    private sealed class StoredAuthSession
    {
        public int storageVersion;
        public string accessToken;
        public string refreshToken;
        public long expiresAtUnixSeconds;
        public string userId;
        public bool isAnonymous;
    }
}
