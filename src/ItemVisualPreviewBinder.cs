/*
 * Shows an entitlement item on a UI Image. It resolves the address first and clears the image when
 * that fails, then sets the material, then the sprite. Binder components, when supplied, take over
 * each assignment; otherwise the Image is written directly and is hidden when no sprite loads.
 */
using UnityEngine;
using UnityEngine.UI;

public static class ItemVisualPreviewBinder
{
    public static void Apply(
        Image image,
        ImageSpriteBinder spriteBinder,
        ImageMaterialBinder materialBinder,
        AccountEntitlementItemType itemType,
        string itemId,
        string wardenId,
        VisualAssetScope scope)
    {
        if (!image)
            return;

        ItemVisualAddress address = ItemVisualAddressResolver.Resolve(itemType, itemId, wardenId, scope);
        // An invalid address clears both sprite and material, so no old preview stays on screen.
        if (!address.IsValid) {
            Clear(image, spriteBinder, materialBinder);
            return;
        }

        // The material may be null, for example when the library or map is missing; it is assigned
        // anyway, and the sprite still loads.
        Material material = ItemVisualMaterialResolver.Resolve(itemType, itemId, wardenId, scope);
        if (materialBinder)
            materialBinder.SetMaterial(material);
        else
            image.material = material;

        // With a sprite binder, loading and showing the sprite are left to it.
        if (spriteBinder) {
            spriteBinder.SetAddress(address.SpriteAddress, address.Scope);
            return;
        }

        Sprite sprite = VisualAssetService.GetSprite(address.SpriteAddress, address.Scope);
        image.sprite = sprite;
        // The implicit Unity bool turns the image off whenever the sprite failed to load.
        image.enabled = sprite;
    }

    public static void ApplyWarden(
        Image image,
        ImageSpriteBinder spriteBinder,
        ImageMaterialBinder materialBinder,
        string wardenId,
        string skinId,
        VisualAssetScope scope)
    {
        // Same rule as ItemVisualAddressResolver.ResolveWarden: a blank or exactly "default" skin
        // shows the base warden, passing the warden id as the item id; any other skin is passed as
        // the item id, with the warden id alongside it.
        AccountEntitlementItemType itemType = string.IsNullOrWhiteSpace(skinId) || skinId == "default"
            ? AccountEntitlementItemType.Warden
            : AccountEntitlementItemType.WardenSkin;

        Apply(image, spriteBinder, materialBinder, itemType, itemType == AccountEntitlementItemType.Warden ? wardenId : skinId, wardenId, scope);
    }

    /// <summary>
    /// Each binder takes precedence over the image; without binders, the sprite is removed, the
    /// image is hidden and the material is reset.
    /// </summary>
    public static void Clear(Image image, ImageSpriteBinder spriteBinder, ImageMaterialBinder materialBinder)
    {
        if (spriteBinder)
            spriteBinder.ClearBinding();
        else if (image) {
            image.sprite = null;
            image.enabled = false;
        }

        if (materialBinder)
            materialBinder.ClearBinding();
        else if (image)
            image.material = null;
    }
}
