/*
 * Immutable data objects returned by account content operations: an exception with a failure kind,
 * status code and error code; entitlements, wallet balances and a loadout grouped into an
 * inventory result; rank state; warden catalog items and purchase results. Every property is
 * get-only and set once in a constructor. To change a loadout you build a new instance through a
 * With method, which copies every other field and takes a new update time. Apart from the
 * exception, all constructors here are internal or private, so code outside the assembly can read
 * these objects but not create them.
 */
using System;
using System.Collections.Generic;

public sealed class AccountContentClientException : Exception
{
    public AccountClientFailure Failure { get; }
    public long StatusCode { get; }
    public string ErrorCode { get; }

    public AccountContentClientException(
        AccountClientFailure failure,
        long statusCode,
        string errorCode,
        string message)
        : base(message)
    {
        Failure = failure;
        StatusCode = statusCode;
        // A null error code is stored as an empty string, so readers can test ErrorCode without a
        // null check; Failure and StatusCode are stored exactly as passed.
        ErrorCode = errorCode ?? string.Empty;
    }
}

/// <summary>
/// One granted item owned by a player; every value is stored as passed, without validation.
/// </summary>
public sealed class AccountEntitlement
{
    public string EntitlementId { get; }
    public string PlayerId { get; }
    public AccountEntitlementItemType ItemType { get; }
    public string ItemId { get; }
    public string Source { get; }
    public DateTimeOffset GrantedAtUtc { get; }

    internal AccountEntitlement(
        string entitlementId,
        string playerId,
        AccountEntitlementItemType itemType,
        string itemId,
        string source,
        DateTimeOffset grantedAtUtc)
    {
        EntitlementId = entitlementId;
        PlayerId = playerId;
        ItemType = itemType;
        ItemId = itemId;
        Source = source;
        GrantedAtUtc = grantedAtUtc;
    }
}

/// <summary>
/// A player's chosen warden and six skin slots; every skin slot is normalized on construction, so
/// no slot holds null, blank or padded text.
/// </summary>
public sealed class AccountLoadout
{
    /// <summary>
    /// Fallback id for any skin slot given null, empty or whitespace text; the short constructor
    /// also fills every slot with it.
    /// </summary>
    public const string DefaultSkinId = "default";

    public string PlayerId { get; }
    public string WardenId { get; }
    public string WardenSkinId { get; }
    public string BreakerSkinId { get; }
    public string BrickSkinId { get; }
    public string WallSkinId { get; }
    public string FalloutSkinId { get; }
    public string FieldSkinId { get; }
    public DateTimeOffset UpdatedAtUtc { get; }

    internal AccountLoadout(
        string playerId,
        string wardenId,
        string wardenSkinId,
        string breakerSkinId,
        string brickSkinId,
        string wallSkinId,
        string falloutSkinId,
        string fieldSkinId,
        DateTimeOffset updatedAtUtc)
    {
        PlayerId = playerId;
        WardenId = wardenId;
        // Each skin passes through NormalizeSkinId, so "  ember " is stored as "ember" and "   "
        // becomes DefaultSkinId; PlayerId and WardenId are stored untouched, so a null warden
        // stays null.
        WardenSkinId = NormalizeSkinId(wardenSkinId);
        BreakerSkinId = NormalizeSkinId(breakerSkinId);
        BrickSkinId = NormalizeSkinId(brickSkinId);
        WallSkinId = NormalizeSkinId(wallSkinId);
        FalloutSkinId = NormalizeSkinId(falloutSkinId);
        FieldSkinId = NormalizeSkinId(fieldSkinId);
        UpdatedAtUtc = updatedAtUtc;
    }

    /// <summary>
    /// Builds a loadout with the given warden and DefaultSkinId in all six skin slots.
    /// </summary>
    internal AccountLoadout(string playerId, string wardenId, DateTimeOffset updatedAtUtc)
        : this(
            playerId,
            wardenId,
            DefaultSkinId,
            DefaultSkinId,
            DefaultSkinId,
            DefaultSkinId,
            DefaultSkinId,
            DefaultSkinId,
            updatedAtUtc)
    {
    }

