/*
 * Drives a shop panel. It fetches the shop catalogue through the account content client, converts
 * each backend entry into a catalog item, drops entries the account already owns, filters the rest
 * by the selected category and binds them to pooled item buttons. The selected item fills the
 * detail area with its texts, preview, price and currency icon, and decides whether the purchase
 * button is active. A purchase sends a request with an idempotency key, writes the returned
 * inventory into application state and then reloads the catalogue. The catalogueLoaded flag is
 * shared across all of this: category switches reuse the loaded list while it is true, and opening
 * the panel, purchases and application state changes reset it so the next selection fetches again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Presents the backend shop from a dedicated state panel.
/// </summary>
[DisallowMultipleComponent]
public sealed class ShopPanelController : MonoBehaviour
{
    /// <summary>
    /// Bind connects each button to SelectCategory, and SelectCategory highlights the one whose
    /// Category equals the current category.
    /// </summary>
    [Header("Categories")]
    [SerializeField]
    private ShopCategoryButton[] categoryButtons = Array.Empty<ShopCategoryButton>();

    /// <summary>
    /// Pre-placed buttons seeded into the pool by InitializeItemButtonPool; null and duplicate
    /// entries are skipped.
    /// </summary>
    [SerializeField]
    private ShopItemButton[] itemButtons = Array.Empty<ShopItemButton>();

    [Header("Dependencies")]
    [SerializeField]
    private AppEnvironmentProvider environmentProvider;

    [SerializeField]
    private ApplicationStateProvider applicationStateProvider;

    [SerializeField]
    private CurrencyStripView currencyStripView;

    [SerializeField]
    private ShopStatusPopup statusPopup;

    [SerializeField]
    private ItemPresentationCatalog itemPresentationCatalog;

    [SerializeField]
    private CurrencyIconCatalog currencyIconCatalog;

    [Header("Panel")]
    [SerializeField]
    private GameObject panel;

    [SerializeField]
    private Button openButton;

    [SerializeField]
    private Button dismissButton;

    [Header("Items")]
    [SerializeField]
    private Transform itemContentRoot;

    /// <summary>
    /// Also joins the pool as a usable button. If it is unassigned, the first pooled button becomes
    /// the template, and extra buttons are instantiated from it under itemContentRoot.
    /// </summary>
    [SerializeField]
    private ShopItemButton itemButtonTemplate;

    [Header("Selection")]
    [SerializeField]
    private TMP_Text selectedNameText;

    [SerializeField]
    private TMP_Text selectedDescriptionText;

    [SerializeField]
    private TMP_Text selectedCooldownText;

    [SerializeField]
    private TMP_Text selectedFlavourText;

    [SerializeField]
    private TMP_Text selectedStatusText;

    [SerializeField]
    private Image selectedPreviewImage;

    [SerializeField]
    private ImageSpriteBinder selectedPreviewSpriteBinder;

    [SerializeField]
    private ImageMaterialBinder selectedPreviewMaterialBinder;

    [SerializeField]
    private Button purchaseButton;

    [SerializeField]
    private TMP_Text purchaseButtonText;

    [SerializeField]
    private Image purchaseCurrencyIconImage;

    /// <summary>
    /// Cancelled and disposed in OnDestroy. The catch filters in the async methods test it so that
    /// cancellation caused by destruction is swallowed silently.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();
    /// <summary>
    /// Holds the unowned items from the last successful fetch, sorted. currentItems is either the
    /// subset for the current category or a single placeholder entry.
    /// </summary>
    private readonly List<ShopCatalogItem> allCatalogItems = new List<ShopCatalogItem>();
    private readonly List<ShopCatalogItem> currentItems = new List<ShopCatalogItem>();
    /// <summary>
    /// Index i of the pool shows currentItems[i]; surplus buttons are cleared rather than
    /// destroyed.
    /// </summary>
    private readonly List<ShopItemButton> itemButtonPool = new List<ShopItemButton>();

    private IAccountContentClient contentClient;
    private ItemPresentationResolver presentationResolver;
    private ShopCategory currentCategory;
    private ShopCatalogItem selectedItem;
    /// <summary>
    /// The sprite assigned to the preview image in the scene, restored every time the preview is
    /// cleared.
    /// </summary>
    private Sprite selectedPreviewFallbackSprite;
    private bool catalogueLoaded;
    private bool loading;
    private bool purchasing;
    /// <summary>
    /// True only while ApplyPurchasedInventory pushes new state, so HandleApplicationStateChanged
    /// does not start a second catalogue load during a purchase.
    /// </summary>
    private bool applyingPurchaseState;

    /// <summary>
    /// The pool must exist before SelectCategory runs, because LoadCatalogueAsync clears it.
    /// catalogueLoaded is still false here, so the first fetch starts while the panel is hidden,
    /// using the category field's default value.
    /// </summary>
    private void Awake()
    {
        if (selectedPreviewImage)
        {
            selectedPreviewFallbackSprite = selectedPreviewImage.sprite;
            // These lookups overwrite any serialized binders. Only the material binder is added
            // when missing; the sprite binder may stay null.
            selectedPreviewSpriteBinder = selectedPreviewImage.GetComponent<ImageSpriteBinder>();
            selectedPreviewMaterialBinder = selectedPreviewImage.GetComponent<ImageMaterialBinder>();

            if (!selectedPreviewMaterialBinder)
                selectedPreviewMaterialBinder = selectedPreviewImage.gameObject.AddComponent<ImageMaterialBinder>();
        }

        InitializeItemButtonPool();

        // Ensures ShowSuccess and ShowError always have a popup to call.
        if (!statusPopup)
            statusPopup = gameObject.AddComponent<ShopStatusPopup>();

        statusPopup.SetViewParent(panel ? panel.transform : transform);
        Bind();
        HidePanel();
        SelectCategory(currentCategory);
    }

    private void OnEnable()
    {
        if (applicationStateProvider)
            applicationStateProvider.Changed += HandleApplicationStateChanged;
    }

    /// <summary>
    /// Unsubscribes in step with OnEnable, so hidden or disabled controllers stop reacting to state
    /// changes.
    /// </summary>
    private void OnDisable()
    {
        if (applicationStateProvider)
            applicationStateProvider.Changed -= HandleApplicationStateChanged;

        ReleasePreviewAssets();
    }

    /// <summary>
    /// Cancelling here makes any awaited fetch or purchase throw OperationCanceledException, which
    /// the filtered catch blocks ignore.
    /// </summary>
    private void OnDestroy()
    {
        Unbind();
        ReleasePreviewAssets();
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Resetting catalogueLoaded forces a fresh fetch on every open. If a load is already running,
    /// the new call returns at once and the running load fills the list.
    /// </summary>
    public void OpenPanel()
    {
        if (panel)
            panel.SetActive(true);

        catalogueLoaded = false;
        SelectCategory(currentCategory);
    }

    /// <summary>
    /// ReleasePreviewAssets clears every item button, so the list stays empty until a later
    /// ApplyItems repopulates it.
    /// </summary>
    public void HidePanel()
    {
        if (panel)
            panel.SetActive(false);

        if (statusPopup)
            statusPopup.Hide();

        ReleasePreviewAssets();
    }

    private void Bind()
    {
        if (openButton)
            openButton.onClick.AddListener(OpenPanel);

        if (dismissButton)
            dismissButton.onClick.AddListener(HidePanel);

        if (purchaseButton)
            purchaseButton.onClick.AddListener(HandlePurchaseClicked);

        foreach (var categoryButton in categoryButtons)
        {
            if (categoryButton)
                categoryButton.Bind(SelectCategory);
        }
    }

    private void Unbind()
    {
        if (openButton)
            openButton.onClick.RemoveListener(OpenPanel);

        if (dismissButton)
            dismissButton.onClick.RemoveListener(HidePanel);

        if (purchaseButton)
            purchaseButton.onClick.RemoveListener(HandlePurchaseClicked);
    }

    /// <summary>
    /// Highlights the matching button first. With a loaded catalogue it only filters locally;
    /// otherwise it starts a fetch whose task is discarded, because LoadCatalogueAsync handles its
    /// own exceptions.
    /// </summary>
    private void SelectCategory(ShopCategory category)
    {
        currentCategory = category;

        foreach (var categoryButton in categoryButtons)
        {
            if (categoryButton)
                categoryButton.SetSelected(categoryButton.Category == currentCategory);
        }

        if (catalogueLoaded)
        {
            ApplyCategoryItems();
            return;
        }

        _ = LoadCatalogueAsync(lifetimeCancellation.Token);
    }

    /// <summary>
    /// Guarded by loading, so overlapping calls collapse into one. ApplyCategoryItems reads
    /// currentCategory when the fetch completes, so a category picked during loading is the one
    /// shown.
    /// </summary>
    private async Awaitable LoadCatalogueAsync(CancellationToken cancellationToken)
    {
        if (loading)
            return;

        loading = true;
        // Clearing the selection and buttons up front makes the status read "Loading catalogue..."
        // while the request is in flight.
        selectedItem = null;
        RefreshSelection();
        ClearItems();

        try
        {
            IReadOnlyList<AccountShopCatalogItem> shopItems =
                await GetOrCreateContentClient().GetShopCatalogAsync(cancellationToken);
            BuildCatalogue(shopItems);
            catalogueLoaded = true;
            ApplyCategoryItems();
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Debug.LogWarning(exception.Message, this);
            catalogueLoaded = false;
            // On any failure other than shutdown, the panel shows the category's placeholder
            // instead of staying empty.
            LoadPlaceholderCategory(currentCategory);
        }
        finally
        {
            // The finally block clears the loading flag before refreshing, so the status moves off
            // the loading message whatever the outcome.
            loading = false;
            RefreshSelection();
        }
    }

    /// <summary>
    /// Replaces the whole list. An entry is left out when it is default-owned or every grant it
    /// gives is already owned.
    /// </summary>
    private void BuildCatalogue(IReadOnlyList<AccountShopCatalogItem> shopItems)
    {
        allCatalogItems.Clear();

        foreach (var item in shopItems)
        {
            var shopItem = CreateShopItem(item);

            if (!shopItem.Owned)
                allCatalogItems.Add(shopItem);
        }

        SortItems(allCatalogItems);
    }

    /// <summary>
    /// Sorts again after filtering. An empty result falls back to the placeholder, so the list
    /// always has at least one entry.
    /// </summary>
    private void ApplyCategoryItems()
    {
        currentItems.Clear();

        foreach (var item in allCatalogItems)
        {
            if (IsVisibleInCurrentCategory(item))
                currentItems.Add(item);
        }

        SortItems(currentItems);

        if (currentItems.Count == 0)
        {
            LoadPlaceholderCategory(currentCategory);
            return;
        }

        ApplyItems();
    }

    /// <summary>
    /// Builds one entry with cost 0, no currency, owned false and purchasable false. Its sort order
    /// is int.MaxValue, and the item id and sort group are both the bundle's PlaceholderItemId.
    /// Because it is not purchasable, the status reads "Coming soon" and the purchase button stays
    /// disabled.
    /// </summary>
    private void LoadPlaceholderCategory(ShopCategory category)
    {
        var bundle = ShopCategoryBundles.Get(category);
        currentItems.Clear();
        currentItems.Add(GetOrCreatePresentationResolver().CreateCatalogItem(
            category,
            AccountEntitlementItemType.Warden,
            bundle.PlaceholderItemId,
            bundle.PlaceholderItemId,
            int.MaxValue,
            bundle.DisplayName,
            bundle.PlaceholderDescription,
            string.Empty,
            0,
            false,
            false));
        ApplyItems();
    }

    private bool IsVisibleInCurrentCategory(ShopCatalogItem item)
    {
        // Wardens shows both Wardens and Warden skins; Sale and Bundle filter by flags,
        // so one item can appear in its own category and in these.
        if (currentCategory == ShopCategory.Wardens)
            return item.Category == ShopCategory.Wardens || item.Category == ShopCategory.WardenSkins;

        if (currentCategory == ShopCategory.Sale)
            return item.OnSale;

        if (currentCategory == ShopCategory.Bundle)
            return item.IsBundle;

        // Every other category matches exactly. For example, a WardenSkins item with OnSale set
        // shows under WardenSkins, Wardens and Sale.
        return item.Category == currentCategory;
    }

    /// <summary>
    /// Releases the previous preview assets before rebinding. With 3 items and 5 pooled buttons,
    /// buttons 0 to 2 are bound and buttons 3 and 4 are cleared.
    /// </summary>
    private void ApplyItems()
    {
        ReleasePreviewAssets();

        for (var itemIndex = 0; itemIndex < currentItems.Count; itemIndex++)
        {
            var button = GetOrCreateItemButton(itemIndex);
            button.Bind(
                currentItems[itemIndex],
                SelectItem,
                showCommerceState: true,
                wardenId: ResolveWardenVisualContext(currentItems[itemIndex]),
                previewScope: VisualAssetScope.ShopPreviews);
        }

        for (var itemIndex = currentItems.Count; itemIndex < itemButtonPool.Count; itemIndex++)
        {
            var button = itemButtonPool[itemIndex];

            if (button)
                button.Clear();
        }

        // The first item in sorted order becomes the selection after every list change, so a
        // previous selection is not kept.
        selectedItem = currentItems.Count > 0 ? currentItems[0] : null;
        RefreshSelection();
    }

    private void ClearItems()
    {
        foreach (var button in itemButtonPool)
        {
            if (button)
                button.Clear();
        }
    }

    private void SelectItem(ShopCatalogItem item)
    {
        selectedItem = item;
        RefreshSelection();
    }

    /// <summary>
    /// Rebuilds every detail widget from selectedItem, loading and purchasing, and keeps no state
    /// of its own, so it can run after any change. With no selection, the name field shows the
    /// category's display name.
    /// </summary>
    private void RefreshSelection()
    {
        if (selectedNameText)
            selectedNameText.text = selectedItem == null ? ShopCategoryBundles.Get(currentCategory).DisplayName : selectedItem.DisplayName;

        if (selectedDescriptionText)
            selectedDescriptionText.text = selectedItem == null ? string.Empty : selectedItem.Description;

        // Cooldown and flavour texts only appear for Warden-type items; for anything else
        // SetOptionalSelectionText receives an empty string and hides them.
        var showWardenDetails = selectedItem != null
                                && selectedItem.ItemType == AccountEntitlementItemType.Warden;
        SetOptionalSelectionText(
            selectedCooldownText,
            showWardenDetails ? selectedItem.CooldownText : string.Empty);
        SetOptionalSelectionText(
            selectedFlavourText,
            showWardenDetails ? selectedItem.FlavourText : string.Empty);

        if (selectedStatusText)
            selectedStatusText.text = ResolveSelectionStatus();

        if (purchaseButtonText)
            purchaseButtonText.text = ResolvePurchaseButtonText();

        if (purchaseButton)
            purchaseButton.interactable = CanPurchaseSelectedItem();

        if (purchaseCurrencyIconImage)
            ApplyPurchaseCurrencyIcon();

        RefreshSelectedPreview();
        RefreshItemSelection();
    }

    /// <summary>
    /// Clears the preview before applying a new one, so a stale visual is never left when the new
    /// item has none.
    /// </summary>
    private void RefreshSelectedPreview()
    {
        if (!selectedPreviewImage)
            return;

        ClearSelectedPreview();

        if (selectedItem == null)
            return;

        ItemVisualPreviewBinder.Apply(
            selectedPreviewImage,
            selectedPreviewSpriteBinder,
            selectedPreviewMaterialBinder,
            selectedItem.ItemType,
            selectedItem.VisualItemId,
            ResolveWardenVisualContext(selectedItem),
            VisualAssetScope.ShopPreviews);
    }

    private void ClearSelectedPreview()
    {
        ItemVisualPreviewBinder.Clear(
            selectedPreviewImage,
            selectedPreviewSpriteBinder,
            selectedPreviewMaterialBinder);

        selectedPreviewImage.sprite = selectedPreviewFallbackSprite;
        // The image stays visible only when an item is selected and a fallback sprite exists;
        // ItemVisualPreviewBinder.Apply may then replace the sprite.
        selectedPreviewImage.enabled = selectedItem != null && selectedPreviewFallbackSprite;
    }

    /// <summary>
    /// Clears the buttons and preview that use ShopPreviews assets before releasing that scope.
    /// </summary>
    private void ReleasePreviewAssets()
    {
        ClearItems();

        if (selectedPreviewImage)
            ClearSelectedPreview();

        VisualAssetService.ReleaseScope(VisualAssetScope.ShopPreviews);
    }

    /// <summary>
    /// Uses the most recent loadout, passing in the account's saved loadout when one exists, and
    /// falls back to the literal id "equalizer" when no loadout resolves.
    /// </summary>
    private string ResolveWardenVisualContext()
    {
        AccountLoadout savedLoadout = null;

        if (applicationStateProvider && applicationStateProvider.Account != null)
            savedLoadout = applicationStateProvider.Account.Loadout;

        var loadout = PlayerLoadoutPrefs.ResolveMostRecent(savedLoadout);
        return loadout == null
            ? "equalizer"
            : loadout.WardenId;
    }

    /// <summary>
    /// The item's own WardenId takes precedence over the player's loadout.
    /// </summary>
    private string ResolveWardenVisualContext(ShopCatalogItem item)
    {
        if (item != null && !string.IsNullOrWhiteSpace(item.WardenId))
            return item.WardenId;

        return ResolveWardenVisualContext();
    }

    /// <summary>
    /// Compares by reference, which works because selectedItem is always taken from the same
    /// currentItems objects the buttons were bound with.
    /// </summary>
    private void RefreshItemSelection()
    {
        foreach (var button in itemButtonPool)
        {
            if (button)
                button.SetSelected(ReferenceEquals(button.CurrentItem, selectedItem));
        }
    }

    /// <summary>
    /// Checks run in priority order and the first failing one gives the message. They follow the
    /// same order as CanPurchaseSelectedItem; ownership is not checked here because owned items are
    /// filtered out in BuildCatalogue.
    /// </summary>
    private string ResolveSelectionStatus()
    {
        if (loading)
            return "Loading catalogue...";

        if (purchasing)
            return "Completing purchase...";

        if (selectedItem == null)
            return "Select an item.";

        if (!selectedItem.Purchasable)
            return "Coming soon";

        if (!IsPurchaseSupported())
            return "Purchase support is not available for this item yet.";

        if (!HasActiveSession())
            return "Please login to purchase.";

        if (!OwnsRequiredWarden(selectedItem))
            return "Own this Warden before purchasing its skin.";

        if (!CanAfford(selectedItem))
            return "Not enough currency.";

        return "Ready to purchase.";
    }

    /// <summary>
    /// Formats the cost with grouping in the current culture, for example 1500 becomes "1,500"
    /// under an English culture.
    /// </summary>
    private string ResolvePurchaseButtonText()
    {
        if (purchasing)
            return "Purchasing...";

        if (selectedItem == null)
            return "Purchase";

        return selectedItem.Purchasable
            ? string.Format("{0:N0}", selectedItem.CostAmount)
            : "Coming soon";
    }

    private bool ShouldShowPurchaseCurrencyIcon()
    {
        if (selectedItem == null || !selectedItem.Purchasable)
            return false;

        return !string.IsNullOrWhiteSpace(selectedItem.CostCurrencyId);
    }

    /// <summary>
    /// The icon shows only for a purchasable item that has a currency id. Without a catalog the
    /// current sprite is kept with a white tint; if the catalog cannot apply the currency, the icon
    /// is hidden again.
    /// </summary>
    private void ApplyPurchaseCurrencyIcon()
    {
        var showIcon = ShouldShowPurchaseCurrencyIcon();

        purchaseCurrencyIconImage.gameObject.SetActive(showIcon);
        purchaseCurrencyIconImage.enabled = showIcon;

        if (!showIcon)
            return;

        if (!currencyIconCatalog)
        {
            purchaseCurrencyIconImage.color = Color.white;
            return;
        }

        if (currencyIconCatalog.TryApply(
                purchaseCurrencyIconImage,
                selectedItem.CostCurrencyId))
            return;

        purchaseCurrencyIconImage.enabled = false;
        purchaseCurrencyIconImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// async void because it is a button listener, so all exceptions are caught inside. Setting
    /// purchasing before the first await makes repeated clicks return early.
    /// </summary>
    private async void HandlePurchaseClicked()
    {
        if (purchasing)
            return;

        if (!CanPurchaseSelectedItem())
        {
            RefreshSelection();
            return;
        }

        if (!IsPurchaseSupported())
        {
            RefreshSelection();
            return;
        }

        purchasing = true;
        RefreshSelection();

        try
        {
            // The name is captured up front because the reload below clears selectedItem.
            var purchasedItemName = selectedItem.DisplayName;
            // A new Guid per click makes every key unique, for example "shop:Wardens:" plus the
            // item id and 32 hex digits. IdempotentReplay reports when the server treated the
            // request as a repeat.
            var purchaseIdempotencyKey = string.Format(
                "shop:{0}:{1}:{2:N}",
                selectedItem.Category,
                selectedItem.ItemId,
                Guid.NewGuid());
            var purchase = await GetOrCreateContentClient().PurchaseShopItemAsync(
                applicationStateProvider.Session,
                selectedItem.ItemId,
                purchaseIdempotencyKey,
                lifetimeCancellation.Token);
            // The inventory is applied before the reload, so the newly owned item is already
            // filtered out when the list rebuilds. A load failure is handled inside
            // LoadCatalogueAsync, so the success popup still appears.
            ApplyPurchasedInventory(purchase.Inventory);
            catalogueLoaded = false;
            await LoadCatalogueAsync(lifetimeCancellation.Token);
            statusPopup.ShowSuccess(purchase.IdempotentReplay
                ? purchasedItemName + " was already purchased."
                : purchasedItemName + " purchased.");
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Debug.LogWarning(exception.Message, this);
            statusPopup.ShowError(ResolvePurchaseError(exception));
        }
        finally
        {
            purchasing = false;
            RefreshSelection();
        }
    }

    /// <summary>
    /// Throws when no account is loaded; HandlePurchaseClicked catches this and shows the generic
    /// error.
    /// </summary>
    private void ApplyPurchasedInventory(AccountInventoryResult inventory)
    {
        var account = applicationStateProvider.Account;

        if (account == null)
        {
            throw new InvalidOperationException("Account data is unavailable.");
        }

        // The try/finally resets the flag even when Apply throws, so later state changes trigger
        // reloads again.
        applyingPurchaseState = true;

        try
        {
            applicationStateProvider.State.Apply(
                applicationStateProvider.Session,
                account.WithInventory(inventory));
        }
        finally
        {
            applyingPurchaseState = false;
        }

        if (currencyStripView)
            currencyStripView.Refresh();
    }

    /// <summary>
    /// Only AccountContentClientException error codes get specific messages; any other exception or
    /// unknown code gets the generic retry text.
    /// </summary>
    private static string ResolvePurchaseError(Exception exception)
    {
        if (!(exception is AccountContentClientException contentException))
            return "Purchase failed. Please try again.";

        switch (contentException.ErrorCode)
        {
            case "insufficient_currency":
                return "Not enough currency.";
            case "required_warden_not_owned":
                return "Own this Warden before purchasing its skin.";
            case "shop_item_not_found":
                return "This item is no longer available.";
            case "unauthorized":
                return "Your session expired. Please log in again.";
            default:
                return "Purchase failed. Please try again.";
        }
    }

    /// <summary>
    /// Created on first use. A missing environment provider throws inside the caller's try block,
    /// so a load then shows the placeholder and a purchase shows an error.
    /// </summary>
    private IAccountContentClient GetOrCreateContentClient()
    {
        if (contentClient != null)
            return contentClient;

        var config = ResolveEnvironmentConfig();
        // The client is created lazily on first use and reused.
        contentClient = new AccountContentClient(
            config.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            AccountWire.DefaultTimeoutSeconds);
        return contentClient;
    }

    private ItemPresentationResolver GetOrCreatePresentationResolver()
    {
        if (presentationResolver == null)
            presentationResolver = new ItemPresentationResolver(itemPresentationCatalog);

        return presentationResolver;
    }

    private AppEnvironmentConfig ResolveEnvironmentConfig()
    {
        if (!environmentProvider)
            throw new InvalidOperationException("App environment provider has not been assigned.");

        return environmentProvider.Config;
    }

    /// <summary>
    /// Pool order is the listed buttons followed by the template. The content root falls back to
    /// the template's parent, and every button starts cleared.
    /// </summary>
    private void InitializeItemButtonPool()
    {
        itemButtonPool.Clear();

        foreach (var itemButton in itemButtons)
            AddItemButtonToPool(itemButton);

        AddItemButtonToPool(itemButtonTemplate);

        if (!itemButtonTemplate && itemButtonPool.Count > 0)
            itemButtonTemplate = itemButtonPool[0];

        if (!itemContentRoot && itemButtonTemplate)
            itemContentRoot = itemButtonTemplate.transform.parent;

        ClearItems();
    }

    private void AddItemButtonToPool(ShopItemButton itemButton)
    {
        if (!itemButton || itemButtonPool.Contains(itemButton))
            return;

        itemButtonPool.Add(itemButton);
    }

    /// <summary>
    /// Grows the pool up to the requested index. For example, with 4 pooled buttons, index 5
    /// creates "Shop Item 5" and "Shop Item 6". The currency icon catalog is set on every call.
    /// </summary>
    private ShopItemButton GetOrCreateItemButton(int index)
    {
        while (index >= itemButtonPool.Count)
        {
            if (!itemButtonTemplate || !itemContentRoot)
                throw new InvalidOperationException("Shop item template and content root must be assigned.");

            var itemButton = Instantiate(itemButtonTemplate, itemContentRoot);
            itemButton.name = "Shop Item " + (itemButtonPool.Count + 1);
            itemButtonPool.Add(itemButton);
        }

        var poolButton = itemButtonPool[index];
        poolButton.SetCurrencyIconCatalog(currencyIconCatalog);
        return poolButton;
    }

    private ShopCatalogItem CreateShopItem(AccountShopCatalogItem item)
    {
        var owned = item.DefaultOwned || OwnsAllGrants(item);
        return GetOrCreatePresentationResolver().CreateCatalogItem(
            item.Category,
            item.ItemType,
            item.ItemId,
            item.SortGroupId,
            item.SortOrder,
            item.DisplayName,
            item.Description,
            item.CostCurrencyId,
            item.CostAmount,
            owned,
            purchasable: IsPurchasable(item),
            onSale: item.OnSale,
            bundleGrants: CreateBundleGrants(item),
            visualItemId: item.VisualItemId,
            wardenId: item.WardenId);
    }

    /// <summary>
    /// An entry without grants is owned when the entry itself is owned; an entry with grants is
    /// owned only when every grant is.
    /// </summary>
    private bool OwnsAllGrants(AccountShopCatalogItem item)
    {
        if (item.Grants == null || item.Grants.Count == 0)
            return IsOwned(item.ItemType, item.ItemId);

        foreach (var grant in item.Grants)
        {
            if (!IsOwned(grant.ItemType, grant.ItemId))
                return false;
        }

        return true;
    }

    /// <summary>
    /// All conditions must hold. For example, an entry costing 500 of some currency but with no
    /// grants is not purchasable and shows "Coming soon".
    /// </summary>
    private static bool IsPurchasable(AccountShopCatalogItem item)
    {
        return !item.DefaultOwned
               && !string.IsNullOrWhiteSpace(item.CostCurrencyId)
               && item.CostAmount > 0
               && item.Grants != null
               && item.Grants.Count > 0;
    }

    /// <summary>
    /// Copies the grants into a read-only array, or returns an empty one when there are none.
    /// </summary>
    private static IReadOnlyList<ShopBundleGrant> CreateBundleGrants(AccountShopCatalogItem item)
    {
        if (item.Grants == null || item.Grants.Count == 0)
            return Array.Empty<ShopBundleGrant>();

        var grants = new ShopBundleGrant[item.Grants.Count];
        for (var grantIndex = 0; grantIndex < item.Grants.Count; grantIndex++)
        {
            var grant = item.Grants[grantIndex];
            grants[grantIndex] = new ShopBundleGrant(
                grant.ItemType,
                grant.ItemId,
                grant.DisplayName);
        }

        return Array.AsReadOnly(grants);
    }

    /// <summary>
    /// Matches both the item type and an ordinal, case-sensitive id. A missing provider, account or
    /// entitlement list counts as not owned.
    /// </summary>
    private bool IsOwned(AccountEntitlementItemType itemType, string itemId)
    {
        if (!applicationStateProvider)
            return false;

        var account = applicationStateProvider.Account;
        if (account == null || account.Entitlements == null)
            return false;

        foreach (var entitlement in account.Entitlements)
        {
            if (entitlement.ItemType == itemType
                && string.Equals(entitlement.ItemId, itemId, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Rejects owned or non-purchasable items first, then applies the same checks, in the same
    /// order, as ResolveSelectionStatus.
    /// </summary>
    private bool CanPurchaseSelectedItem()
    {
        if (purchasing || selectedItem == null || selectedItem.Owned || !selectedItem.Purchasable)
            return false;

        return IsPurchaseSupported()
               && HasActiveSession()
               && OwnsRequiredWarden(selectedItem)
               && CanAfford(selectedItem);
    }

    /// <summary>
    /// Items without a WardenId always pass; skins need the Warden entitlement with that id.
    /// </summary>
    private bool OwnsRequiredWarden(ShopCatalogItem item)
    {
        if (item == null || string.IsNullOrWhiteSpace(item.WardenId))
            return true;

        return IsOwned(AccountEntitlementItemType.Warden, item.WardenId);
    }

    private static bool IsPurchaseSupported()
    {
        return true;
    }

    /// <summary>
    /// A session counts as active only when its access token is not blank.
    /// </summary>
    private bool HasActiveSession()
    {
        return applicationStateProvider
               && applicationStateProvider.Session != null
               && !string.IsNullOrWhiteSpace(applicationStateProvider.Session.AccessToken);
    }

    /// <summary>
    /// The first wallet whose currency id matches decides the result. For example, a balance of 300
    /// against a cost of 500 is false, and a missing wallet is also false.
    /// </summary>
    private bool CanAfford(ShopCatalogItem item)
    {
        if (!applicationStateProvider)
            return false;

        var account = applicationStateProvider.Account;
        if (account == null || account.Wallets == null)
            return false;

        foreach (var wallet in account.Wallets)
        {
            if (string.Equals(wallet.CurrencyId, item.CostCurrencyId, StringComparison.Ordinal))
                return wallet.Balance >= item.CostAmount;
        }

        return false;
    }

    /// <summary>
    /// Hides the text object when the value is blank, so empty rows take no space.
    /// </summary>
    private static void SetOptionalSelectionText(TMP_Text text, string value)
    {
        if (!text)
            return;

        text.text = value ?? string.Empty;
        text.gameObject.SetActive(!string.IsNullOrWhiteSpace(value));
    }

    private static void SortItems(List<ShopCatalogItem> items)
    {
        ShopCatalogItemSorting.Sort(items);
    }

    /// <summary>
    /// Any state change marks the catalogue stale, because ownership and wallets drive both
    /// filtering and affordability. During a purchase it only refreshes, since
    /// HandlePurchaseClicked reloads the catalogue itself. A hidden panel reloads on its next
    /// OpenPanel.
    /// </summary>
    private void HandleApplicationStateChanged(ApplicationStateSnapshot snapshot)
    {
        catalogueLoaded = false;

        if (applyingPurchaseState)
        {
            RefreshSelection();
            return;
        }

        if (panel && panel.activeSelf)
            SelectCategory(currentCategory);
        else
            RefreshSelection();
    }
}
