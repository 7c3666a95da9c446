/*
 * Async account content calls returning Unity Awaitables: inventory, Warden and shop catalogs,
 * purchases, loadout updates, and mission listing, progress and claims. The two catalog calls take
 * no AuthSession, while every other call takes one. UpdateMissionProgressAsync sends a list of
 * MissionProgressUpdate entries in one call.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public interface IAccountContentClient
{
    Awaitable<AccountInventoryResult> GetInventoryAsync(
        AuthSession session,
        CancellationToken cancellationToken);

    Awaitable<IReadOnlyList<WardenCatalogItem>> GetWardenCatalogAsync(
        CancellationToken cancellationToken);

    Awaitable<IReadOnlyList<AccountShopCatalogItem>> GetShopCatalogAsync(
        CancellationToken cancellationToken);

    /// <summary>
    /// Both purchase calls and ClaimMissionAsync pass an idempotencyKey with the target ID, and
    /// both purchases return WardenPurchaseResult.
    /// </summary>
    Awaitable<WardenPurchaseResult> PurchaseWardenAsync(
        AuthSession session,
        string wardenId,
        string idempotencyKey,
        CancellationToken cancellationToken);

    Awaitable<WardenPurchaseResult> PurchaseShopItemAsync(
        AuthSession session,
        string itemId,
        string idempotencyKey,
        CancellationToken cancellationToken);

    Awaitable<AccountLoadout> UpdateLoadoutAsync(
        AuthSession session,
        AccountLoadout loadout,
        CancellationToken cancellationToken);

    Awaitable<ActiveMissionsResult> GetActiveMissionsAsync(
        AuthSession session,
        CancellationToken cancellationToken);

    Awaitable<MissionProgressUpdateResult> UpdateMissionProgressAsync(
        AuthSession session,
        IReadOnlyList<MissionProgressUpdate> updates,
        CancellationToken cancellationToken);

    Awaitable<MissionClaimResult> ClaimMissionAsync(
        AuthSession session,
        string assignmentId,
        string idempotencyKey,
        CancellationToken cancellationToken);
}
