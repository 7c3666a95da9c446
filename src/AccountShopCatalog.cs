/*
 * Shop catalog entries: each item carries its type, category, sort keys, display text, price,
 * ownership and sale flags, and a list of grants naming the entitlements tied to it. Unlike the
 * account data types, both constructors are public and store every value as passed, with no
 * checks.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class AccountShopCatalogGrant
{
    public AccountEntitlementItemType ItemType { get; }
    public string ItemId { get; }
    public string DisplayName { get; }

    public AccountShopCatalogGrant(
        AccountEntitlementItemType itemType,
        string itemId,
        string displayName)
    {
        ItemType = itemType;
        ItemId = itemId;
        DisplayName = displayName;
    }
}

public sealed class AccountShopCatalogItem
{
    public string ItemId { get; }
    public AccountEntitlementItemType ItemType { get; }
    public ShopCategory Category { get; }
    public string WardenId { get; }
    public string VisualItemId { get; }
    public string SortGroupId { get; }
    public int SortOrder { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string CostCurrencyId { get; }
    public int CostAmount { get; }
    public bool DefaultOwned { get; }
    public bool OnSale { get; }
    /// <summary>
    /// Keeps the caller's list reference without copying, so later changes to that list show here;
    /// null is also accepted.
    /// </summary>
    public IReadOnlyList<AccountShopCatalogGrant> Grants { get; }

    public AccountShopCatalogItem(
        string itemId,
        AccountEntitlementItemType itemType,
        ShopCategory category,
        string wardenId,
        string visualItemId,
        string sortGroupId,
        int sortOrder,
        string displayName,
        string description,
        string costCurrencyId,
        int costAmount,
        bool defaultOwned,
        bool onSale,
        IReadOnlyList<AccountShopCatalogGrant> grants)
    {
        ItemId = itemId;
        ItemType = itemType;
        Category = category;
        WardenId = wardenId;
        VisualItemId = visualItemId;
        SortGroupId = sortGroupId;
        SortOrder = sortOrder;
        DisplayName = displayName;
        Description = description;
        CostCurrencyId = costCurrencyId;
        CostAmount = costAmount;
        DefaultOwned = defaultOwned;
        OnSale = onSale;
        Grants = grants;
    }
}
