/*
 * A Unity UI component that shows one shop catalog entry as a clickable tile and passes clicks
 * back to whoever bound it. Bind stores the item and callback, fills in the name, the cost or
 * "Owned" text, the owned marker and the currency icon, then hands the preview picture to
 * ItemVisualPreviewBinder and shows the tile unselected. Afterwards SetSelected or SetLoadoutState
 * restyle the background, and Clear drops the item and hides the object so the tile can be bound
 * again. Preview references are resolved in Awake and again before every preview, so inspector
 * wiring that is missing is found by lookup.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class ShopItemButton : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private Image backgroundImage;
    [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text costText;
    [SerializeField] private Image currencyIconImage;
    [SerializeField] private CurrencyIconCatalog currencyIconCatalog;
    [SerializeField] private GameObject ownedMarker;
    [SerializeField] private Image previewImage;
    [SerializeField] private ImageSpriteBinder previewSpriteBinder;
    [SerializeField] private ImageMaterialBinder previewMaterialBinder;
    [SerializeField] private Color normalBackgroundColor = Color.white;
    [SerializeField] private Color selectedBackgroundColor = Color.white;
    /// <summary>
    /// Only SetLoadoutState uses this colour, and only when the item is equipped but not previewed.
    /// </summary>
    [SerializeField] private Color equippedBackgroundColor = new Color(0.24f, 0.08f, 0.38f, 0.94f);

    private ShopCatalogItem item;
    private Action<ShopCatalogItem> selected;
    /// <summary>
    /// Kept after Bind so that SetLoadoutState does not overwrite cost or owned text with loadout
    /// labels.
    /// </summary>
    private bool showCommerceState;

    public ShopCatalogItem CurrentItem => item;

    private void Awake()
    {
        ResolveReferences();

        if (button)
            button.onClick.AddListener(HandleClicked);
    }

    /// <summary>
    /// Removes the listener added in Awake, so the Button stops calling HandleClicked on this
    /// destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        if (button)
            button.onClick.RemoveListener(HandleClicked);
    }

    public void Bind(ShopCatalogItem catalogItem, Action<ShopCatalogItem> selectedAction)
    {
        Bind(catalogItem, selectedAction, true);
    }

    /// <summary>
    /// Defaults to the item type's own preview scope (Undefined) with no warden id.
    /// </summary>
    public void Bind(ShopCatalogItem catalogItem, Action<ShopCatalogItem> selectedAction, bool showCommerceState)
    {
        Bind(catalogItem, selectedAction, showCommerceState, null, VisualAssetScope.Undefined);
    }

    /// <summary>
    /// Ends with SetSelected(false) and activation, so a reused tile that was selected or cleared
    /// always comes back visible and unselected.
    /// </summary>
    public void Bind(
        ShopCatalogItem catalogItem,
        Action<ShopCatalogItem> selectedAction,
        bool showCommerceState,
        string wardenId,
        VisualAssetScope previewScope)
    {
        item = catalogItem;
        selected = selectedAction;
        this.showCommerceState = showCommerceState;

        if (nameText)
            nameText.text = catalogItem.DisplayName;

        if (costText)
        {
            // With commerce state off, the cost text is hidden and emptied here, and
            // SetLoadoutState may later reuse it for loadout labels.
            costText.gameObject.SetActive(showCommerceState);
            costText.text = showCommerceState
                ? ResolveCommerceText(catalogItem)
                : string.Empty;
        }

        if (ownedMarker)
            ownedMarker.SetActive(showCommerceState && catalogItem.Owned);

        if (currencyIconImage)
            ApplyCurrencyIcon(catalogItem, showCommerceState);

        if (button)
            button.interactable = true;

        ApplyPreview(catalogItem, wardenId, previewScope);
        SetSelected(false);
        gameObject.SetActive(true);
    }

    public void SetSelected(bool isSelected)
    {
        if (backgroundImage)
        {
            backgroundImage.color = isSelected
                ? selectedBackgroundColor
                : normalBackgroundColor;
        }
    }

    /// <summary>
    /// Previewed takes priority over equipped for the background. For example, (true, true) gives
    /// the selected colour and "EQUIPPED • PREVIEW", (false, true) gives the equipped colour and
    /// "EQUIPPED", and (false, false) hides the text.
    /// </summary>
    public void SetLoadoutState(bool isPreviewed, bool isEquipped)
    {
        if (backgroundImage)
        {
            backgroundImage.color = isPreviewed
                ? selectedBackgroundColor
                : isEquipped
                    ? equippedBackgroundColor
                    : normalBackgroundColor;
        }

        // Tiles bound with commerce state keep their price or owned text, so only the background
        // changes for them.
        if (!costText || showCommerceState)
            return;

        costText.gameObject.SetActive(isPreviewed || isEquipped);
        costText.text = isPreviewed && isEquipped
            ? "EQUIPPED • PREVIEW"
            : isEquipped ? "EQUIPPED" : "PREVIEW";
    }

    /// <summary>
    /// The text, owned marker and currency icon keep their last values until the next Bind
    /// overwrites them.
    /// </summary>
    public void Clear()
    {
        item = null;
        selected = null;
        showCommerceState = false;
        ClearPreview();
        SetSelected(false);
        gameObject.SetActive(false);
    }

    public void SetCurrencyIconCatalog(CurrencyIconCatalog catalog)
    {
        currencyIconCatalog = catalog;
    }

    private static string ResolveCommerceText(ShopCatalogItem item)
    {
        if (item.Owned)
            return "Owned";

        return ResolveCostText(item);
    }

    private static string ResolveCostText(ShopCatalogItem item)
    {
        if (item.Purchasable)
            return $"{item.CostAmount:N0}";

        // Items that are neither owned nor purchasable show this label.
        return "Coming soon";
    }

    private void ApplyCurrencyIcon(ShopCatalogItem catalogItem, bool showCommerceState)
    {
        // The icon needs all three conditions: commerce state shown, item not owned, and a
        // currency id that is not blank.
        bool shouldShow = showCommerceState
                          && !catalogItem.Owned
                          && !string.IsNullOrWhiteSpace(catalogItem.CostCurrencyId);

        currencyIconImage.gameObject.SetActive(shouldShow);
        currencyIconImage.enabled = shouldShow;

        if (!shouldShow)
            return;

        // Without a catalog, the icon stays visible with a white tint and whatever sprite the
        // Image already has.
        if (!currencyIconCatalog)
        {
            currencyIconImage.color = Color.white;
            return;
        }

        if (currencyIconCatalog.TryApply(
                currencyIconImage,
                catalogItem.CostCurrencyId))
        {
            return;
        }

        // When TryApply reports failure, the icon is hidden again.
        currencyIconImage.enabled = false;
        currencyIconImage.gameObject.SetActive(false);
    }

    private void ApplyPreview(ShopCatalogItem catalogItem, string wardenId, VisualAssetScope previewScope)
    {
        // Resolving again here picks up any preview image or binders that were not available at
        // Awake.
        ResolveReferences();

        if (!previewImage)
            return;

        ItemVisualPreviewBinder.Apply(
            previewImage,
            previewSpriteBinder,
            previewMaterialBinder,
            catalogItem.ItemType,
            catalogItem.VisualItemId,
            wardenId,
            previewScope);
    }

    private void ClearPreview()
    {
        ItemVisualPreviewBinder.Clear(previewImage, previewSpriteBinder, previewMaterialBinder);
    }

    private void ResolveReferences()
    {
        // Missing binders are filled from the preview image's own object, and a material binder is
        // added if it has none. The sprite binder may remain null.
        if (previewImage)
        {
            if (!previewSpriteBinder)
                previewSpriteBinder = previewImage.GetComponent<ImageSpriteBinder>();

            if (!previewMaterialBinder)
                previewMaterialBinder = previewImage.GetComponent<ImageMaterialBinder>();

            if (!previewMaterialBinder)
                previewMaterialBinder = previewImage.gameObject.AddComponent<ImageMaterialBinder>();

            return;
        }

        // As a fallback, the search covers inactive children and takes the first Image whose
        // object is named exactly "Preview Image". Binders found here are used as they are, and
        // the next call takes the branch above.
        Image[] images = GetComponentsInChildren<Image>(true);

        for (int i = 0; i < images.Length; i++)
        {
            if (!string.Equals(
                    images[i].gameObject.name,
                    "Preview Image",
                    StringComparison.Ordinal))
            {
                continue;
            }

            previewImage = images[i];
            previewSpriteBinder = images[i].GetComponent<ImageSpriteBinder>();
            previewMaterialBinder = images[i].GetComponent<ImageMaterialBinder>();
            return;
        }
    }

    private void HandleClicked()
    {
        // Clicks on a cleared or unbound tile are ignored.
        if (item == null || selected == null)
            return;

        selected(item);
    }
}