    /// <summary>
    /// Returns a copy with only the warden replaced and UpdatedAtUtc set to the caller's time; the
    /// current skins are carried over unchanged, and the original instance is not modified.
    /// </summary>
    public AccountLoadout WithWardenId(string wardenId, DateTimeOffset updatedAtUtc)
    {
        return new AccountLoadout(
            PlayerId,
            wardenId,
            WardenSkinId,
            BreakerSkinId,
            BrickSkinId,
            WallSkinId,
            FalloutSkinId,
            FieldSkinId,
            updatedAtUtc);
    }

    /// <summary>
    /// Each slot-specific With method follows this copy pattern; the new id is normalized again, so
    /// passing null resets just that slot to DefaultSkinId.
    /// </summary>
    public AccountLoadout WithWardenSkinId(string skinId, DateTimeOffset updatedAtUtc)
    {
        return new AccountLoadout(
            PlayerId,
            WardenId,
            skinId,
            BreakerSkinId,
            BrickSkinId,
            WallSkinId,
            FalloutSkinId,
            FieldSkinId,
            updatedAtUtc);
    }

    public AccountLoadout WithBreakerSkinId(string skinId, DateTimeOffset updatedAtUtc)
    {
        return new AccountLoadout(
            PlayerId,
            WardenId,
            WardenSkinId,
            skinId,
            BrickSkinId,
            WallSkinId,
            FalloutSkinId,
            FieldSkinId,
            updatedAtUtc);
    }

    public AccountLoadout WithBrickSkinId(string skinId, DateTimeOffset updatedAtUtc)
    {
        return new AccountLoadout(
            PlayerId,
            WardenId,
            WardenSkinId,
            BreakerSkinId,
            skinId,
            WallSkinId,
            FalloutSkinId,
            FieldSkinId,
            updatedAtUtc);
    }

    public AccountLoadout WithWallSkinId(string skinId, DateTimeOffset updatedAtUtc)
    {
        return new AccountLoadout(
            PlayerId,
            WardenId,
            WardenSkinId,
            BreakerSkinId,
            BrickSkinId,
            skinId,
            FalloutSkinId,
            FieldSkinId,
            updatedAtUtc);
    }

    public AccountLoadout WithFalloutSkinId(string skinId, DateTimeOffset updatedAtUtc)
    {
        return new AccountLoadout(
            PlayerId,
            WardenId,
            WardenSkinId,
            BreakerSkinId,
            BrickSkinId,
            WallSkinId,
            skinId,
            FieldSkinId,
            updatedAtUtc);
    }

    public AccountLoadout WithFieldSkinId(string skinId, DateTimeOffset updatedAtUtc)
    {
        return new AccountLoadout(
            PlayerId,
            WardenId,
            WardenSkinId,
            BreakerSkinId,
            BrickSkinId,
            WallSkinId,
            FalloutSkinId,
            skinId,
            updatedAtUtc);
    }

    private static string NormalizeSkinId(string skinId)
    {
        // IsNullOrWhiteSpace also covers null, so Trim is reached only for a non-null value.
        return string.IsNullOrWhiteSpace(skinId) ? DefaultSkinId : skinId.Trim();
    }
}

public sealed class AccountInventoryResult
{
    public IReadOnlyList<AccountWalletBalance> Wallets { get; }
    public IReadOnlyList<AccountEntitlement> Entitlements { get; }
    public AccountLoadout Loadout { get; }

    internal AccountInventoryResult(
        AccountWalletBalance[] wallets,
        AccountEntitlement[] entitlements,
        AccountLoadout loadout)
    {
        // Array.AsReadOnly wraps the arrays without copying and throws ArgumentNullException for
        // null, so callers must pass empty arrays instead; later writes to the passed arrays show
        // through these wrappers.
        Wallets = Array.AsReadOnly(wallets);
        Entitlements = Array.AsReadOnly(entitlements);
        // The loadout, unlike the arrays, is not null-checked.
        Loadout = loadout;
    }
}

public sealed class AccountProfileUpdateResult
{
    public AccountPlayer Player { get; }

