// FILE: VisualAssetKeyBuilder.cs
using System;
using UnityEngine;

/// <summary>
/// Centralizes visual identity lookup by establishing stable product-theme keys.
/// Exact Addressables addresses can be remapped later without changing gameplay,
/// networking, or material-consuming code.
/// </summary>
public static class VisualAssetKeyBuilder
{
    private const string DefaultSkinId = "default";

    public static string BuildBattleBrickMaterialKey(BrickTier tier)
        => BuildBattleKey("bricks", BuildTierId(tier), "material");

    /// <summary>
    /// With a skin, the id is trimmed and lowercased by ResolveSkinId, so (Tier2, " Neon ") gives
    /// "battle/neon/bricks/t2/material"; a null or blank skin gives the same key as the overload
    /// above.
    /// </summary>
    public static string BuildBattleBrickMaterialKey(BrickTier tier, string skinId)
        => BuildBattleSkinKey(skinId, "bricks", BuildTierId(tier), "material");

    /// <summary>
    /// The key has the same shape as the material key and differs only in its last segment, e.g.
    /// Tier3 gives "battle/default/bricks/t3/sprite".
    /// </summary>
    public static string BuildBattleBrickSpriteKey(BrickTier tier)
        => BuildBattleKey("bricks", BuildTierId(tier), "sprite");

    public static string BuildBattleBrickSpriteKey(BrickTier tier, string skinId)
        => BuildBattleSkinKey(skinId, "bricks", BuildTierId(tier), "sprite");

    /// <summary>
    /// The visual-library keys have no skin overload and always sit under the default skin.
    /// </summary>
    public static string BuildBattleBrickVisualLibraryKey()
        => BuildBattleKey("bricks", "visual-library");

    public static string BuildBattleWardenCapSpriteKey(string wardenId)
    {
        // The ordinal comparison matches only the exact lowercase "equalizer". That warden shares
        // the generic "battle/default/paddle/cap/sprite" key; "Equalizer" or " equalizer" fall
        // through to a warden-specific key.
        if (string.Equals(wardenId, "equalizer", StringComparison.Ordinal))
        {
            return BuildBattlePaddleCapSpriteKey();
        }

        // BuildKey trims and lowercases wardenId. A null or blank id is dropped, leaving
        // "battle/default/warden/paddle-cap/sprite".
        return BuildBattleKey("warden", wardenId, "paddle-cap", "sprite");
    }

    public static string BuildBattleWardenCapSpriteKey(string wardenId, string skinId)
    {
        // A blank skin or the exact string "default" goes to the unskinned overload, so the
        // equalizer shortcut still applies. Other spellings such as "Default" continue below and
        // are lowercased to "default" by ResolveSkinId, without that shortcut.
        if (string.IsNullOrWhiteSpace(skinId) || string.Equals(skinId, DefaultSkinId, StringComparison.Ordinal))
        {
            return BuildBattleWardenCapSpriteKey(wardenId);
        }

        // For example, ("Sentinel", "Frost") gives
        // "battle/frost/warden/sentinel/paddle-cap/sprite".
        return BuildBattleSkinKey(skinId, "warden", wardenId, "paddle-cap", "sprite");
    }

    public static string BuildBattlePaddleBeamMaterialKey()
        => BuildBattleKey("paddle", "beam", "material");

    public static string BuildBattlePaddleCapMaterialKey()
        => BuildBattleKey("paddle", "cap", "material");

    public static string BuildBattlePaddleCapSpriteKey()
        => BuildBattleKey("paddle", "cap", "sprite");

    public static string BuildBattlePaddleVisualLibraryKey()
        => BuildBattleKey("paddle", "visual-library");

    public static string BuildBattleBallPlasmaMaterialKey()
        => BuildBattleKey("ball", "plasma", "material");

    public static string BuildBattleBallTrailMaterialKey()
        => BuildBattleKey("ball", "trail", "material");

    /// <summary>
    /// All breaker keys use the "ball" segment and take their skin from skinId. The ball materials
    /// above have no skin parameter and stay on the default skin.
    /// </summary>
    public static string BuildBattleBreakerVisualMapKey(string skinId)
        => BuildBattleSkinKey(skinId, "ball", "visual-map");

    public static string BuildBattleBreakerPreviewSpriteKey(string skinId)
        => BuildBattleSkinKey(skinId, "ball", "sprite");

    public static string BuildBattleBreakerDetailsKey(string skinId)
        => BuildBattleSkinKey(skinId, "ball", "details");

