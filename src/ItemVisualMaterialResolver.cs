/*
 * Builds the material a UI preview of an entitlement item should use. The item type picks a visual
 * library, the library turns a loadout into a map, and that type's material cache gives the
 * gameplay material. A separate copy of that gameplay material is then made for UI, cached by
 * source material, with the lite keyword off and the preview properties set. Those copies are
 * owned here and destroyed by Clear, while the gameplay materials stay with their own caches.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ItemVisualMaterialResolver
{
    private const string LiteKeyword = "_DUEL_LITE";

    /// <summary>
    /// Both properties are written only when the material's shader has them, so shaders without
    /// them still get a copy.
    /// </summary>
    private static readonly int PreviewFactionId = Shader.PropertyToID("_PreviewFaction");
    private static readonly int UiPreviewId = Shader.PropertyToID("_UiPreview");
    /// <summary>
    /// Keyed by the gameplay material; since the caches hand back the same instance per map, each
    /// map gets one preview copy.
    /// </summary>
    private static readonly Dictionary<Material, Material> PreviewMaterials = new();

    public static Material Resolve(
        AccountEntitlementItemType itemType,
        string itemId,
        string wardenId = null,
        VisualAssetScope scope = VisualAssetScope.Undefined)
    {
        if (string.IsNullOrWhiteSpace(itemId))
            return null;

        // Unlisted item types give null, which the preview step passes straight through as null.
        Material gameplayMaterial = itemType switch
        {
            AccountEntitlementItemType.Warden => ResolveWarden(wardenId ?? itemId, "default", scope),
            AccountEntitlementItemType.WardenSkin => ResolveWarden(wardenId, itemId, scope),
            AccountEntitlementItemType.BrickSkin => ResolveBrick(itemId, scope),
            AccountEntitlementItemType.BreakerSkin => ResolveBreaker(itemId, scope),
            AccountEntitlementItemType.FieldSkin => ResolveField(itemId, scope),
            AccountEntitlementItemType.FalloutSkin => ResolveFallout(itemId, scope),
            AccountEntitlementItemType.WallSkin => VisualAssetService.GetMaterial(
                VisualAssetKeyBuilder.BuildBattleWallMaterialKey(),
                ResolveScope(scope, VisualAssetScope.BattleWall)),
            _ => null
        };
        return ResolvePreviewMaterial(gameplayMaterial);
    }

    private static Material ResolveWarden(string wardenId, string skinId, VisualAssetScope scope)
    {
        // A blank warden id stops here, before the library is loaded.
        if (string.IsNullOrWhiteSpace(wardenId))
            return null;

        WardenPaddleVisualLibrary library = VisualAssetService.GetAsset<WardenPaddleVisualLibrary>(
            VisualAssetKeyBuilder.BuildBattlePaddleVisualLibraryKey(),
            ResolveScope(scope, VisualAssetScope.BattlePaddle));
        // A missing library gives a null map; the cache call then fails and null is returned.
        var map = library
            ? library.Resolve(new WardenVisualLoadout(wardenId, skinId))
            : null;

        // Only the material is used; the second output is discarded.
        return WardenPaddleVisualMaterialCache.TryResolve(
            map,
            out Material material,
            out _)
                ? material
                : null;
    }

    private static Material ResolveBrick(string skinId, VisualAssetScope scope)
    {
        BrickVisualLibrary library = VisualAssetService.GetAsset<BrickVisualLibrary>(
            VisualAssetKeyBuilder.BuildBattleBrickVisualLibraryKey(),
            ResolveScope(scope, VisualAssetScope.BattleBricks));
        var map = library
            ? library.Resolve(new BrickVisualLoadout(skinId))
            : null;
        // Brick previews take the tier 3 material, matching the tier 3 sprite key chosen for
        // addresses.
        return BrickVisualMaterialCache.TryResolve(map, BrickTier.Tier3, out _, out Material material)
            ? material
            : null;
    }

    private static Material ResolveBreaker(string skinId, VisualAssetScope scope)
    {
        BreakerVisualLibrary library = VisualAssetService.GetAsset<BreakerVisualLibrary>(
            VisualAssetKeyBuilder.BuildBattleBreakerVisualLibraryKey(),
            ResolveScope(scope, VisualAssetScope.BattleBall));
        var map = library
            ? library.Resolve(new BreakerVisualLoadout(skinId))
            : null;
        return BreakerVisualMaterialCache.TryResolve(map, out Material material)
            ? material
            : null;
    }

    private static Material ResolveField(string skinId, VisualAssetScope scope)
    {
        FieldVisualLibrary library = VisualAssetService.GetAsset<FieldVisualLibrary>(
            VisualAssetKeyBuilder.BuildBattleFieldVisualLibraryKey(),
            ResolveScope(scope, VisualAssetScope.BattleFieldSkin));
        // The loadout constructor normalizes the id, so a blank skin id here resolves the
        // "default" entry.
        var map = library
            ? library.Resolve(new FieldVisualLoadout(skinId))
            : null;
        return FieldVisualMaterialCache.TryResolve(map, out _, out Material material)
            ? material
            : null;
    }

    private static Material ResolveFallout(string skinId, VisualAssetScope scope)
    {
        FalloutVisualLibrary library = VisualAssetService.GetAsset<FalloutVisualLibrary>(
            VisualAssetKeyBuilder.BuildBattleFalloutVisualLibraryKey(),
            ResolveScope(scope, VisualAssetScope.BattleFallout));
        var map = library
            ? library.Resolve(new FalloutVisualLoadout(skinId))
            : null;
        return FalloutVisualMaterialCache.TryResolve(map, out Material material)
            ? material
            : null;
    }

    private static Material ResolvePreviewMaterial(Material gameplayMaterial)
    {
        if (!gameplayMaterial)
            return null;

        // A cached copy that has been destroyed fails the second check and is rebuilt, overwriting
        // the stale entry.
        if (PreviewMaterials.TryGetValue(gameplayMaterial, out Material preview) && preview)
            return preview;

        // The copy is a separate material, so later quality changes made to the gameplay material
        // by its cache do not reach the preview.
        preview = new Material(gameplayMaterial)
        {
            name = $"{gameplayMaterial.name} [UI Preview]",
            hideFlags = HideFlags.DontSave
        };
        // Previews always show the full variant, whatever the active quality profile.
        preview.DisableKeyword(LiteKeyword);
        if (preview.HasProperty(PreviewFactionId))
            preview.SetFloat(PreviewFactionId, 0f);
        if (preview.HasProperty(UiPreviewId))
            preview.SetFloat(UiPreviewId, 1f);
        PreviewMaterials[gameplayMaterial] = preview;
        return preview;
    }

    /// <summary>
    /// Destroys only the preview copies; the gameplay materials they were made from belong to their
    /// own caches.
    /// </summary>
    public static void Clear()
    {
        foreach (Material material in PreviewMaterials.Values) {
            if (!material)
                continue;

            if (Application.isPlaying)
                Object.Destroy(material);
            else
                Object.DestroyImmediate(material);
        }

        PreviewMaterials.Clear();
    }

    /// <summary>
    /// Runs at subsystem registration so preview copies from an earlier play session are not
    /// reused.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState()
        => Clear();

    private static VisualAssetScope ResolveScope(
        VisualAssetScope requestedScope,
        VisualAssetScope defaultScope)
        => requestedScope == VisualAssetScope.Undefined ? defaultScope : requestedScope;
}
