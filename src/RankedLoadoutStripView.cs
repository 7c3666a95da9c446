/*
 * Shows a player's saved loadout as six small images: warden, breaker, brick, field, wall and
 * fallout. Each image has an optional sprite binder and material binder, prepared in Awake, and
 * ItemVisualPreviewBinder fills or clears each image with its binders. Apply stores the loadout
 * and draws it only while the component is active and enabled. OnEnable redraws the stored
 * loadout, and OnDisable clears all six images and releases the RankedLoadoutPreviews asset scope
 * that every load here uses.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Compact six-image row of the saved public loadout.
/// </summary>
[DisallowMultipleComponent]
public sealed class RankedLoadoutStripView : MonoBehaviour
{
    [SerializeField] private Image wardenImage;
    [SerializeField] private Image breakerImage;
    [SerializeField] private Image brickImage;
    [SerializeField] private Image fieldImage;
    [SerializeField] private Image wallImage;
    [SerializeField] private Image falloutImage;
    [SerializeField] private ImageSpriteBinder wallSpriteBinder;
    [SerializeField] private ImageSpriteBinder falloutSpriteBinder;
    [SerializeField] private ImageSpriteBinder wardenSpriteBinder;
    [SerializeField] private ImageSpriteBinder breakerSpriteBinder;
    [SerializeField] private ImageSpriteBinder brickSpriteBinder;
    [SerializeField] private ImageSpriteBinder fieldSpriteBinder;
    [SerializeField] private ImageMaterialBinder wardenMaterialBinder;
    [SerializeField] private ImageMaterialBinder breakerMaterialBinder;
    [SerializeField] private ImageMaterialBinder brickMaterialBinder;
    [SerializeField] private ImageMaterialBinder fieldMaterialBinder;
    [SerializeField] private ImageMaterialBinder wallMaterialBinder;
    [SerializeField] private ImageMaterialBinder falloutMaterialBinder;

    /// <summary>
    /// The last loadout passed to Apply, kept so OnEnable can redraw it after a disable has cleared
    /// the images; null means there is nothing to draw.
    /// </summary>
    private RankedPlayerLoadout currentLoadout;

    private void Awake()
    {
        // The binders are passed by ref so Prepare may assign them, and ApplyBindings and
        // ClearBindings then use whatever it leaves in the fields.
        LoadoutPreviewLayerUtility.Prepare(wardenImage, ref wardenSpriteBinder, ref wardenMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(breakerImage, ref breakerSpriteBinder, ref breakerMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(brickImage, ref brickSpriteBinder, ref brickMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(fieldImage, ref fieldSpriteBinder, ref fieldMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(wallImage, ref wallSpriteBinder, ref wallMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(falloutImage, ref falloutSpriteBinder, ref falloutMaterialBinder);
    }

    private void OnEnable()
    {
        if (currentLoadout != null)
        {
            ApplyBindings(currentLoadout);
        }
    }

    private void OnDisable()
    {
        ClearBindings();
        // Clearing first means no image still shows an asset from the scope when that scope is
        // released.
        VisualAssetService.ReleaseScope(VisualAssetScope.RankedLoadoutPreviews);
    }

    public void Apply(RankedPlayerLoadout loadout)
    {
        // Stored even when null, so a later OnEnable will not redraw an older loadout.
        currentLoadout = loadout;
        if (loadout == null)
        {
            ClearBindings();
            return;
        }

        // While the strip is inactive, the loadout is only remembered and OnEnable draws it later,
        // so no assets are loaded into the scope that OnDisable released.
        if (isActiveAndEnabled)
        {
            ApplyBindings(loadout);
        }
    }

    private void ApplyBindings(RankedPlayerLoadout loadout)
    {
        // The warden uses its own helper with both a warden id and a skin id. The other five
        // layers each pass one skin id with its item type and a null argument.
        ItemVisualPreviewBinder.ApplyWarden(
            wardenImage,
            wardenSpriteBinder,
            wardenMaterialBinder,
            loadout.wardenId,
            loadout.wardenSkinId,
            VisualAssetScope.RankedLoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            breakerImage,
            breakerSpriteBinder,
            breakerMaterialBinder,
            AccountEntitlementItemType.BreakerSkin,
            loadout.breakerSkinId,
            null,
            VisualAssetScope.RankedLoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            brickImage,
            brickSpriteBinder,
            brickMaterialBinder,
            AccountEntitlementItemType.BrickSkin,
            loadout.brickSkinId,
            null,
            VisualAssetScope.RankedLoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            fieldImage,
            fieldSpriteBinder,
            fieldMaterialBinder,
            AccountEntitlementItemType.FieldSkin,
            loadout.fieldSkinId,
            null,
            VisualAssetScope.RankedLoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            wallImage,
            wallSpriteBinder,
            wallMaterialBinder,
            AccountEntitlementItemType.WallSkin,
            loadout.wallSkinId,
            null,
            VisualAssetScope.RankedLoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            falloutImage,
            falloutSpriteBinder,
            falloutMaterialBinder,
            AccountEntitlementItemType.FalloutSkin,
            loadout.falloutSkinId,
            null,
            VisualAssetScope.RankedLoadoutPreviews);
    }

    /// <summary>
    /// Resets all six images with their binders. It runs on a null loadout and on disable, and it
    /// never touches currentLoadout, so a disabled strip can redraw when enabled again.
    /// </summary>
    private void ClearBindings()
    {
        ItemVisualPreviewBinder.Clear(wardenImage, wardenSpriteBinder, wardenMaterialBinder);
        ItemVisualPreviewBinder.Clear(breakerImage, breakerSpriteBinder, breakerMaterialBinder);
        ItemVisualPreviewBinder.Clear(brickImage, brickSpriteBinder, brickMaterialBinder);
        ItemVisualPreviewBinder.Clear(fieldImage, fieldSpriteBinder, fieldMaterialBinder);
        ItemVisualPreviewBinder.Clear(wallImage, wallSpriteBinder, wallMaterialBinder);
        ItemVisualPreviewBinder.Clear(falloutImage, falloutSpriteBinder, falloutMaterialBinder);
    }
}