    public static string BuildBattleBreakerNoiseKey(string skinId)
        => BuildBattleSkinKey(skinId, "ball", "noise");

    public static string BuildBattleBreakerVisualLibraryKey()
        => BuildBattleKey("ball", "visual-library");

    /// <summary>
    /// Field, wall and fallout materials are fixed to the default skin, while their sprite and map
    /// keys follow the given skin.
    /// </summary>
    public static string BuildBattleFieldMaterialKey()
        => BuildBattleKey("field", "material");

    public static string BuildBattleFieldSpriteKey(string skinId)
        => BuildBattleSkinKey(skinId, "field", "sprite");

    public static string BuildBattleFieldVisualLibraryKey()
        => BuildBattleKey("field", "visual-library");

    public static string BuildBattleWallMaterialKey()
        => BuildBattleKey("wall", "material");

    public static string BuildBattleWallSpriteKey(string skinId)
        => BuildBattleSkinKey(skinId, "wall", "sprite");

    public static string BuildBattleFalloutMaterialKey()
        => BuildBattleKey("fallout", "material");

    public static string BuildBattleFalloutVisualMapKey(string skinId)
        => BuildBattleSkinKey(skinId, "fallout", "visual-map");

    public static string BuildBattleFalloutPreviewSpriteKey(string skinId)
        => BuildBattleSkinKey(skinId, "fallout", "sprite");

    // Alias for the fallout preview sprite key.
    public static string BuildBattleFalloutBaseKey(string skinId)
        => BuildBattleFalloutPreviewSpriteKey(skinId);

    public static string BuildBattleFalloutDetailsKey(string skinId)
        => BuildBattleSkinKey(skinId, "fallout", "details");

    public static string BuildBattleFalloutNoiseKey(string skinId)
        => BuildBattleSkinKey(skinId, "fallout", "noise");

    public static string BuildBattleFalloutVisualLibraryKey()
        => BuildBattleKey("fallout", "visual-library");

    /// <summary>
    /// This resolves to "battle/default/manifest".
    /// </summary>
    public static string BuildBattleManifestKey()
        => BuildBattleKey("manifest");

    public static string BuildUiPanelMaterialKey()
        => BuildUiKey("panel", "material");

    public static string BuildUiBackgroundVerticalMaterialKey()
        => BuildUiKey("background", "vertical", "material");

    public static string BuildUiBackgroundDiagonalMaterialKey()
        => BuildUiKey("background", "diagonal", "material");

    public static string BuildUiBackgroundDominanceDiagonalMaterialKey()
        => BuildUiKey("background", "dominance-diagonal", "material");

    public static string BuildUiThemeManifestKey()
        => BuildUiKey("manifest");

    public static string BuildProfileIconSpriteKey(string iconId)
        => BuildProfileKey("icons", iconId, "sprite");

    public static string BuildProfileIconMaterialKey(string iconId)
        => BuildProfileKey("icons", iconId, "material");

    public static string BuildProfileBorderSpriteKey(string borderId)
        => BuildProfileKey("borders", borderId, "sprite");

    public static string BuildProfilePlaceholderSpriteKey(string placeholderId)
        => BuildProfileKey("placeholders", placeholderId, "sprite");

    public static string BuildProfileSelectionFrameSpriteKey()
        => BuildProfileKey("selection", "frame", "sprite");

    /// <summary>
    /// For example, RankLeague.Gold gives "rank/default/gold/icon". Any value outside the four
    /// named leagues falls back to the bronze icon key.
    /// </summary>
    public static string BuildRankLeagueIconKey(RankLeague league)
        => BuildRankKey(GetRankLeagueId(league), "icon");

    /// <summary>
    /// For example, 3 gives "rank/default/numbers/3"; the number is written without padding.
    /// </summary>
    public static string BuildRankNumberKey(int value)
        => BuildRankKey("numbers", value.ToString());

    public static string BuildRankManifestKey()
        => BuildRankKey("manifest");

    /// <summary>
    /// The Arbiter keys below are returned as literal strings and do not pass through BuildKey, so
    /// they keep their spaces and capitals exactly as written.
    /// </summary>
    public static string BuildArbiterEyeSpriteSetKey()
        => "Materials and Physics/Arbiter/Eye/Arbiter Eyes";

    public static string BuildArbiterEyeMaterialKey()
        => "Materials and Physics/Arbiter/Eye/Arbiter Eye";

