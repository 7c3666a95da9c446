/*
 * Holds immutable shop models: catalog items, the grants a bundle carries, and a fixed table of
 * category labels with placeholder texts for empty categories. Item constructors normalise a few
 * values so consumers never have to check them. Get looks categories up in the table and returns
 * the first match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ShopCatalogItem
{
    public ShopCategory Category { get; }
    public AccountEntitlementItemType ItemType { get; }
    public string ItemId { get; }
    public string VisualItemId { get; }
    public string WardenId { get; }
    public string SortGroupId { get; }
    public int SortOrder { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public string CooldownText { get; }
    public string FlavourText { get; }
    public string CostCurrencyId { get; }
    public int CostAmount { get; }
    public bool Owned { get; }
    public bool Purchasable { get; }
    public bool OnSale { get; }
    public bool IsBundle { get; }
    public IReadOnlyList<ShopBundleGrant> BundleGrants { get; }

    public ShopCatalogItem(
        ShopCategory category,
        AccountEntitlementItemType itemType,
        string itemId,
        string sortGroupId,
        int sortOrder,
        string displayName,
        string description,
        string cooldownText,
        string flavourText,
        string costCurrencyId,
        int costAmount,
        bool owned,
        bool purchasable,
        bool onSale = false,
        IReadOnlyList<ShopBundleGrant> bundleGrants = null,
        string visualItemId = null,
        string wardenId = null)
    {
        Category = category;
        ItemType = itemType;
        ItemId = itemId;
        // A blank or whitespace-only visual id falls back to ItemId, so VisualItemId is set
        // whenever ItemId is.
        VisualItemId = string.IsNullOrWhiteSpace(visualItemId)
            ? itemId
            : visualItemId;
        WardenId = wardenId;
        SortGroupId = sortGroupId;
        SortOrder = sortOrder;
        DisplayName = displayName;
        Description = description;
        CooldownText = cooldownText;
        FlavourText = flavourText;
        CostCurrencyId = costCurrencyId;
        CostAmount = costAmount;
        Owned = owned;
        Purchasable = purchasable;
        OnSale = onSale;
        // Never null. Items without grants get a shared empty array.
        BundleGrants = bundleGrants ?? Array.Empty<ShopBundleGrant>();
        // Derived only from the category, regardless of whether any bundle grants were passed.
        IsBundle = category == ShopCategory.Bundle;
    }
}

public sealed class ShopBundleGrant
{
    public AccountEntitlementItemType ItemType { get; }
    public string ItemId { get; }
    public string DisplayName { get; }

    public ShopBundleGrant(
        AccountEntitlementItemType itemType,
        string itemId,
        string displayName)
    {
        ItemType = itemType;
        ItemId = itemId;
        DisplayName = displayName;
    }
}

public readonly struct ShopCategoryBundle
{
    public ShopCategory Category { get; }
    public string DisplayName { get; }
    public string PlaceholderItemId { get; }
    public string PlaceholderDescription { get; }

    public ShopCategoryBundle(
        ShopCategory category,
        string displayName,
        string placeholderItemId,
        string placeholderDescription)
    {
        Category = category;
        DisplayName = displayName;
        PlaceholderItemId = placeholderItemId;
        PlaceholderDescription = placeholderDescription;
    }
}

public static class ShopCategoryBundles
{
    /// <summary>
    /// Several categories share a display name; both Wardens and WardenSkins show "Wardens". Table
    /// order only affects Get, which scans from the start.
    /// </summary>
    public static readonly ShopCategoryBundle[] All =
    {
        new(ShopCategory.Wardens, "Wardens", "wardens", "No Warden catalogue entries are available right now."),
        new(ShopCategory.WardenSkins, "Wardens", "warden-skins", "No Warden skin catalogue entries are available right now."),
        new(ShopCategory.Bundle, "Bundles", "bundles", "No bundle catalogue entries are available right now."),
        new(ShopCategory.BreakerSkins, "Breaker", "breaker-skins", "No Breaker skin catalogue entries are available right now."),
        new(ShopCategory.BrickSkins, "Node", "brick-skins", "No Node skin catalogue entries are available right now."),
        new(ShopCategory.Icons, "Profile Icon", "icons", "No profile icon catalogue entries are available right now."),
        new(ShopCategory.IconBorders, "Profile Border", "icon-borders", "No profile border catalogue entries are available right now."),
        new(ShopCategory.Fallout, "Fallout", "fallout", "No Fallout cosmetic catalogue entries are available right now."),
        new(ShopCategory.Walls, "Wall", "walls", "No wall cosmetic catalogue entries are available right now."),
        new(ShopCategory.Field, "Court", "field", "No Court skin catalogue entries are available right now."),
        new(ShopCategory.Sale, "Sale", "sale", "No sale catalogue entries are available right now.")
    };

    /// <summary>
    /// Linear scan over the table. Any category missing from the table throws instead of returning
    /// a default.
    /// </summary>
    public static ShopCategoryBundle Get(ShopCategory category)
    {
        foreach (ShopCategoryBundle bundle in All)
        {
            if (bundle.Category == category)
            {
                return bundle;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(category), category, "Unknown shop category.");
    }
}
