/*
 * Defines the fixed string ids for the live-configuration catalogues and their entries: wardens,
 * abilities, currencies, ranks, missions, season rules, bots, skins and profile cosmetics. It also
 * pairs each catalogue id with a compiled schema version number. DuelLiveConfigVersions builds one
 * DuelCatalogVersion per catalogue from DuelSharedIds.Catalogs and offers them as a list and by
 * lookup. DuelSharedIds gathers the ids into one flat array for membership checks and provides a
 * format check for ids. All lookups are linear scans using ordinal comparison.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Compiled schema versions for the built-in Duel live-configuration
/// catalogues.
/// </summary>
public static class DuelLiveConfigVersions
{
    /// <summary>
    /// These are const, so code in other assemblies keeps the value it was compiled with. The
    /// DuelCatalogVersion fields below read them when this class initializes.
    /// </summary>
    public const int WardensVersion = 1;
    public const int WardenAbilitiesVersion = 1;
    public const int CurrenciesVersion = 1;
    public const int RanksVersion = 1;
    public const int DailyMissionsVersion = 1;
    public const int WeeklyMissionsVersion = 1;
    public const int SeasonRulesVersion = 1;
    public const int BotCalibrationVersion = 1;
    public const int BotBehavioursVersion = 1;
    public const int BattleSkinsVersion = 1;
    public const int ProfileCosmeticsVersion = 1;
    public const int RankVisualsVersion = 1;

    /// <summary>
    /// Each field pairs one Catalogs id with its version const.
    /// </summary>
    public static readonly DuelCatalogVersion Wardens = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.Wardens,
        WardensVersion);

    public static readonly DuelCatalogVersion WardenAbilities = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.WardenAbilities,
        WardenAbilitiesVersion);

    public static readonly DuelCatalogVersion Currencies = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.Currencies,
        CurrenciesVersion);

    public static readonly DuelCatalogVersion Ranks = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.Ranks,
        RanksVersion);

    public static readonly DuelCatalogVersion DailyMissions = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.DailyMissions,
        DailyMissionsVersion);

    public static readonly DuelCatalogVersion WeeklyMissions = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.WeeklyMissions,
        WeeklyMissionsVersion);

    public static readonly DuelCatalogVersion SeasonRules = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.SeasonRules,
        SeasonRulesVersion);

    public static readonly DuelCatalogVersion BotCalibration = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.BotCalibration,
        BotCalibrationVersion);

    public static readonly DuelCatalogVersion BotBehaviours = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.BotBehaviours,
        BotBehavioursVersion);

    public static readonly DuelCatalogVersion BattleSkins = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.BattleSkins,
        BattleSkinsVersion);

    public static readonly DuelCatalogVersion ProfileCosmetics = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.ProfileCosmetics,
        ProfileCosmeticsVersion);

    public static readonly DuelCatalogVersion RankVisuals = new DuelCatalogVersion(
        DuelSharedIds.Catalogs.RankVisuals,
        RankVisualsVersion);

    /// <summary>
    /// Static field initializers run in textual order, so this array must stay below the fields it
    /// lists. Placed above them, it would capture their default values.
    /// </summary>
    private static readonly DuelCatalogVersion[] all =
    {
        Wardens,
        WardenAbilities,
        Currencies,
        Ranks,
        DailyMissions,
        WeeklyMissions,
        SeasonRules,
        BotCalibration,
        BotBehaviours,
        BattleSkins,
        ProfileCosmetics,
        RankVisuals
    };

    /// <summary>
    /// Entries keep the array's order, one per catalogue.
    /// </summary>
    public static IReadOnlyList<DuelCatalogVersion> All => all;

    /// <summary>
    /// Input is trimmed but not case-folded, so " wardens " is found while "Wardens" is not. Null
    /// or blank input returns false with a default catalogVersion.
    /// </summary>
    public static bool TryGetVersion(string catalogId, out DuelCatalogVersion catalogVersion)
    {
        catalogVersion = default;
        if (string.IsNullOrWhiteSpace(catalogId))
        {
            return false;
        }

        string normalizedCatalogId = catalogId.Trim();
        for (int index = 0; index < all.Length; index++)
        {
            if (string.Equals(
                all[index].CatalogId,
                normalizedCatalogId,
                StringComparison.Ordinal))
            {
                catalogVersion = all[index];
                return true;
            }
        }

        return false;
    }
}

/// <summary>
/// Launch-catalogue identifiers shared by live configuration.
/// </summary>
public static class DuelSharedIds
{
    /// <summary>
    /// Every entry is a const inlined at compile time, so this array does not depend on the nested
    /// classes' initialization order. Wardens.Default and Ranks.Default are aliases of listed ids
    /// and add no new strings.
    /// </summary>
    private static readonly string[] allKnownIds =
    {
        Catalogs.Wardens,
        Catalogs.WardenAbilities,
        Catalogs.Currencies,
        Catalogs.Ranks,
        Catalogs.DailyMissions,
        Catalogs.WeeklyMissions,
        Catalogs.SeasonRules,
        Catalogs.BotCalibration,
        Catalogs.BotBehaviours,
        Catalogs.BattleSkins,
        Catalogs.ProfileCosmetics,
        Catalogs.RankVisuals,
        Wardens.Equalizer,
        Wardens.Missile,
        Wardens.Barrage,
        Wardens.Capture,
        Wardens.Disruptor,
        WardenAbilities.EqualizerPassive,
        WardenAbilities.MissileFire,
        WardenAbilities.BarrageBurst,
        WardenAbilities.CaptureCatchRelease,
        WardenAbilities.DisruptorOrb,
        Currencies.CircuitShard,
        Currencies.SeasonMark,
        Currencies.Crown,
        Ranks.Bronze3,
        Ranks.Bronze2,
        Ranks.Bronze1,
        Ranks.Silver5,
        Ranks.Silver4,
        Ranks.Silver3,
        Ranks.Silver2,
        Ranks.Silver1,
        Ranks.Gold5,
        Ranks.Gold4,
        Ranks.Gold3,
        Ranks.Gold2,
        Ranks.Gold1,
        Ranks.Crown,
        Missions.DailyLaunchCatalog,
        Missions.WeeklyLaunchCatalog,
        Seasons.SixWeekRules,
        Bots.LaunchCalibration,
        Bots.LaunchBehaviour,
        Skins.Default,
        ProfileCosmetics.DefaultIcon,
        ProfileCosmetics.DefaultBorder
    };

    public static IReadOnlyList<string> AllKnownIds => allKnownIds;

    /// <summary>
    /// Matching is exact and untrimmed. Null returns false because no entry equals it.
    /// </summary>
    public static bool ContainsKnownId(string id)
    {
        for (int index = 0; index < allKnownIds.Length; index++)
        {
            if (string.Equals(allKnownIds[index], id, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts only lowercase ASCII letters, digits and the separators '-', '.' and '_'. It rejects
    /// two separators in a row and a separator at either end. For example, "capture.catch_release"
    /// passes, "bronze__3" fails on the doubled separator, "Crown" fails on the capital, and
    /// "_crown" fails on the leading underscore.
    /// </summary>
    public static bool IsStableId(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        // Rejects leading or trailing whitespace. The character scan below rejects whitespace
        // anywhere else.
        if (!string.Equals(id, id.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        bool previousWasSeparator = false;
        for (int index = 0; index < id.Length; index++)
        {
            char character = id[index];
            bool isLower = character is >= 'a' and <= 'z';
            bool isDigit = character is >= '0' and <= '9';
            bool isSeparator = character is '-' or '.' or '_';
            if (!isLower && !isDigit && !isSeparator)
            {
                return false;
            }

            // Separators of different kinds also count as consecutive, so "a-.b" fails.
            if (isSeparator && previousWasSeparator)
            {
                return false;
            }

            previousWasSeparator = isSeparator;
        }

        // The loop lets a single separator through at either end, so this final check rejects it.
        // The id is known non-empty here, so indexing both ends is valid.
        return !IsSeparator(id[0]) && !IsSeparator(id[id.Length - 1]);
    }

    /// <summary>
    /// Must accept the same three characters as the isSeparator test in the loop above.
    /// </summary>
    private static bool IsSeparator(char character)
    {
        return character is '-' or '.' or '_';
    }

    public static class Wardens
    {
        public const string Equalizer = "equalizer";
        public const string Missile = "missile";
        public const string Barrage = "barrage";
        public const string Capture = "capture";
        public const string Disruptor = "disruptor";
        public const string Default = Equalizer;
        private static readonly string[] launchRoster =
        {
            Equalizer,
            Missile,
            Barrage,
            Capture,
            Disruptor
        };
        /// <summary>
        /// The launch roster minus Equalizer, which is also Default.
        /// </summary>
        private static readonly string[] purchasableLaunchRoster =
        {
            Missile,
            Barrage,
            Capture,
            Disruptor
        };

        public static IReadOnlyList<string> LaunchRoster => launchRoster;
        public static IReadOnlyList<string> PurchasableLaunchRoster =>
            purchasableLaunchRoster;
    }

    public static class WardenAbilities
    {
        /// <summary>
        /// Each ability id is its warden's id followed by a dot and a suffix, which IsStableId
        /// accepts.
        /// </summary>
        public const string EqualizerPassive = "equalizer.passive";
        public const string MissileFire = "missile.fire";
        public const string BarrageBurst = "barrage.burst";
        public const string CaptureCatchRelease = "capture.catch_release";
        public const string DisruptorOrb = "disruptor.orb";
    }

    public static class Currencies
    {
        public const string CircuitShard = "circuit_shard";
        public const string SeasonMark = "season_mark";
        public const string Crown = "crown";
        /// <summary>
        /// Lists the three currency ids in declaration order.
        /// </summary>
        private static readonly string[] all = { CircuitShard, SeasonMark, Crown };

        public static IReadOnlyList<string> All => all;
    }

    public static class Ranks
    {
        public const string Bronze3 = "bronze_3";
        public const string Bronze2 = "bronze_2";
        public const string Bronze1 = "bronze_1";
        public const string Silver5 = "silver_5";
        public const string Silver4 = "silver_4";
        public const string Silver3 = "silver_3";
        public const string Silver2 = "silver_2";
        public const string Silver1 = "silver_1";
        public const string Gold5 = "gold_5";
        public const string Gold4 = "gold_4";
        public const string Gold3 = "gold_3";
        public const string Gold2 = "gold_2";
        public const string Gold1 = "gold_1";
        /// <summary>
        /// Uses "rank_crown" rather than "crown", so it stays distinct from Currencies.Crown in the
        /// flat allKnownIds list.
        /// </summary>
        public const string Crown = "rank_crown";
        public const string Default = Bronze3;
        /// <summary>
        /// Runs from Bronze3, the Default, through the Silver and Gold tiers to Crown. Index
        /// position is the only ordering this class provides.
        /// </summary>
        private static readonly string[] seasonalLadder =
        {
            Bronze3,
            Bronze2,
            Bronze1,
            Silver5,
            Silver4,
            Silver3,
            Silver2,
            Silver1,
            Gold5,
            Gold4,
            Gold3,
            Gold2,
            Gold1,
            Crown
        };

        public static IReadOnlyList<string> SeasonalLadder => seasonalLadder;
    }

    public static class Missions
    {
        public const string DailyLaunchCatalog = "missions.daily.launch";
        public const string WeeklyLaunchCatalog = "missions.weekly.launch";
        /// <summary>
        /// Lists both mission catalogues, daily first.
        /// </summary>
        private static readonly string[] launchCatalogs =
        {
            DailyLaunchCatalog,
            WeeklyLaunchCatalog
        };

        public static IReadOnlyList<string> LaunchCatalogs => launchCatalogs;
    }

    public static class Seasons
    {
        public const string SixWeekRules = "season_rules.six_week";
    }

    public static class Bots
    {
        public const string LaunchCalibration = "bot_calibration.launch";
        public const string LaunchBehaviour = "bot_behaviour.launch";
    }

    public static class Skins
    {
        public const string Default = "default";
    }

    public static class ProfileCosmetics
    {
        /// <summary>
        /// Plain ids for the default icon and border. PlayerProfileUtility takes its fallbacks from
        /// the cosmetic library instead.
        /// </summary>
        public const string DefaultIcon = "arbiter_core";
        public const string DefaultBorder = "wardens_pledge_a";
    }

    /// <summary>
    /// TryGetVersion can only find an id here if DuelLiveConfigVersions builds a DuelCatalogVersion
    /// from it. All twelve ids currently have one.
    /// </summary>
    public static class Catalogs
    {
        public const string Wardens = "wardens";
        public const string WardenAbilities = "warden_abilities";
        public const string Currencies = "currencies";
        public const string Ranks = "ranks";
        public const string DailyMissions = "daily_missions";
        public const string WeeklyMissions = "weekly_missions";
        public const string SeasonRules = "season_rules";
        public const string BotCalibration = "bot_calibration";
        public const string BotBehaviours = "bot_behaviours";
        public const string BattleSkins = "battle_skins";
        public const string ProfileCosmetics = "profile_cosmetics";
        public const string RankVisuals = "rank_visuals";
    }
}