    internal AccountProfileUpdateResult(AccountPlayer player)
    {
        // A result cannot exist without a player: null throws at construction.
        Player = player ?? throw new ArgumentNullException(nameof(player));
    }
}

public sealed class AccountRankState
{
    public string PlayerId { get; }
    public string SeasonId { get; }
    public string RankId { get; }
    public int RankProgress { get; }
    public int WinStreak { get; }
    public int LossStreak { get; }
    public int CrownPromotionWins { get; }
    public int CrownLossStreak { get; }
    public bool BronzeOnboardingComplete { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public DateTimeOffset UpdatedAtUtc { get; }

    /// <summary>
    /// Constructor for a fresh rank: progress, win streak and both crown counters start at 0, and
    /// only the loss streak and onboarding flag are taken from the caller.
    /// </summary>
    internal AccountRankState(
        string playerId,
        string seasonId,
        string rankId,
        int lossStreak,
        bool bronzeOnboardingComplete,
        DateTimeOffset createdAtUtc,
        DateTimeOffset updatedAtUtc)
        : this(playerId, seasonId, rankId, 0, 0, lossStreak, 0, 0, bronzeOnboardingComplete, createdAtUtc, updatedAtUtc)
    {
    }

    internal AccountRankState(
        string playerId,
        string seasonId,
        string rankId,
        int rankProgress,
        int winStreak,
        int lossStreak,
        int crownPromotionWins,
        int crownLossStreak,
        bool bronzeOnboardingComplete,
        DateTimeOffset createdAtUtc,
        DateTimeOffset updatedAtUtc)
    {
        PlayerId = playerId;
        SeasonId = seasonId;
        RankId = rankId;
        RankProgress = rankProgress;
        WinStreak = winStreak;
        LossStreak = lossStreak;
        CrownPromotionWins = crownPromotionWins;
        CrownLossStreak = crownLossStreak;
        BronzeOnboardingComplete = bronzeOnboardingComplete;
        CreatedAtUtc = createdAtUtc;
        UpdatedAtUtc = updatedAtUtc;
    }
}

public sealed class AccountWalletBalance
{
    public string PlayerId { get; }
    public string CurrencyId { get; }
    public int Balance { get; }
    public DateTimeOffset UpdatedAtUtc { get; }

    internal AccountWalletBalance(
        string playerId,
        string currencyId,
        int balance,
        DateTimeOffset updatedAtUtc)
    {
        PlayerId = playerId;
        CurrencyId = currencyId;
        Balance = balance;
        UpdatedAtUtc = updatedAtUtc;
    }
}

public sealed class WardenCatalogItem
{
    public string WardenId { get; }
    public string DisplayName { get; }
    public string CostCurrencyId { get; }
    public int CostAmount { get; }
    public bool DefaultOwned { get; }
    /// <summary>
    /// Purchasable only when the warden is not owned by default, has a currency and has a positive
    /// cost; for example cost 0 with a currency gives false, and DefaultOwned true gives false
    /// whatever the price.
    /// </summary>
    public bool IsPurchasable => !DefaultOwned
        && !string.IsNullOrWhiteSpace(CostCurrencyId)
        && CostAmount > 0;

    internal WardenCatalogItem(
        string wardenId,
        string displayName,
        string costCurrencyId,
        int costAmount,
        bool defaultOwned)
    {
        WardenId = wardenId;
        DisplayName = displayName;
        CostCurrencyId = costCurrencyId;
        CostAmount = costAmount;
        DefaultOwned = defaultOwned;
    }
}

/// <summary>
/// Inventory after a warden purchase attempt, with the two flags stored independently; the
/// constructor does not enforce any relation between Purchased and IdempotentReplay.
/// </summary>
public sealed class WardenPurchaseResult
{
    public AccountInventoryResult Inventory { get; }
    public bool Purchased { get; }
    public bool IdempotentReplay { get; }

    internal WardenPurchaseResult(
        AccountInventoryResult inventory,
        bool purchased,
        bool idempotentReplay)
    {
        Inventory = inventory;
        Purchased = purchased;
        IdempotentReplay = idempotentReplay;
    }
}
