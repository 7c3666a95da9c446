/*
 * Wraps the content routes. Inventory, loadout, purchase and mission calls send the player's
 * bearer session, while the two catalogue reads go out without one. Each method checks its
 * arguments and builds its request object before calling the shared AccountWire.Endpoint, so
 * argument errors throw synchronously and nothing is sent. Replies are read by JsonUtility into
 * the private wire classes below. They are then converted either by AccountWire's shared
 * converters or by the static mappers here, and the catalogue and progress mappers refuse entries
 * without an id. Purchases and claims carry a caller-supplied idempotency key.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Account content API: inventory, the public warden and shop catalogues, purchases, loadout and
/// missions. Failures surface as AccountContentClientException.
/// </summary>
public sealed class AccountContentClient : IAccountContentClient
{
    private readonly AccountWire.Endpoint endpoint;

    /// <summary>
    /// Failures from this client are built as AccountContentClientException, with the same
    /// categories AccountClient uses.
    /// </summary>
    public AccountContentClient(string apiBaseUrl, IJsonHttpClient httpClient, int timeoutSeconds = AccountWire.DefaultTimeoutSeconds)
    {
        endpoint = new AccountWire.Endpoint(
            apiBaseUrl,
            httpClient,
            timeoutSeconds,
            (failure, statusCode, errorCode, message) => new AccountContentClientException(failure, statusCode, errorCode, message));
    }

    /// <summary>
    /// A GET with the session. ToInventory fails the call when the reply has no loadout with a
    /// warden id, even if wallets and entitlements are empty.
    /// </summary>
    public Awaitable<AccountInventoryResult> GetInventoryAsync(AuthSession session, CancellationToken cancellationToken)
    {
        return endpoint.SendAsync<AccountWire.InventoryData, AccountInventoryResult>(
            "/account/inventory",
            AccountWire.RequireSession(session),
            null,
            AccountWire.ToInventory,
            cancellationToken);
    }

    /// <summary>
    /// Passing null for both session and body makes this a GET with no Authorization header. A
    /// missing wardens array gives an empty list. A single entry without an id throws
    /// FormatException inside the converter, and the send then reports the whole catalogue as
    /// InvalidResponse.
    /// </summary>
    public Awaitable<IReadOnlyList<WardenCatalogItem>> GetWardenCatalogAsync(CancellationToken cancellationToken)
    {
        return endpoint.SendAsync<WardenCatalogData, IReadOnlyList<WardenCatalogItem>>(
            "/catalog/wardens",
            null,
            null,
            data => Array.ConvertAll(data.wardens ?? Array.Empty<WardenData>(), ToWardenItem),
            cancellationToken);
    }

    /// <summary>
    /// Same anonymous GET and all-or-nothing conversion as the warden catalogue. An entry also
    /// fails it when its item type, its category or any grant's type is not a known enum name.
    /// </summary>
    public Awaitable<IReadOnlyList<AccountShopCatalogItem>> GetShopCatalogAsync(CancellationToken cancellationToken)
    {
        return endpoint.SendAsync<ShopCatalogData, IReadOnlyList<AccountShopCatalogItem>>(
            "/catalog/shop",
            null,
            null,
            data => Array.ConvertAll(data.items ?? Array.Empty<ShopItemData>(), ToShopItem),
            cancellationToken);
    }

    public Awaitable<WardenPurchaseResult> PurchaseWardenAsync(
        AuthSession session,
        string wardenId,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // RequireText runs inside the initializer, before SendAsync, so a blank id or key throws
        // ArgumentException to the caller and no request goes out; both values are sent trimmed.
        WardenPurchaseRequest body = new WardenPurchaseRequest
        {
            wardenId = RequireText(wardenId, nameof(wardenId)),
            idempotencyKey = RequireText(idempotencyKey, nameof(idempotencyKey)),
        };
        // ToPurchase rebuilds the full inventory from the reply. A reply whose loadout lacks a
        // warden id therefore makes the call throw InvalidResponse even though the server answered
        // with success.
        return endpoint.SendAsync<PurchaseData, WardenPurchaseResult>("/account/wardens/purchase", AccountWire.RequireSession(session), body, ToPurchase, cancellationToken);
    }

    public Awaitable<WardenPurchaseResult> PurchaseShopItemAsync(
        AuthSession session,
        string itemId,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        ShopPurchaseRequest body = new ShopPurchaseRequest
        {
            itemId = RequireText(itemId, nameof(itemId)),
            idempotencyKey = RequireText(idempotencyKey, nameof(idempotencyKey)),
        };
        // Shop items share the purchase reply shape with wardens, hence the WardenPurchaseResult
        // type and the shared ToPurchase mapper.
        return endpoint.SendAsync<PurchaseData, WardenPurchaseResult>("/account/shop/purchase", AccountWire.RequireSession(session), body, ToPurchase, cancellationToken);
    }

    public Awaitable<AccountLoadout> UpdateLoadoutAsync(AuthSession session, AccountLoadout loadout, CancellationToken cancellationToken)
    {
        // FromLoadout reads the loadout's properties while the arguments are built, so null is
        // refused here before that happens.
        if (loadout == null)
        {
            throw new ArgumentNullException(nameof(loadout));
        }

        // The whole loadout is sent, its updatedAt in UTC round-trip form. The reply's loadout
        // goes through the same warden-id check as bootstrap.
        return endpoint.SendAsync<LoadoutEnvelope, AccountLoadout>(
            "/account/loadout",
            AccountWire.RequireSession(session),
            AccountWire.FromLoadout(loadout),
            data => AccountWire.ToLoadout(data.loadout),
            cancellationToken);
    }

    public Awaitable<ActiveMissionsResult> GetActiveMissionsAsync(AuthSession session, CancellationToken cancellationToken)
    {
        // The result is handed the client's clock at the moment the reply is converted, not a
        // server time. A missing missions array gives an empty set, while each listed mission must
        // have an assignment id and a definition.
        return endpoint.SendAsync<ActiveMissionsData, ActiveMissionsResult>(
            "/missions/active",
            AccountWire.RequireSession(session),
            null,
            data => new ActiveMissionsResult(
                data.catalogVersion,
                data.dailyPeriodId,
                data.weeklyPeriodId,
                Array.ConvertAll(data.missions ?? Array.Empty<AccountWire.MissionData>(), AccountWire.ToMission),
                DateTimeOffset.UtcNow),
            cancellationToken);
    }

    /// <summary>
    /// Sends absolute progress values, so a retried batch cannot count the same progress twice.
    /// </summary>
    public Awaitable<MissionProgressUpdateResult> UpdateMissionProgressAsync(
        AuthSession session,
        IReadOnlyList<MissionProgressUpdate> updates,
        CancellationToken cancellationToken)
    {
        if (updates == null)
        {
            throw new ArgumentNullException(nameof(updates));
        }

        // The whole batch is copied before anything is sent, so a null entry at any index throws
        // ArgumentException and no partial batch reaches the server. An empty list is allowed and
        // posts an empty updates array.
        ProgressUpdateData[] items = new ProgressUpdateData[updates.Count];
        for (int index = 0; index < items.Length; index++)
        {
            MissionProgressUpdate update = updates[index] ?? throw new ArgumentException("Progress update is null.", nameof(updates));
            items[index] = new ProgressUpdateData { assignmentId = update.AssignmentId, progress = update.Progress };
        }

        // One entry without an assignment id fails the whole reply.
        return endpoint.SendAsync<ProgressResultData, MissionProgressUpdateResult>(
            "/missions/progress",
            AccountWire.RequireSession(session),
            new ProgressRequest { updates = items },
            data => new MissionProgressUpdateResult(Array.ConvertAll(data.missions ?? Array.Empty<ProgressStateData>(), ToProgressState)),
            cancellationToken);
    }

    public Awaitable<MissionClaimResult> ClaimMissionAsync(
        AuthSession session,
        string assignmentId,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        // Same trimming and blank checks as the purchases, applied before the request is built.
        ClaimRequest body = new ClaimRequest
        {
            assignmentId = RequireText(assignmentId, nameof(assignmentId)),
            idempotencyKey = RequireText(idempotencyKey, nameof(idempotencyKey)),
        };
        // The mission is rebuilt with ToMission, so the reply needs its definition and parsable
        // start and end times for the claim result to come back.
        return endpoint.SendAsync<ClaimData, MissionClaimResult>(
            "/missions/claim",
            AccountWire.RequireSession(session),
            body,
            data => new MissionClaimResult(AccountWire.ToMission(data.mission), data.rewardGranted, data.balanceAfter),
            cancellationToken);
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only text and returns the rest trimmed: "  w1 " becomes
    /// "w1", while "   " throws ArgumentException naming the parameter.
    /// </summary>
    private static string RequireText(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is missing.", parameterName);
        }

        return value.Trim();
    }

    private static WardenPurchaseResult ToPurchase(PurchaseData data)
    {
        return new WardenPurchaseResult(AccountWire.ToInventory(data.inventory), data.purchased, data.idempotentReplay);
    }

    private static WardenCatalogItem ToWardenItem(WardenData data)
    {
        if (data == null || string.IsNullOrWhiteSpace(data.wardenId))
        {
            throw new FormatException("Warden catalogue entry has no id.");
        }

        return new WardenCatalogItem(data.wardenId, data.displayName, data.costCurrencyId, data.costAmount, data.defaultOwned);
    }

    private static AccountShopCatalogItem ToShopItem(ShopItemData data)
    {
        if (data == null || string.IsNullOrWhiteSpace(data.itemId))
        {
            throw new FormatException("Shop catalogue entry has no id.");
        }

        // A missing grants array means no grants. Each grant's type must parse, so one unknown
        // type fails the entire shop catalogue.
        ShopGrantData[] grantData = data.grants ?? Array.Empty<ShopGrantData>();
        AccountShopCatalogGrant[] grants = new AccountShopCatalogGrant[grantData.Length];
        for (int index = 0; index < grants.Length; index++)
        {
            grants[index] = new AccountShopCatalogGrant(
                AccountWire.ParseEnum<AccountEntitlementItemType>(grantData[index].itemType),
                grantData[index].itemId,
                grantData[index].displayName);
        }

        // Array.AsReadOnly wraps the grant array, so the grants cannot be changed through the list
        // the item exposes.
        return new AccountShopCatalogItem(
            data.itemId,
            AccountWire.ParseEnum<AccountEntitlementItemType>(data.itemType),
            AccountWire.ParseEnum<ShopCategory>(data.category),
            data.wardenId,
            data.visualItemId,
            data.sortGroupId,
            data.sortOrder,
            data.displayName,
            data.description,
            data.costCurrencyId,
            data.costAmount,
            data.defaultOwned,
            data.onSale,
            Array.AsReadOnly(grants));
    }

    private static MissionProgressState ToProgressState(ProgressStateData data)
    {
        // Completion and claim times are optional: blank becomes null, and any other text must
        // parse as a timestamp or the reply fails.
        if (data == null || string.IsNullOrWhiteSpace(data.assignmentId))
        {
            throw new FormatException("Mission progress entry has no assignment id.");
        }

        return new MissionProgressState(
            data.assignmentId,
            data.progress,
            data.target,
            AccountWire.ParseOptionalTimestamp(data.completedAt),
            AccountWire.ParseOptionalTimestamp(data.claimedAt));
    }

    /// <summary>
    /// As with the account wire types, JsonUtility matches these public fields to JSON keys by
    /// exact name.
    /// </summary>
    [Serializable]
    private sealed class WardenData
    {
        public string wardenId;
        public string displayName;
        public string costCurrencyId;
        public int costAmount;
        public bool defaultOwned;
    }

    [Serializable]
    private sealed class WardenCatalogData
    {
        public WardenData[] wardens;
    }

    [Serializable]
    private sealed class ShopGrantData
    {
        public string itemType;
        public string itemId;
        public string displayName;
    }

    [Serializable]
    private sealed class ShopItemData
    {
        public string itemId;
        public string itemType;
        public string category;
        public string wardenId;
        public string visualItemId;
        public string sortGroupId;
        public int sortOrder;
        public string displayName;
        public string description;
        public string costCurrencyId;
        public int costAmount;
        public bool defaultOwned;
        public bool onSale;
        public ShopGrantData[] grants;
    }

    [Serializable]
    private sealed class ShopCatalogData
    {
        public ShopItemData[] items;
    }

    [Serializable]
    private sealed class WardenPurchaseRequest
    {
        public string wardenId;
        public string idempotencyKey;
    }

    [Serializable]
    private sealed class ShopPurchaseRequest
    {
        public string itemId;
        public string idempotencyKey;
    }

    [Serializable]
    private sealed class PurchaseData
    {
        public AccountWire.InventoryData inventory;
        public bool purchased;
        public bool idempotentReplay;
    }

    [Serializable]
    private sealed class LoadoutEnvelope
    {
        public AccountWire.LoadoutData loadout;
    }

    [Serializable]
    private sealed class ActiveMissionsData
    {
        public int catalogVersion;
        public string dailyPeriodId;
        public string weeklyPeriodId;
        public AccountWire.MissionData[] missions;
    }

    [Serializable]
    private sealed class ProgressUpdateData
    {
        public string assignmentId;
        public int progress;
    }

    [Serializable]
    private sealed class ProgressRequest
    {
        public ProgressUpdateData[] updates;
    }

    [Serializable]
    private sealed class ProgressStateData
    {
        public string assignmentId;
        public int progress;
        public int target;
        public string completedAt;
        public string claimedAt;
    }

    [Serializable]
    private sealed class ProgressResultData
    {
        public ProgressStateData[] missions;
    }

    [Serializable]
    private sealed class ClaimRequest
    {
        public string assignmentId;
        public string idempotencyKey;
    }

    [Serializable]
    private sealed class ClaimData
    {
        public AccountWire.MissionData mission;
        public bool rewardGranted;
        public int balanceAfter;
    }
}
