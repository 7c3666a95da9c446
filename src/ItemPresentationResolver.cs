/*
 * Builds the text shown for an item by merging the authored catalog with values from the API.
 * Resolve picks each field from an ordered list of candidates through ResolveText: authored copy
 * first, then API text, then the item's id or type name. CreateCatalogItem runs that resolution
 * and packs the result into a ShopCatalogItem. Pricing and ownership values are passed straight
 * through to it.
 */
using System.Collections.Generic;

public readonly struct ResolvedItemPresentation
{
    public string DisplayName { get; }
    public string Description { get; }
    public string CooldownText { get; }
    public string FlavourText { get; }

    public ResolvedItemPresentation(
        string displayName,
        string description,
        string cooldownText,
        string flavourText)
    {
        DisplayName = displayName;
        Description = description;
        CooldownText = cooldownText;
        FlavourText = flavourText;
    }
}

/// <summary>
/// Combines authoritative API data with authored presentation overrides.
/// API values remain valid fallbacks for new server-side content before art copy is imported.
/// </summary>
public sealed class ItemPresentationResolver
{
    /// <summary>
    /// May be unassigned, in which case Resolve uses only API values.
    /// </summary>
    private readonly ItemPresentationCatalog catalog;

    public ItemPresentationResolver(ItemPresentationCatalog catalog)
    {
        this.catalog = catalog;
    }

    public ResolvedItemPresentation Resolve(
        AccountEntitlementItemType itemType,
        string itemId,
        string apiDisplayName,
        string apiDescription)
    {
        if (catalog && catalog.TryGet(itemType, itemId, out ItemPresentationDefinition definition))
        {
            // The display name tries the authored name, the API name, the item id, then the item
            // type's enum name. The description has no id fallback and ends at an empty string.
            // Cooldown and flavour text come only from the catalog.
            return new ResolvedItemPresentation(
                ResolveText(definition.DisplayName, apiDisplayName, itemId, itemType.ToString()),
                ResolveText(definition.Description, apiDescription, string.Empty, string.Empty),
                definition.CooldownText ?? string.Empty,
                definition.FlavourText ?? string.Empty);
        }

        // Without a catalog entry, a blank API name falls back to the item id and then to the
        // type's enum name. A missing API description becomes an empty string.
        return new ResolvedItemPresentation(
            ResolveText(apiDisplayName, itemId, itemType.ToString(), string.Empty),
            apiDescription ?? string.Empty,
            string.Empty,
            string.Empty);
    }

    public ShopCatalogItem CreateCatalogItem(
        ShopCategory category,
        AccountEntitlementItemType itemType,
        string itemId,
        string sortGroupId,
        int sortOrder,
        string apiDisplayName,
        string apiDescription,
        string costCurrencyId,
        int costAmount,
        bool owned,
        bool purchasable,
        bool onSale = false,
        IReadOnlyList<ShopBundleGrant> bundleGrants = null,
        string visualItemId = null,
        string wardenId = null)
    {
        // A non-blank visual id redirects the presentation lookup to that id's copy. The real
        // itemId is still passed on unchanged, and the chosen id is also passed on as
        // presentationItemId.
        string presentationItemId = string.IsNullOrWhiteSpace(visualItemId)
            ? itemId
            : visualItemId;
        ResolvedItemPresentation presentation = Resolve(itemType, presentationItemId, apiDisplayName, apiDescription);
        return new ShopCatalogItem(
            category,
            itemType,
            itemId,
            sortGroupId,
            sortOrder,
            presentation.DisplayName,
            presentation.Description,
            presentation.CooldownText,
            presentation.FlavourText,
            costCurrencyId,
            costAmount,
            owned,
            purchasable,
            onSale,
            bundleGrants,
            presentationItemId,
            wardenId);
    }

    /// <summary>
    /// Null, empty and whitespace-only candidates are all skipped, and the final fallback is
    /// returned as-is even if blank. For example, a whitespace authored name with a null API name
    /// yields the item id, provided the id is non-blank.
    /// </summary>
    private static string ResolveText(string primary, string secondary, string tertiary, string finalFallback)
    {
        if (!string.IsNullOrWhiteSpace(primary))
        {
            return primary;
        }

        if (!string.IsNullOrWhiteSpace(secondary))
        {
            return secondary;
        }

        if (!string.IsNullOrWhiteSpace(tertiary))
        {
            return tertiary;
        }

        return finalFallback;
    }
}
