/*
 * Runs a panel where the player picks owned items for each of six loadout categories and sees the
 * equipped result in a preview strip. Opening the panel resolves the current loadout, and
 * SelectCategory then either refilters a cached catalogue or starts one async load. That load
 * merges built-in default items with owned shop entries into allItems. ApplyCategoryItems copies
 * the visible subset into currentItems and binds it onto a growing pool of item buttons.
 * RefreshSelection redraws the detail pane, button states and preview strip from the shared fields
 * selectedItem, currentLoadout, loading and saving. Choosing an item saves it locally and raises
 * LoadoutChanged before an optional online update.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class LoadoutPanelController : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private AppEnvironmentProvider environmentProvider;
    /// <summary>
    /// Supplies Account, Session and the Changed event; each use checks for a missing provider, so
    /// the panel still works without one.
    /// </summary>
    [SerializeField] private ApplicationStateProvider applicationStateProvider;
    /// <summary>
    /// Handed to ItemPresentationResolver the first time a catalog item is built.
    /// </summary>
    [SerializeField] private ItemPresentationCatalog itemPresentationCatalog;

    [Header("Panel")]
    [SerializeField] private GameObject panel;
    [SerializeField] private Button openButton;
    [SerializeField] private Button dismissButton;

    [Header("Categories")]
    [SerializeField] private ShopCategoryButton[] categoryButtons = Array.Empty<ShopCategoryButton>();
    /// <summary>
    /// Pre-placed buttons that seed the pool before any clones are made.
    /// </summary>
    [SerializeField] private ShopItemButton[] itemButtons = Array.Empty<ShopItemButton>();

    [Header("Items")]
    [SerializeField] private Transform itemContentRoot;
    /// <summary>
    /// Cloned under itemContentRoot when the pool runs short; it is also added to the pool itself,
    /// so the template displays an item too.
    /// </summary>
    [SerializeField] private ShopItemButton itemButtonTemplate;

    [Header("Selection")]
    [SerializeField] private TMP_Text selectedNameText;
    [SerializeField] private TMP_Text selectedDescriptionText;
    [SerializeField] private TMP_Text selectedCooldownText;
    [SerializeField] private TMP_Text selectedFlavourText;
    [SerializeField] private TMP_Text selectedStatusText;
    [SerializeField] private Image selectedPreviewImage;
    /// <summary>
    /// Both selected-preview binders are overwritten in Awake from components on
    /// selectedPreviewImage whenever that image is assigned.
    /// </summary>
    [SerializeField] private ImageSpriteBinder selectedPreviewSpriteBinder;
    [SerializeField] private ImageMaterialBinder selectedPreviewMaterialBinder;
    [SerializeField] private Button selectButton;
    [SerializeField] private TMP_Text selectButtonText;

    [Header("Preview Strip")]
    [SerializeField] private Image wardenPreviewImage;
    [SerializeField] private Image breakerPreviewImage;
    [SerializeField] private Image brickPreviewImage;
    [SerializeField] private Image fieldPreviewImage;
    [SerializeField] private Image wallPreviewImage;
    [SerializeField] private Image falloutPreviewImage;
    /// <summary>
    /// These binders are passed by ref to LoadoutPreviewLayerUtility.Prepare, which may replace
    /// them.
    /// </summary>
    [SerializeField] private ImageSpriteBinder wardenPreviewSpriteBinder;
    [SerializeField] private ImageSpriteBinder breakerPreviewSpriteBinder;
    [SerializeField] private ImageSpriteBinder brickPreviewSpriteBinder;
    [SerializeField] private ImageSpriteBinder fieldPreviewSpriteBinder;
    [SerializeField] private ImageSpriteBinder wallPreviewSpriteBinder;
    [SerializeField] private ImageSpriteBinder falloutPreviewSpriteBinder;
    [SerializeField] private ImageMaterialBinder wardenPreviewMaterialBinder;
    [SerializeField] private ImageMaterialBinder breakerPreviewMaterialBinder;
    [SerializeField] private ImageMaterialBinder brickPreviewMaterialBinder;
    [SerializeField] private ImageMaterialBinder fieldPreviewMaterialBinder;
    [SerializeField] private ImageMaterialBinder wallPreviewMaterialBinder;
    [SerializeField] private ImageMaterialBinder falloutPreviewMaterialBinder;

    /// <summary>
    /// Raised once after the local save and again after a successful online update, so subscribers
    /// can see two calls for one selection.
    /// </summary>
    public event Action<AccountLoadout> LoadoutChanged;

    /// <summary>
    /// The tabs. WardenSkins is not a tab, but its items are still accepted and shown under the
    /// Wardens tab.
    /// </summary>
    private static readonly ShopCategory[] supportedCategories =
    {
        ShopCategory.Wardens,
        ShopCategory.BreakerSkins,
        ShopCategory.BrickSkins,
        ShopCategory.Walls,
        ShopCategory.Fallout,
        ShopCategory.Field
    };

    /// <summary>
    /// Cancelled and disposed in OnDestroy; both async paths swallow cancellations that come from
    /// this source.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();
    /// <summary>
    /// Owned items across all categories; rebuilt only by BuildCatalogue or BuildDefaultCatalogue.
    /// </summary>
    private readonly List<ShopCatalogItem> allItems = new List<ShopCatalogItem>();
    /// <summary>
    /// The filtered, sorted items of the current tab, in the same order as the buttons they are
    /// bound to.
    /// </summary>
    private readonly List<ShopCatalogItem> currentItems = new List<ShopCatalogItem>();
    /// <summary>
    /// Grows on demand and never shrinks; slots past the current item count are cleared rather than
    /// destroyed.
    /// </summary>
    private readonly List<ShopItemButton> itemButtonPool = new List<ShopItemButton>();
    private IAccountContentClient contentClient;
    private ItemPresentationResolver presentationResolver;
    /// <summary>
    /// Starts at the enum's default value, which SelectCategory turns into Wardens if it is not a
    /// supported tab.
    /// </summary>
    private ShopCategory currentCategory;
    /// <summary>
    /// The item highlighted in the list, which may differ from what is equipped.
    /// </summary>
    private ShopCatalogItem selectedItem;
    private AccountLoadout currentLoadout;
    /// <summary>
    /// Reset on every open and every state change, so the next SelectCategory fetches the catalogue
    /// again instead of refiltering.
    /// </summary>
    private bool catalogueLoaded;
    /// <summary>
    /// Guards against overlapping catalogue loads.
    /// </summary>
    private bool loading;
    /// <summary>
    /// True while an online update is in flight; it disables the select button and changes the
    /// status text.
    /// </summary>
    private bool saving;

    /// <summary>
    /// The steps run in order: prepare the strip binders, resolve the selected-preview binders,
    /// build the pool, add the listeners, then hide the panel.
    /// </summary>
    private void Awake()
    {
        PreparePreviewStrip();

        if (selectedPreviewImage)
        {
            selectedPreviewSpriteBinder = selectedPreviewImage.GetComponent<ImageSpriteBinder>();
            selectedPreviewMaterialBinder = selectedPreviewImage.GetComponent<ImageMaterialBinder>();
            if (!selectedPreviewMaterialBinder)
            {
                selectedPreviewMaterialBinder = selectedPreviewImage.gameObject.AddComponent<ImageMaterialBinder>();
            }
        }

        // The pool must exist before HidePanel, because HidePanel releases assets through
        // ClearItems, which walks the pool and clears the pre-placed buttons.
        InitializeItemButtonPool();
        Bind();
        HidePanel();
    }

    private void OnEnable()
    {
        if (applicationStateProvider)
        {
            // Paired with the removal in OnDisable, so only an enabled controller reacts to state
            // changes.
            applicationStateProvider.Changed += HandleApplicationStateChanged;
        }
    }

    private void OnDisable()
    {
        if (applicationStateProvider)
        {
            applicationStateProvider.Changed -= HandleApplicationStateChanged;
        }

        // Disabling releases preview assets even if the panel object stays active; they come back
        // only on the next refresh.
        ReleasePreviewAssets();
    }

    private void OnDestroy()
    {
        Unbind();
        ReleasePreviewAssets();
        // Cancel runs before Dispose so a pending catalogue load or loadout update sees
        // IsCancellationRequested and takes its silent catch branch.
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Called once from Awake. Category buttons receive SelectCategory through their own Bind
    /// method.
    /// </summary>
    private void Bind()
    {
        if (openButton)
        {
            openButton.onClick.AddListener(OpenPanel);
        }

        if (dismissButton)
        {
            dismissButton.onClick.AddListener(HidePanel);
        }

        if (selectButton)
        {
            selectButton.onClick.AddListener(HandleSelectClicked);
        }

        foreach (var button in categoryButtons)
        {
            if (button)
            {
                button.Bind(SelectCategory);
            }
        }
    }

    private void Unbind()
    {
        if (openButton)
        {
            openButton.onClick.RemoveListener(OpenPanel);
        }

        if (dismissButton)
        {
            dismissButton.onClick.RemoveListener(HidePanel);
        }

        if (selectButton)
        {
            selectButton.onClick.RemoveListener(HandleSelectClicked);
        }
    }

    /// <summary>
    /// Resolves the loadout before showing the panel so the strip and the equipped markers use
    /// fresh data.
    /// </summary>
    public void OpenPanel()
    {
        currentLoadout = ResolveCurrentLoadout();
        if (panel)
        {
            panel.SetActive(true);
        }

        // Clearing the flag makes every open fetch the catalogue again rather than reuse the last
        // one.
        catalogueLoaded = false;
        RefreshPreviewStrip();
        // Reopens on the last tab the player used.
        SelectCategory(currentCategory);
    }

    public void HidePanel()
    {
        if (panel)
        {
            panel.SetActive(false);
        }

        // Hiding frees sprites and materials for the item buttons, the selected preview and the
        // strip.
        ReleasePreviewAssets();
    }

    private void SelectCategory(ShopCategory category)
    {
        if (!IsSupportedCategory(category))
        {
            // For example, an enum value missing from supportedCategories falls back to Wardens,
            // and that value is also stored as currentCategory.
            category = ShopCategory.Wardens;
        }

        currentCategory = category;

        foreach (var button in categoryButtons)
        {
            if (button)
            {
                button.SetSelected(button.Category == currentCategory);
            }
        }

        // Once loaded, switching tabs only refilters allItems, with no network call.
        if (catalogueLoaded)
        {
            ApplyCategoryItems();
            return;
        }

        // The load runs without being awaited, and its errors are handled inside. If a load is
        // already running, the call returns at once. The running load then applies whatever
        // currentCategory holds when it finishes, because ApplyCategoryItems reads the field then.
        _ = LoadCatalogueAsync(lifetimeCancellation.Token);
    }

    /// <summary>
    /// Fetches the shop catalogue and rebuilds allItems from it, falling back to the default items
    /// on any failure except this controller's own cancellation.
    /// </summary>
    private async Awaitable LoadCatalogueAsync(CancellationToken cancellationToken)
    {
        if (loading)
        {
            return;
        }

        loading = true;
        // loading is set first, so this refresh shows the loading status. Clearing the selection
        // and the buttons keeps stale items from being clicked during the fetch.
        selectedItem = null;
        RefreshSelection();
        ClearItems();

        try
        {
            // Network failures, and a missing environment provider, surface here as exceptions and
            // go to the fallback branch.
            var shopItems = await GetOrCreateContentClient().GetShopCatalogAsync(cancellationToken);
            BuildCatalogue(shopItems);
            catalogueLoaded = true;
            ApplyCategoryItems();
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // On failure the panel still lists the six default items, so a loadout can be chosen
            // offline.
            Debug.LogWarning(ex.Message, this);
            BuildDefaultCatalogue();
            catalogueLoaded = true;
            ApplyCategoryItems();
        }
        finally
        {
            // Runs after success, failure and cancellation alike, so the status text always moves
            // past "Loading".
            loading = false;
            RefreshSelection();
        }
    }

    /// <summary>
    /// Starts from the built-in defaults, then adds owned shop entries for the supported
    /// categories.
    /// </summary>
    private void BuildCatalogue(IReadOnlyList<AccountShopCatalogItem> shopItems)
    {
        allItems.Clear();
        AddDefaultItems();

        foreach (var item in shopItems)
        {
            // Drops categories that are neither a tab nor WardenSkins.
            if (!IsSupportedLoadoutItem(item.Category))
            {
                continue;
            }

            // AddDefaultItems already supplies the base warden, so the shop's own copies would
            // appear twice.
            if (IsRedundantBaseWardenEntry(item))
            {
                continue;
            }

            var loadoutItem = CreateLoadoutItem(item);
            // Only owned entries are kept, so the list shows only what can be equipped.
            if (loadoutItem.Owned)
            {
                allItems.Add(loadoutItem);
            }
        }

        SortItems(allItems);
    }

    /// <summary>
    /// Fallback used when the catalogue fetch fails: the defaults only.
    /// </summary>
    private void BuildDefaultCatalogue()
    {
        allItems.Clear();
        AddDefaultItems();
        SortItems(allItems);
    }

    /// <summary>
    /// Refills currentItems from allItems for the current tab, then rebinds the buttons.
    /// </summary>
    private void ApplyCategoryItems()
    {
        currentItems.Clear();

        foreach (var item in allItems)
        {
            if (IsVisibleInCurrentCategory(item))
            {
                currentItems.Add(item);
            }
        }

        SortItems(currentItems);
        ApplyItems();
    }

    /// <summary>
    /// Binds currentItems onto pool slots by index, clears the leftover slots and selects the first
    /// item.
    /// </summary>
    private void ApplyItems()
    {
        // Releases the previous bindings and the preview scope before rebinding, so old assets are
        // not held alongside the new ones.
        ReleasePreviewAssets();

        var index = 0;
        foreach (var item in currentItems)
        {
            // Grows the pool as needed; for example, 5 items with 3 pooled buttons clones the
            // template twice.
            var button = GetOrCreateItemButton(index);
            // The warden id lets warden skins and base items preview against a warden, falling
            // back to the equipped one.
            button.Bind(item, SelectItem, false, ResolveItemWardenId(item), VisualAssetScope.LoadoutPreviews);
            index++;
        }

        // Slots beyond the item count are cleared but kept for later tabs.
        for (; index < itemButtonPool.Count; index++)
        {
            var button = itemButtonPool[index];
            if (button)
            {
                button.Clear();
            }
        }

        // The first item is selected automatically. An empty tab leaves nothing selected, and the
        // detail pane then shows the category name.
        selectedItem = currentItems.Count > 0 ? currentItems[0] : null;
        RefreshSelection();
    }

    private void ClearItems()
    {
        foreach (var button in itemButtonPool)
        {
            if (button)
            {
                button.Clear();
            }
        }
    }

    /// <summary>
    /// Callback from the item buttons; it only changes the highlight, not the loadout.
    /// </summary>
    private void SelectItem(ShopCatalogItem item)
    {
        selectedItem = item;
        RefreshSelection();
    }

    /// <summary>
    /// Declared async void because it is a button listener; every awaited call sits inside the try
    /// block.
    /// </summary>
    private async void HandleSelectClicked()
    {
        // Guards against clicks that arrive after the state changed, and refreshes to resync the
        // button.
        if (!CanSelectCurrentItem())
        {
            RefreshSelection();
            return;
        }

        // One timestamp is shared by every With… call in ApplySelectedItem.
        var updatedAt = DateTimeOffset.UtcNow;
        // The loadout is applied, saved to prefs and announced before any network call, so the
        // selection holds offline.
        currentLoadout = ApplySelectedItem(currentLoadout, selectedItem, updatedAt);
        PlayerLoadoutPrefs.Save(currentLoadout);
        LoadoutChanged?.Invoke(currentLoadout);
        RefreshPreviewStrip();
        RefreshSelection();

        // Without a non-blank access token, the local save is the whole result.
        if (!HasActiveSession())
        {
            return;
        }

        saving = true;
        RefreshSelection();

        try
        {
            // The server's returned loadout replaces the local one and is saved and announced
            // again.
            currentLoadout = await GetOrCreateContentClient().UpdateLoadoutAsync(
                applicationStateProvider.Session,
                currentLoadout,
                lifetimeCancellation.Token);
            PlayerLoadoutPrefs.Save(currentLoadout);
            LoadoutChanged?.Invoke(currentLoadout);
            RefreshPreviewStrip();
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The locally saved selection is kept when the online update fails; currentLoadout is
            // not rolled back.
            Debug.LogWarning(ex.Message, this);
            if (selectedStatusText)
            {
                selectedStatusText.text = "Saved locally. Online sync failed.";
            }
        }
        finally
        {
            // Re-enables selection and recomputes the status once the update finishes or fails.
            saving = false;
            RefreshSelection();
        }
    }

    /// <summary>
    /// Redraws the detail pane, the select button, the item highlights and the strip from the
    /// current fields. It has no state of its own.
    /// </summary>
    private void RefreshSelection()
    {
        if (selectedNameText)
        {
            // With no item selected, the title falls back to the current category's display name.
            selectedNameText.text = selectedItem == null
                ? ShopCategoryBundles.Get(currentCategory).DisplayName
                : selectedItem.DisplayName;
        }

        if (selectedDescriptionText)
        {
            selectedDescriptionText.text = selectedItem == null ? string.Empty : selectedItem.Description;
        }

        // Cooldown and flavour text apply only to wardens; for other items they are empty, which
        // hides those labels.
        var isWarden = selectedItem != null && selectedItem.ItemType == AccountEntitlementItemType.Warden;
        SetOptionalSelectionText(selectedCooldownText, isWarden ? selectedItem.CooldownText : string.Empty);
        SetOptionalSelectionText(selectedFlavourText, isWarden ? selectedItem.FlavourText : string.Empty);

        if (selectedStatusText)
        {
            selectedStatusText.text = ResolveSelectionStatus();
        }

        if (selectButtonText)
        {
            selectButtonText.text = ResolveSelectButtonText();
        }

        if (selectButton)
        {
            // The button is only clickable for an owned, not yet equipped item while no save is
            // running.
            selectButton.interactable = CanSelectCurrentItem();
        }

        RefreshSelectedPreview();
        RefreshItemSelection();
        RefreshPreviewStrip();
    }

    /// <summary>
    /// Clears first, so a null selection leaves the preview blank rather than showing the previous
    /// item.
    /// </summary>
    private void RefreshSelectedPreview()
    {
        if (!selectedPreviewImage)
        {
            return;
        }

        ItemVisualPreviewBinder.Clear(selectedPreviewImage, selectedPreviewSpriteBinder, selectedPreviewMaterialBinder);
        if (selectedItem == null)
        {
            return;
        }

        ItemVisualPreviewBinder.Apply(
            selectedPreviewImage,
            selectedPreviewSpriteBinder,
            selectedPreviewMaterialBinder,
            selectedItem.ItemType,
            selectedItem.VisualItemId,
            ResolveItemWardenId(selectedItem),
            VisualAssetScope.LoadoutPreviews);
    }

    private void RefreshItemSelection()
    {
        foreach (var button in itemButtonPool)
        {
            if (button)
            {
                // The first flag marks the highlighted item and the second marks the equipped one;
                // these are separate states.
                button.SetLoadoutState(button.CurrentItem == selectedItem, IsSelectedLoadoutItem(button.CurrentItem));
            }
        }
    }

    /// <summary>
    /// Checked in priority order: loading, saving, no selection, equipped, locked, then ready
    /// online or ready offline.
    /// </summary>
    private string ResolveSelectionStatus()
    {
        if (loading)
        {
            return "Loading loadout options...";
        }

        if (saving)
        {
            return "Saving loadout...";
        }

        if (selectedItem == null)
        {
            return "Select a loadout item.";
        }

        if (IsSelectedLoadoutItem(selectedItem))
        {
            return "Equipped";
        }

        if (!selectedItem.Owned)
        {
            return "Locked";
        }

        return HasActiveSession() ? "Ready to select." : "Ready to select offline.";
    }

    private string ResolveSelectButtonText()
    {
        if (selectedItem == null || !IsSelectedLoadoutItem(selectedItem))
        {
            return "Select";
        }

        return "Equipped";
    }

    /// <summary>
    /// Takes the account's loadout, or null, and asks PlayerLoadoutPrefs for the most recent
    /// loadout. If there is none, it builds a default for the account's player id, or for an empty
    /// id when there is no account or player.
    /// </summary>
    private AccountLoadout ResolveCurrentLoadout()
    {
        AccountLoadout accountLoadout = null;
        if (applicationStateProvider && applicationStateProvider.Account != null)
        {
            accountLoadout = applicationStateProvider.Account.Loadout;
        }

        var preferredLoadout = PlayerLoadoutPrefs.ResolveMostRecent(accountLoadout);
        if (preferredLoadout != null)
        {
            return preferredLoadout;
        }

        var playerId = string.Empty;
        if (applicationStateProvider
            && applicationStateProvider.Account != null
            && applicationStateProvider.Account.Player != null)
        {
            playerId = applicationStateProvider.Account.Player.PlayerId;
        }

        return PlayerLoadoutPrefs.CreateDefault(playerId);
    }

    /// <summary>
    /// One default item per tab: "equalizer" for the warden and "default" for each skin. IsOwned
    /// treats both ids as always owned.
    /// </summary>
    private void AddDefaultItems()
    {
        allItems.Add(CreateDefaultItem(ShopCategory.Wardens, AccountEntitlementItemType.Warden, "equalizer"));
        allItems.Add(CreateDefaultItem(ShopCategory.BreakerSkins, AccountEntitlementItemType.BreakerSkin, "default"));
        allItems.Add(CreateDefaultItem(ShopCategory.BrickSkins, AccountEntitlementItemType.BrickSkin, "default"));
        allItems.Add(CreateDefaultItem(ShopCategory.Walls, AccountEntitlementItemType.WallSkin, "default"));
        allItems.Add(CreateDefaultItem(ShopCategory.Fallout, AccountEntitlementItemType.FalloutSkin, "default"));
        allItems.Add(CreateDefaultItem(ShopCategory.Field, AccountEntitlementItemType.FieldSkin, "default"));
    }

    /// <summary>
    /// The arguments follow the same positions as CreateLoadoutItem: the item id doubles as the
    /// sort group, sort order is 0, the item is owned and not on sale, and the visual and warden
    /// ids are null.
    /// </summary>
    private ShopCatalogItem CreateDefaultItem(ShopCategory category, AccountEntitlementItemType itemType, string itemId)
    {
        // Wardens hit the default branch, which gives them an empty name and description here.
        ResolveDefaultPresentation(itemType, out var displayName, out var description);

        return GetOrCreatePresentationResolver().CreateCatalogItem(
            category,
            itemType,
            itemId,
            itemId,
            0,
            displayName,
            description,
            string.Empty,
            0,
            true,
            false,
            false,
            null,
            null,
            null);
    }

    private ShopCatalogItem CreateLoadoutItem(AccountShopCatalogItem item)
    {
        // An entry counts as owned if the shop marks it owned by default or if every item it
        // grants is owned.
        var owned = item.DefaultOwned || OwnsAllGrants(item);

        return GetOrCreatePresentationResolver().CreateCatalogItem(
            item.Category,
            item.ItemType,
            item.ItemId,
            item.SortGroupId,
            item.SortOrder,
            item.DisplayName,
            item.Description,
            string.Empty,
            0,
            owned,
            false,
            item.OnSale,
            null,
            item.VisualItemId,
            item.WardenId);
    }

    /// <summary>
    /// Treats an entry as a bundle: every grant must be an entitlement. For example, two grants
    /// with one entitlement missing give false. With no grants, the entry's own type and id are
    /// checked.
    /// </summary>
    private bool OwnsAllGrants(AccountShopCatalogItem item)
    {
        if (item.Grants == null || item.Grants.Count == 0)
        {
            return IsOwned(item.ItemType, item.ItemId);
        }

        foreach (var grant in item.Grants)
        {
            if (!IsOwned(grant.ItemType, grant.ItemId))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The ids "default" and "equalizer" are owned regardless of type. Any other id needs an
    /// entitlement with the same type and an ordinally equal id. A missing provider, account or
    /// entitlement list gives false.
    /// </summary>
    private bool IsOwned(AccountEntitlementItemType itemType, string itemId)
    {
        if (itemId == "default" || itemId == "equalizer")
        {
            return true;
        }

        if (!applicationStateProvider)
        {
            return false;
        }

        var account = applicationStateProvider.Account;
        if (account == null || account.Entitlements == null)
        {
            return false;
        }

        foreach (var entitlement in account.Entitlements)
        {
            if (entitlement.ItemType == itemType && string.Equals(entitlement.ItemId, itemId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private bool CanSelectCurrentItem()
    {
        return selectedItem != null && selectedItem.Owned && !IsSelectedLoadoutItem(selectedItem) && !saving;
    }

    /// <summary>
    /// A warden counts as equipped only while its skin is "default". A warden skin counts only when
    /// the skin is not "default", its WardenId matches the loadout's warden and its VisualItemId
    /// matches the skin. For example, with warden "equalizer" and skin "s1", the base warden shows
    /// as unequipped and the "s1" skin shows as equipped.
    /// </summary>
    private bool IsSelectedLoadoutItem(ShopCatalogItem item)
    {
        if (item == null || currentLoadout == null)
        {
            return false;
        }

        return item.ItemType switch
        {
            AccountEntitlementItemType.Warden =>
                string.Equals(item.VisualItemId, currentLoadout.WardenId, StringComparison.Ordinal)
                && string.Equals(currentLoadout.WardenSkinId, "default", StringComparison.Ordinal),
            AccountEntitlementItemType.WardenSkin =>
                !string.Equals(currentLoadout.WardenSkinId, "default", StringComparison.Ordinal)
                && string.Equals(item.WardenId, currentLoadout.WardenId, StringComparison.Ordinal)
                && string.Equals(item.VisualItemId, currentLoadout.WardenSkinId, StringComparison.Ordinal),
            AccountEntitlementItemType.BreakerSkin =>
                string.Equals(item.VisualItemId, currentLoadout.BreakerSkinId, StringComparison.Ordinal),
            AccountEntitlementItemType.BrickSkin =>
                string.Equals(item.VisualItemId, currentLoadout.BrickSkinId, StringComparison.Ordinal),
            AccountEntitlementItemType.WallSkin =>
                string.Equals(item.VisualItemId, currentLoadout.WallSkinId, StringComparison.Ordinal),
            AccountEntitlementItemType.FalloutSkin =>
                string.Equals(item.VisualItemId, currentLoadout.FalloutSkinId, StringComparison.Ordinal),
            AccountEntitlementItemType.FieldSkin =>
                string.Equals(item.VisualItemId, currentLoadout.FieldSkinId, StringComparison.Ordinal),
            _ => false
        };
    }

    /// <summary>
    /// Returns the result of the matching With… calls. A null loadout is first replaced by a
    /// default with a null player id. Unknown item types return the loadout as it was.
    /// </summary>
    private static AccountLoadout ApplySelectedItem(
        AccountLoadout loadout,
        ShopCatalogItem item,
        DateTimeOffset updatedAtUtc)
    {
        if (loadout == null)
        {
            loadout = PlayerLoadoutPrefs.CreateDefault(null);
        }

        return item.ItemType switch
        {
            AccountEntitlementItemType.Warden => loadout.WithWardenId(item.VisualItemId, updatedAtUtc).WithWardenSkinId("default", updatedAtUtc),
            AccountEntitlementItemType.WardenSkin => ApplyWardenSkin(loadout, item, updatedAtUtc),
            AccountEntitlementItemType.BreakerSkin => loadout.WithBreakerSkinId(item.VisualItemId, updatedAtUtc),
            AccountEntitlementItemType.BrickSkin => loadout.WithBrickSkinId(item.VisualItemId, updatedAtUtc),
            AccountEntitlementItemType.WallSkin => loadout.WithWallSkinId(item.VisualItemId, updatedAtUtc),
            AccountEntitlementItemType.FalloutSkin => loadout.WithFalloutSkinId(item.VisualItemId, updatedAtUtc),
            AccountEntitlementItemType.FieldSkin => loadout.WithFieldSkinId(item.VisualItemId, updatedAtUtc),
            _ => loadout
        };
    }

    /// <summary>
    /// A skin also sets its own warden, so choosing a skin for another warden switches both fields.
    /// </summary>
    private static AccountLoadout ApplyWardenSkin(
        AccountLoadout loadout,
        ShopCatalogItem item,
        DateTimeOffset updatedAtUtc)
    {
        return loadout
            .WithWardenId(item.WardenId, updatedAtUtc)
            .WithWardenSkinId(item.VisualItemId, updatedAtUtc);
    }

    /// <summary>
    /// Linear scan over the six tabs.
    /// </summary>
    private static bool IsSupportedCategory(ShopCategory category)
    {
        foreach (var supported in supportedCategories)
        {
            if (supported == category)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// WardenSkins items pass this filter even though WardenSkins is not a tab.
    /// </summary>
    private static bool IsSupportedLoadoutItem(ShopCategory category)
    {
        return category == ShopCategory.WardenSkins || IsSupportedCategory(category);
    }

    private bool IsVisibleInCurrentCategory(ShopCatalogItem item)
    {
        // The Wardens tab lists base wardens and warden skins together; every other tab matches
        // its category exactly.
        return currentCategory == ShopCategory.Wardens
            ? item.Category is ShopCategory.Wardens or ShopCategory.WardenSkins
            : item.Category == currentCategory;
    }

    /// <summary>
    /// Matches the shop's default-owned "equalizer" warden and any warden skin whose visual id is
    /// "default", both of which duplicate the built-in base warden.
    /// </summary>
    private static bool IsRedundantBaseWardenEntry(AccountShopCatalogItem item)
    {
        if (item.ItemType == AccountEntitlementItemType.Warden
            && item.DefaultOwned
            && string.Equals(item.ItemId, "equalizer", StringComparison.Ordinal))
        {
            return true;
        }

        return item.ItemType == AccountEntitlementItemType.WardenSkin
            && string.Equals(item.VisualItemId, "default", StringComparison.Ordinal);
    }

    /// <summary>
    /// Uses the item's own warden if set, otherwise the equipped warden, or "equalizer" when no
    /// loadout is loaded yet.
    /// </summary>
    private string ResolveItemWardenId(ShopCatalogItem item)
    {
        if (item != null && !string.IsNullOrWhiteSpace(item.WardenId))
        {
            return item.WardenId;
        }

        return currentLoadout == null ? "equalizer" : currentLoadout.WardenId;
    }

    /// <summary>
    /// Fixed name and description for each default skin type; any other type gets empty strings.
    /// </summary>
    private static void ResolveDefaultPresentation(
        AccountEntitlementItemType itemType,
        out string displayName,
        out string description)
    {
        switch (itemType)
        {
            case AccountEntitlementItemType.BreakerSkin:
                displayName = "Baseline";
                description = "The original troublemaker. Point it at something expensive.";
                break;
            case AccountEntitlementItemType.BrickSkin:
                displayName = "Foundation";
                description = "The first thing you build and the first thing they break.";
                break;
            case AccountEntitlementItemType.WallSkin:
                displayName = "Hardline";
                description = "Keeps the Breaker in play and your excuses out.";
                break;
            case AccountEntitlementItemType.FieldSkin:
                displayName = "Home Ground";
                description = "Every rivalry has to start somewhere.";
                break;
            case AccountEntitlementItemType.FalloutSkin:
                displayName = "Clean Exit";
                description = "Miss the save and leave with a little dignity.";
                break;
            default:
                displayName = string.Empty;
                description = string.Empty;
                break;
        }
    }

    /// <summary>
    /// Prepare takes the binders by ref so it can fill or replace the stored fields for each strip
    /// layer.
    /// </summary>
    private void PreparePreviewStrip()
    {
        LoadoutPreviewLayerUtility.Prepare(wardenPreviewImage, ref wardenPreviewSpriteBinder, ref wardenPreviewMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(breakerPreviewImage, ref breakerPreviewSpriteBinder, ref breakerPreviewMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(brickPreviewImage, ref brickPreviewSpriteBinder, ref brickPreviewMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(fieldPreviewImage, ref fieldPreviewSpriteBinder, ref fieldPreviewMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(wallPreviewImage, ref wallPreviewSpriteBinder, ref wallPreviewMaterialBinder);
        LoadoutPreviewLayerUtility.Prepare(falloutPreviewImage, ref falloutPreviewSpriteBinder, ref falloutPreviewMaterialBinder);
    }

    /// <summary>
    /// Resolves a loadout lazily when none is set. The warden layer gets both warden id and skin
    /// id; each other layer gets its skin id and no warden id.
    /// </summary>
    private void RefreshPreviewStrip()
    {
        if (currentLoadout == null)
        {
            currentLoadout = ResolveCurrentLoadout();
        }

        ItemVisualPreviewBinder.ApplyWarden(
            wardenPreviewImage,
            wardenPreviewSpriteBinder,
            wardenPreviewMaterialBinder,
            currentLoadout.WardenId,
            currentLoadout.WardenSkinId,
            VisualAssetScope.LoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            breakerPreviewImage,
            breakerPreviewSpriteBinder,
            breakerPreviewMaterialBinder,
            AccountEntitlementItemType.BreakerSkin,
            currentLoadout.BreakerSkinId,
            null,
            VisualAssetScope.LoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            brickPreviewImage,
            brickPreviewSpriteBinder,
            brickPreviewMaterialBinder,
            AccountEntitlementItemType.BrickSkin,
            currentLoadout.BrickSkinId,
            null,
            VisualAssetScope.LoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            fieldPreviewImage,
            fieldPreviewSpriteBinder,
            fieldPreviewMaterialBinder,
            AccountEntitlementItemType.FieldSkin,
            currentLoadout.FieldSkinId,
            null,
            VisualAssetScope.LoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            wallPreviewImage,
            wallPreviewSpriteBinder,
            wallPreviewMaterialBinder,
            AccountEntitlementItemType.WallSkin,
            currentLoadout.WallSkinId,
            null,
            VisualAssetScope.LoadoutPreviews);
        ItemVisualPreviewBinder.Apply(
            falloutPreviewImage,
            falloutPreviewSpriteBinder,
            falloutPreviewMaterialBinder,
            AccountEntitlementItemType.FalloutSkin,
            currentLoadout.FalloutSkinId,
            null,
            VisualAssetScope.LoadoutPreviews);
    }

    /// <summary>
    /// Clears every binding, then releases the whole LoadoutPreviews scope that the item buttons
    /// and previews load into.
    /// </summary>
    private void ReleasePreviewAssets()
    {
        ClearItems();
        ItemVisualPreviewBinder.Clear(selectedPreviewImage, selectedPreviewSpriteBinder, selectedPreviewMaterialBinder);
        ItemVisualPreviewBinder.Clear(wardenPreviewImage, wardenPreviewSpriteBinder, wardenPreviewMaterialBinder);
        ItemVisualPreviewBinder.Clear(breakerPreviewImage, breakerPreviewSpriteBinder, breakerPreviewMaterialBinder);
        ItemVisualPreviewBinder.Clear(brickPreviewImage, brickPreviewSpriteBinder, brickPreviewMaterialBinder);
        ItemVisualPreviewBinder.Clear(fieldPreviewImage, fieldPreviewSpriteBinder, fieldPreviewMaterialBinder);
        ItemVisualPreviewBinder.Clear(wallPreviewImage, wallPreviewSpriteBinder, wallPreviewMaterialBinder);
        ItemVisualPreviewBinder.Clear(falloutPreviewImage, falloutPreviewSpriteBinder, falloutPreviewMaterialBinder);
        VisualAssetService.ReleaseScope(VisualAssetScope.LoadoutPreviews);
    }

    /// <summary>
    /// Gathers the pre-placed buttons and the template without duplicates. When no template is set,
    /// the first pooled button becomes the template, and the content root falls back to the
    /// template's parent.
    /// </summary>
    private void InitializeItemButtonPool()
    {
        itemButtonPool.Clear();
        foreach (var itemButton in itemButtons)
        {
            AddItemButtonToPool(itemButton);
        }

        AddItemButtonToPool(itemButtonTemplate);
        if (!itemButtonTemplate && itemButtonPool.Count > 0)
        {
            itemButtonTemplate = itemButtonPool[0];
        }

        if (!itemContentRoot && itemButtonTemplate)
        {
            itemContentRoot = itemButtonTemplate.transform.parent;
        }

        ClearItems();
    }

    private void AddItemButtonToPool(ShopItemButton itemButton)
    {
        if (!itemButton || itemButtonPool.Contains(itemButton))
        {
            return;
        }

        itemButtonPool.Add(itemButton);
    }

    /// <summary>
    /// The loop adds clones until the index exists, so a gap of several slots is filled in one
    /// call. Clone names are 1-based, as in "Loadout Item 4" for the fourth slot.
    /// </summary>
    private ShopItemButton GetOrCreateItemButton(int index)
    {
        while (index >= itemButtonPool.Count)
        {
            if (!itemButtonTemplate || !itemContentRoot)
            {
                // Thrown only when more items must be shown than the pool holds and no clone
                // source is available.
                throw new InvalidOperationException("Loadout item template and content root must be assigned.");
            }

            var itemButton = Instantiate(itemButtonTemplate, itemContentRoot);
            itemButton.name = $"Loadout Item {itemButtonPool.Count + 1}";
            itemButtonPool.Add(itemButton);
        }

        return itemButtonPool[index];
    }

    /// <summary>
    /// A session counts as active only when it has a non-blank access token.
    /// </summary>
    private bool HasActiveSession()
    {
        return applicationStateProvider
            && applicationStateProvider.Session != null
            && !string.IsNullOrWhiteSpace(applicationStateProvider.Session.AccessToken);
    }

    /// <summary>
    /// Throws when no environment provider is assigned; both callers make the call inside a try
    /// block that logs the error.
    /// </summary>
    private IAccountContentClient GetOrCreateContentClient()
    {
        if (contentClient != null)
        {
            return contentClient;
        }

        if (!environmentProvider)
        {
            throw new InvalidOperationException("App environment provider has not been assigned.");
        }

        // Created lazily and cached, so the environment provider is only required once the network
        // is first used.
        contentClient = new AccountContentClient(
            environmentProvider.Config.ApiBaseUrl,
            new UnityWebRequestJsonHttpClient(),
            AccountWire.DefaultTimeoutSeconds);
        return contentClient;
    }

    private ItemPresentationResolver GetOrCreatePresentationResolver()
    {
        // Created on first use, which is the first catalog item built.
        if (presentationResolver == null)
        {
            presentationResolver = new ItemPresentationResolver(itemPresentationCatalog);
        }

        return presentationResolver;
    }

    /// <summary>
    /// The snapshot is ignored, and loadout and ownership are re-read from the provider. A visible
    /// panel reloads the catalogue; a hidden one only redraws, which also refreshes the strip.
    /// </summary>
    private void HandleApplicationStateChanged(ApplicationStateSnapshot snapshot)
    {
        currentLoadout = ResolveCurrentLoadout();
        catalogueLoaded = false;

        if (panel && panel.activeSelf)
        {
            SelectCategory(currentCategory);
        }
        else
        {
            RefreshSelection();
        }
    }

    private static void SortItems(List<ShopCatalogItem> items)
    {
        ShopCatalogItemSorting.Sort(items);
    }

    /// <summary>
    /// Hides the label when the value is null or blank, and writes an empty string for null.
    /// </summary>
    private static void SetOptionalSelectionText(TMP_Text text, string value)
    {
        if (!text)
        {
            return;
        }

        text.text = value ?? string.Empty;
        text.gameObject.SetActive(!string.IsNullOrWhiteSpace(value));
    }
}
