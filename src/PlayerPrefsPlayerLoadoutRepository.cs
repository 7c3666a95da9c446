/*
 * Persists one account loadout as separate PlayerPrefs string entries under keys prefixed
 * "loadout.": one per identifier plus a timestamp. Save normalizes blank identifiers to the same
 * fallbacks Load uses for missing keys, writes every key and flushes with PlayerPrefs.Save. Load
 * rebuilds the loadout from those keys. Clear deletes every key, so the next Load yields the
 * fallbacks and the epoch timestamp.
 */
using System;
using System.Globalization;
using UnityEngine;

public sealed class PlayerPrefsPlayerLoadoutRepository : IPlayerLoadoutRepository
{
    private const string PlayerIdKey = "loadout.playerId";
    private const string WardenIdKey = "loadout.wardenId";
    private const string WardenSkinIdKey = "loadout.wardenSkinId";
    private const string BreakerSkinIdKey = "loadout.breakerSkinId";
    private const string BrickSkinIdKey = "loadout.brickSkinId";
    private const string WallSkinIdKey = "loadout.wallSkinId";
    private const string FalloutSkinIdKey = "loadout.falloutSkinId";
    private const string FieldSkinIdKey = "loadout.fieldSkinId";
    private const string UpdatedAtKey = "loadout.updatedAt";

    public AccountLoadout Load()
    {
        // The timestamp is parsed before the constructor call. A missing key reads as an empty
        // string, which fails to parse and becomes the Unix epoch.
        var updatedAt = ParseUpdatedAt(PlayerPrefs.GetString(UpdatedAtKey, string.Empty));
        // Fallbacks apply only when a key is absent, and a stored empty string comes back as is.
        // Save never writes one for the warden and skin keys, because ResolveIdentifier replaces
        // blanks there.
        return new AccountLoadout(
            PlayerPrefs.GetString(PlayerIdKey, string.Empty),
            PlayerPrefs.GetString(WardenIdKey, "equalizer"),
            PlayerPrefs.GetString(WardenSkinIdKey, "default"),
            PlayerPrefs.GetString(BreakerSkinIdKey, "default"),
            PlayerPrefs.GetString(BrickSkinIdKey, "default"),
            PlayerPrefs.GetString(WallSkinIdKey, "default"),
            PlayerPrefs.GetString(FalloutSkinIdKey, "default"),
            PlayerPrefs.GetString(FieldSkinIdKey, "default"),
            updatedAt);
    }

    public void Save(AccountLoadout loadout)
    {
        if (loadout == null)
        {
            throw new ArgumentNullException(nameof(loadout));
        }

        // PlayerId is written as given, with only null turned into an empty string; it is neither
        // trimmed nor given a fallback.
        PlayerPrefs.SetString(PlayerIdKey, loadout.PlayerId ?? string.Empty);
        PlayerPrefs.SetString(WardenIdKey, ResolveIdentifier(loadout.WardenId, "equalizer"));
        PlayerPrefs.SetString(WardenSkinIdKey, ResolveIdentifier(loadout.WardenSkinId, "default"));
        PlayerPrefs.SetString(BreakerSkinIdKey, ResolveIdentifier(loadout.BreakerSkinId, "default"));
        PlayerPrefs.SetString(BrickSkinIdKey, ResolveIdentifier(loadout.BrickSkinId, "default"));
        PlayerPrefs.SetString(WallSkinIdKey, ResolveIdentifier(loadout.WallSkinId, "default"));
        PlayerPrefs.SetString(FalloutSkinIdKey, ResolveIdentifier(loadout.FalloutSkinId, "default"));
        PlayerPrefs.SetString(FieldSkinIdKey, ResolveIdentifier(loadout.FieldSkinId, "default"));
        // Stored as round-trip "O" text of the UTC instant, ending in Z, which ParseUpdatedAt
        // reads back with offset zero.
        PlayerPrefs.SetString(UpdatedAtKey, loadout.UpdatedAtUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        PlayerPrefs.Save();
    }

    public void Clear()
    {
        PlayerPrefs.DeleteKey(PlayerIdKey);
        PlayerPrefs.DeleteKey(WardenIdKey);
        PlayerPrefs.DeleteKey(WardenSkinIdKey);
        PlayerPrefs.DeleteKey(BreakerSkinIdKey);
        PlayerPrefs.DeleteKey(BrickSkinIdKey);
        PlayerPrefs.DeleteKey(WallSkinIdKey);
        PlayerPrefs.DeleteKey(FalloutSkinIdKey);
        PlayerPrefs.DeleteKey(FieldSkinIdKey);
        PlayerPrefs.DeleteKey(UpdatedAtKey);
        PlayerPrefs.Save();
    }

    private static DateTimeOffset ParseUpdatedAt(string value)
    {
        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal converts any
        // parsed offset to zero, so a successful parse is always a UTC value.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
        {
            return DateTimeOffset.UnixEpoch;
        }

        return parsed;
    }

    private static string ResolveIdentifier(string value, string fallback)
    {
        // For example, "  shadow  " is stored as "shadow", while null, "" or "   " become the
        // fallback.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
