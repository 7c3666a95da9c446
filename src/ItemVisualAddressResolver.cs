/// <summary>
/// Resolves an entitlement item to a sprite address and asset scope. Each item type builds its key
/// with its own builder, and each type has a default scope that the caller's requested scope
/// overrides unless it is Undefined. Any case it cannot handle yields the default
/// ItemVisualAddress, whose null address makes IsValid false. ResolveWarden picks between the base
/// warden sprite and a skin sprite from the skin id.
/// </summary>
public readonly struct ItemVisualAddress
{
    public string SpriteAddress { get; }
    public VisualAssetScope Scope { get; }
    /// <summary>
    /// Both conditions are needed: a default struct fails on the null address even though its scope
    /// is never checked.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(SpriteAddress) && Scope != VisualAssetScope.Undefined;

    public ItemVisualAddress(string spriteAddress, VisualAssetScope scope)
    {
        SpriteAddress = spriteAddress;
        Scope = scope;
    }
}

public static class ItemVisualAddressResolver
{
    public static ItemVisualAddress Resolve(
        AccountEntitlementItemType itemType,
        string itemId,
        string wardenId = null,
        VisualAssetScope requestedScope = VisualAssetScope.Undefined)
    {
        // A blank item id is rejected before any key is built, for every item type.
        if (string.IsNullOrWhiteSpace(itemId))
            return default;

        switch (itemType)
        {
            case AccountEntitlementItemType.Warden:
                // For a base warden, the item id is itself the warden id.
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildBattleWardenCapSpriteKey(itemId), ResolveScope(requestedScope, VisualAssetScope.BattlePaddle));
            case AccountEntitlementItemType.WardenSkin:
                // A warden skin key needs both ids; without a warden id the case breaks out to the
                // invalid result.
                if (!string.IsNullOrWhiteSpace(wardenId))
                    return new ItemVisualAddress(VisualAssetKeyBuilder.BuildBattleWardenCapSpriteKey(wardenId, itemId), ResolveScope(requestedScope, VisualAssetScope.BattlePaddle));
                break;
            case AccountEntitlementItemType.BrickSkin:
                // Brick previews always use the tier 3 key.
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildBattleBrickSpriteKey(BrickTier.Tier3, itemId), ResolveScope(requestedScope, VisualAssetScope.BattleBricks));
            case AccountEntitlementItemType.BreakerSkin:
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildBattleBreakerPreviewSpriteKey(itemId), ResolveScope(requestedScope, VisualAssetScope.BattleBall));
            case AccountEntitlementItemType.FieldSkin:
                // The sprite uses the BattleField scope; the field material path uses
                // BattleFieldSkin.
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildBattleFieldSpriteKey(itemId), ResolveScope(requestedScope, VisualAssetScope.BattleField));
            case AccountEntitlementItemType.FalloutSkin:
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildBattleFalloutPreviewSpriteKey(itemId), ResolveScope(requestedScope, VisualAssetScope.BattleFallout));
            case AccountEntitlementItemType.WallSkin:
                // Every wall skin gets the key built from "default"; the item id is used only for
                // the blank check above.
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildBattleWallSpriteKey("default"), ResolveScope(requestedScope, VisualAssetScope.BattleWall));
            case AccountEntitlementItemType.ProfileIcon:
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildProfileIconSpriteKey(itemId), ResolveScope(requestedScope, VisualAssetScope.ProfileIconSelection));
            case AccountEntitlementItemType.ProfileBorder:
                return new ItemVisualAddress(VisualAssetKeyBuilder.BuildProfileBorderSpriteKey(itemId), ResolveScope(requestedScope, VisualAssetScope.ProfileBorderSelection));
        }

        // Reached by item types not listed and by a warden skin with no warden id.
        return default;
    }

    public static ItemVisualAddress ResolveWarden(
        string wardenId,
        string wardenSkinId,
        VisualAssetScope requestedScope = VisualAssetScope.Undefined)
    {
        // A blank skin, or exactly "default" (ordinal, so "Default" counts as a skin), resolves
        // the base warden. For example, ("w1", "default") becomes Resolve(Warden, "w1"), while
        // ("w1", "s2") becomes Resolve(WardenSkin, "s2", "w1").
        if (string.IsNullOrWhiteSpace(wardenSkinId) || string.Equals(wardenSkinId, "default", System.StringComparison.Ordinal))
            return Resolve(AccountEntitlementItemType.Warden, wardenId, requestedScope: requestedScope);

        return Resolve(
            AccountEntitlementItemType.WardenSkin,
            wardenSkinId,
            wardenId,
            requestedScope);
    }

    private static VisualAssetScope ResolveScope(VisualAssetScope requestedScope, VisualAssetScope defaultScope)
        => requestedScope == VisualAssetScope.Undefined ? defaultScope : requestedScope;
}