    /// <summary>
    /// These are written in the profile key shape, with the hyphenated ids that
    /// ResolveLegacyAddress accepts directly.
    /// </summary>
    public static string BuildArbiterCoreMaterialKey()
        => "profile/default/icons/arbiter-core/material";

    public static string BuildArbiterCoreSpriteKey()
        => "profile/default/icons/arbiter-core/sprite";

    public static string BuildArbiterCrownMaterialKey()
        => "profile/default/icons/arbiter-crown/material";

    public static string BuildArbiterCrownSpriteKey()
        => "profile/default/icons/arbiter-crown/sprite";

    public static string BuildArbiterFragmentMaterialKey()
        => "Materials and Physics/Arbiter/Fragments/Arbiter Fragment";

    public static string BuildArbiterFragmentSpriteKey()
        => "Materials and Physics/Arbiter/Fragments/Arbiter Fragments";

    /// <summary>
    /// index is zero-based and is not range-checked, so 0 gives "Arbiter Main Fragment 1" and 7
    /// gives "Arbiter Main Fragment 8".
    /// </summary>
    public static string BuildArbiterMainFragmentSpriteName(int index)
        => string.Format("Arbiter Main Fragment {0}", index + 1);

    /// <summary>
    /// Indices 0 to 4 map to names 1 to 5; any other index, including a negative one, falls back to
    /// the first sub fragment name.
    /// </summary>
    public static string BuildArbiterSubFragmentSpriteName(int index)
        => index switch
        {
            0 => "Arbiter Sub Fragment 1",
            1 => "Arbiter Sub Fragment 2",
            2 => "Arbiter Sub Fragment 3",
            3 => "Arbiter Sub Fragment 4",
            4 => "Arbiter Sub Fragment 5",
            _ => "Arbiter Sub Fragment 1",
        };

    /// <summary>
    /// The category helpers below fix the first segment. Each one except BuildBattleSkinKey passes
    /// DefaultSkinId unchanged as the second segment.
    /// </summary>
    private static string BuildBattleKey(params string[] segments)
        => BuildKey("battle", DefaultSkinId, segments);

    private static string BuildBattleSkinKey(string skinId, params string[] segments)
        => BuildKey("battle", ResolveSkinId(skinId), segments);

    private static string BuildUiKey(params string[] segments)
        => BuildKey("ui", DefaultSkinId, segments);

    private static string BuildProfileKey(params string[] segments)
        => BuildKey("profile", DefaultSkinId, segments);

    private static string BuildRankKey(params string[] segments)
        => BuildKey("rank", DefaultSkinId, segments);

    /// <summary>
    /// Category and skinId are inserted as given, so callers must pass an already normalized skin.
    /// Each segment is trimmed and lowercased with the invariant culture. For example, ("battle",
    /// "default", " Bricks ", "T1") gives "battle/default/bricks/t1".
    /// </summary>
    private static string BuildKey(string category, string skinId, params string[] segments)
    {
        string key = $"{category}/{skinId}";

        foreach (string segment in segments)
        {
            // Skipping null or blank segments shortens the key rather than leaving an empty "//"
            // segment.
            if (string.IsNullOrWhiteSpace(segment))
            {
                continue;
            }

            key += "/" + segment.Trim().ToLowerInvariant();
        }

        return key;
    }

    /// <summary>
    /// Tier1 and Tier2 are matched explicitly; every other value, including any undeclared enum
    /// value, becomes "t3".
    /// </summary>
    private static string BuildTierId(BrickTier tier)
    {
        return tier switch
        {
            BrickTier.Tier1 => "t1",
            BrickTier.Tier2 => "t2",
            _ => "t3",
        };
    }

    /// <summary>
    /// A null or whitespace id becomes "default"; otherwise " Frost " and "FROST" both resolve to
    /// "frost".
    /// </summary>
    private static string ResolveSkinId(string skinId)
    {
        if (string.IsNullOrWhiteSpace(skinId))
        {
            return DefaultSkinId;
        }

        return skinId.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Any value not listed here maps to "bronze", so an unknown league shares the bronze keys.
    /// </summary>
    private static string GetRankLeagueId(RankLeague league)
    {
        return league switch
        {
            RankLeague.Bronze => "bronze",
            RankLeague.Silver => "silver",
            RankLeague.Gold => "gold",
            RankLeague.Crown => "crown",
            _ => "bronze",
        };
    }
}
