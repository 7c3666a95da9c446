/*
 * Builds PlayerProfileSnapshot values, a plain serializable record of display name, icon, border
 * and rank ids, for the local player and for non-player participants. Both factories take fallback
 * icon and border ids from a cosmetic library cached in a static field. The local path also loads
 * saved values through PlayerProfilePrefs. It replaces any saved icon or border the library does
 * not contain with those fallbacks, while the display name and rank are passed through unchecked.
 */
using System;
using UnityEngine;

[Serializable]
public struct PlayerProfileSnapshot
{
    public string displayName;
    public string profileIconId;
    public string profileBorderId;
    public string rankId;

    public PlayerProfileSnapshot(
        string displayName,
        string profileIconId,
        string profileBorderId,
        string rankId)
    {
        this.displayName = displayName;
        this.profileIconId = profileIconId;
        this.profileBorderId = profileBorderId;
        this.rankId = rankId;
    }

    public bool HasDisplayName => !string.IsNullOrWhiteSpace(displayName);
}

public static class PlayerProfileUtility
{
    private static ProfileCosmeticLibrary _cosmeticLibrary;

    private static ProfileCosmeticLibrary LoadCosmeticLibrary()
    {
        // Unity's overloaded bool test treats a destroyed library as missing, so the cache is
        // fetched again from ProfileCosmeticLibrary.Current in that case.
        if (!_cosmeticLibrary)
        {
            _cosmeticLibrary = ProfileCosmeticLibrary.Current;
        }

        return _cosmeticLibrary;
    }

    public static PlayerProfileSnapshot CreateNonPlayerProfile(
        string displayName,
        string defaultRankId = "bronze_3")
    {
        ProfileCosmeticLibrary library = LoadCosmeticLibrary();
        // Without a library, both cosmetic ids fall back to empty strings.
        string iconId = library ? library.GetFallbackId(ProfileCosmeticType.Icon) : string.Empty;
        string borderId = library ? library.GetFallbackId(ProfileCosmeticType.Border) : string.Empty;
        return new PlayerProfileSnapshot(displayName, iconId, borderId, defaultRankId);
    }

    public static PlayerProfileSnapshot CreateLocalPlayerProfile(
        string fallbackDisplayName,
        string defaultRankId = "bronze_3")
    {
        ProfileCosmeticLibrary library = LoadCosmeticLibrary();
        string iconId = library ? library.GetFallbackId(ProfileCosmeticType.Icon) : string.Empty;
        string borderId = library ? library.GetFallbackId(ProfileCosmeticType.Border) : string.Empty;

        PlayerProfileSnapshot profile = PlayerProfilePrefs.Load(
            fallbackDisplayName,
            iconId,
            borderId,
            defaultRankId);

        // Without a library, the loaded ids are returned without membership checks.
        if (!library)
        {
            return profile;
        }

        if (!library.Contains(ProfileCosmeticType.Icon, profile.profileIconId))
        {
            profile.profileIconId = iconId;
        }

        if (!library.Contains(ProfileCosmeticType.Border, profile.profileBorderId))
        {
            profile.profileBorderId = borderId;
        }

        return profile;
    }
}
