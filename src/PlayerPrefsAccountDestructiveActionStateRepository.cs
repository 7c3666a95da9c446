/*
 * Keeps at most one pending destructive account action, with an optional replacement auth session,
 * as versioned JSON under a single PlayerPrefs key. Save flattens the action and the session into
 * the private StoredState and flushes PlayerPrefs at once. TryLoad reverses this into an
 * AccountDestructiveActionLocalState. An entry that is blank, has the wrong version, an unknown
 * action type or a bad timestamp is deleted while loading, so later loads report nothing instead
 * of failing again.
 */
using System;
using System.Globalization;
using UnityEngine;

public sealed class PlayerPrefsAccountDestructiveActionStateRepository
{
    /// <summary>
    /// Entries saved with any other version are discarded on load, not migrated.
    /// </summary>
    private const int CurrentStorageVersion = 1;
    private const string StorageKey = "account.destructiveAction.pending";

    public bool TryLoad(out AccountDestructiveActionLocalState state)
    {
        state = null;
        if (!PlayerPrefs.HasKey(StorageKey))
        {
            return false;
        }

        var json = PlayerPrefs.GetString(StorageKey, string.Empty);
        if (string.IsNullOrWhiteSpace(json))
        {
            Clear();
            return false;
        }

        try
        {
            var storedState = JsonUtility.FromJson<StoredState>(json);
            if (storedState == null || storedState.storageVersion != CurrentStorageVersion)
            {
                Clear();
                return false;
            }

            // Enum.TryParse here is case-sensitive and also accepts numeric strings. A null or
            // unknown name fails and clears the entry.
            if (!Enum.TryParse(storedState.actionType, out AccountDestructiveActionType actionType))
            {
                Clear();
                return false;
            }

            // A timestamp without an offset is read as UTC, and the result is normalised to offset
            // zero. A null or malformed string throws and is handled by the catch below.
            var executeAfterUtc = DateTimeOffset.Parse(
                storedState.executeAfterUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

            var replacementSession = ParseReplacementSession(storedState);
            state = new AccountDestructiveActionLocalState(
                actionType,
                storedState.actionId,
                executeAfterUtc,
                replacementSession);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or FormatException
            or OverflowException)
        {
            Clear();
            return false;
        }
    }

    public void Save(AccountDestructiveAction action, AuthSession replacementSession)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        var storedState = new StoredState
        {
            storageVersion = CurrentStorageVersion,
            actionType = action.ActionType.ToString(),
            actionId = action.ActionId,
            executeAfterUtc = action.ExecuteAfterUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
        };

        // Without a session, the replacement fields keep their defaults (null strings, zero
        // expiry), and ParseReplacementSession turns those back into null.
        if (replacementSession != null)
        {
            storedState.replacementAccessToken = replacementSession.AccessToken;
            storedState.replacementRefreshToken = replacementSession.RefreshToken;
            storedState.replacementExpiresAtUnixSeconds = replacementSession.ExpiresAtUnixSeconds;
            storedState.replacementUserId = replacementSession.UserId;
            storedState.replacementIsAnonymous = replacementSession.IsAnonymous;
        }

        PlayerPrefs.SetString(StorageKey, JsonUtility.ToJson(storedState));
        PlayerPrefs.Save();
    }

    public void Clear()
    {
        PlayerPrefs.DeleteKey(StorageKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Returns null unless both tokens and the user id are non-blank and the expiry is positive. A
    /// partly stored session is therefore dropped while the action itself still loads.
    /// </summary>
    private static AuthSession ParseReplacementSession(StoredState storedState)
    {
        if (string.IsNullOrWhiteSpace(storedState.replacementAccessToken)
            || string.IsNullOrWhiteSpace(storedState.replacementRefreshToken)
            || string.IsNullOrWhiteSpace(storedState.replacementUserId)
            || storedState.replacementExpiresAtUnixSeconds <= 0)
        {
            return null;
        }

        return new AuthSession(
            storedState.replacementAccessToken,
            storedState.replacementRefreshToken,
            storedState.replacementExpiresAtUnixSeconds,
            storedState.replacementUserId,
            storedState.replacementIsAnonymous);
    }

    /// <summary>
    /// The fields are public because JsonUtility serializes public fields of a Serializable class.
    /// The enum and the timestamp are kept as strings.
    /// </summary>
    [Serializable]
    private sealed class StoredState
    {
        public int storageVersion;
        public string actionType;
        public string actionId;
        public string executeAfterUtc;
        public string replacementAccessToken;
        public string replacementRefreshToken;
        public long replacementExpiresAtUnixSeconds;
        public string replacementUserId;
        public bool replacementIsAnonymous;
    }
}
