/*
 * Stores the player's profile in PlayerPrefs under keys prefixed "profile.". It holds a persistent
 * nine-digit player ID, created on first request, and four display fields that are loaded with
 * caller-supplied fallbacks and saved together. Both writers flush with PlayerPrefs.Save.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class PlayerPrefsPlayerProfileRepository : IPlayerProfileRepository
{
    private const string PlayerIdKey = "profile.playerId";
    private const string DisplayNameKey = "profile.displayName";
    private const string IconIdKey = "profile.iconId";
    private const string BorderIdKey = "profile.borderId";
    private const string RankIdKey = "profile.rankId";
    private static readonly Regex NineDigitRegex = new Regex(@"^[0-9]{9}$", RegexOptions.Compiled);

    public string GetOrCreatePlayerId()
    {
        if (PlayerPrefs.HasKey(PlayerIdKey))
        {
            var existingId = PlayerPrefs.GetString(PlayerIdKey, string.Empty);
            // A stored ID that is not exactly nine ASCII digits, such as "12345" or "abc123456",
            // is logged and replaced rather than returned.
            if (NineDigitRegex.IsMatch(existingId))
            {
                return existingId;
            }
            
            Debug.LogWarning($"Player ID '{existingId}' is not a valid 9-digit number. Generating a new one.");
        }

        // The int overload of Random.Range excludes its maximum, so the value runs from 100000000
        // to 999999999. That is always nine digits with no leading zero, which passes
        // NineDigitRegex on the next call.
        var generatedPlayerId = UnityEngine.Random.Range(100_000_000, 1_000_000_000).ToString();
        PlayerPrefs.SetString(PlayerIdKey, generatedPlayerId);
        PlayerPrefs.Save();
        return generatedPlayerId;
    }

    public PlayerProfileSnapshot Load(string fallbackDisplayName, string fallbackIconId, string fallbackBorderId, string fallbackRankId)
    {
        var displayName = PlayerPrefs.GetString(DisplayNameKey, fallbackDisplayName);
        var iconId = PlayerPrefs.GetString(IconIdKey, fallbackIconId);
        var borderId = PlayerPrefs.GetString(BorderIdKey, fallbackBorderId);
        var rankId = PlayerPrefs.GetString(RankIdKey, fallbackRankId);

        // Only the display name is checked for blanks, which covers a stored empty or whitespace
        // name; the other three fields return whatever string is stored.
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = fallbackDisplayName;
        }

        return new PlayerProfileSnapshot(displayName, iconId, borderId, rankId);
    }

    public void Save(PlayerProfileSnapshot snapshot)
    {
        PlayerPrefs.SetString(DisplayNameKey, snapshot.displayName);
        PlayerPrefs.SetString(IconIdKey, snapshot.profileIconId);
        PlayerPrefs.SetString(BorderIdKey, snapshot.profileBorderId);
        PlayerPrefs.SetString(RankIdKey, snapshot.rankId);
        PlayerPrefs.Save();
    }
}
