/*
 * Shows currency icons and balances in the UI. A catalog asset maps currency ids to sprites
 * through a case-sensitive dictionary built from its serialized entries. Each amount view asks
 * that catalog for its own currency's icon and writes its amount as a formatted number. A strip
 * view listens to the application state provider and builds a balance map from the account's
 * wallets on enable and on every change. It then pushes its catalog, the matching balance and
 * visibility into each of its amount views.
 */
using System;
using System.Collections.Generic;
using IxleTor.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[CreateAssetMenu(fileName = "Currency Icon Catalog", menuName = "Currency Icon Catalog")]
public sealed class CurrencyIconCatalog : ScriptableObject
{
    [SerializeField] private CurrencyIconDefinition[] entries = Array.Empty<CurrencyIconDefinition>();

    /// <summary>
    /// Filled from entries in OnEnable. Ordinal comparison means ids that differ only in letter
    /// case are separate keys.
    /// </summary>
    private readonly Dictionary<string, Sprite> spritesByCurrencyId = new(StringComparer.Ordinal);

    private void OnEnable()
    {
        RebuildLookup(logDuplicates: true);
    }

    public bool TryGetSprite(string currencyId, out Sprite sprite)
    {
        // Rebuilds on demand whenever the lookup is found empty while entries exist. Duplicates
        // are not logged on this path.
        if (spritesByCurrencyId.Count == 0 && entries.Length > 0)
        {
            RebuildLookup(logDuplicates: false);
        }

        // Blank ids are rejected before the dictionary lookup, which would throw on a null key.
        if (string.IsNullOrWhiteSpace(currencyId))
        {
            sprite = null;
            return false;
        }

        return spritesByCurrencyId.TryGetValue(currencyId, out sprite);
    }

    public bool TryApply(Image image, string currencyId)
    {
        if (!image || !TryGetSprite(currencyId, out Sprite sprite))
        {
            return false;
        }

        image.sprite = sprite;
        // Colour is reset to white so the sprite shows untinted, even if the image was tinted
        // before.
        image.color = Color.white;
        image.enabled = true;
        return true;
    }

    private void RebuildLookup(bool logDuplicates)
    {
        spritesByCurrencyId.Clear();
        foreach (CurrencyIconDefinition entry in entries)
        {
            if (entry == null || !entry.IsValid)
            {
                continue;
            }

            // The first valid entry for an id wins. Later ones are skipped and are reported only
            // when logging is on.
            if (spritesByCurrencyId.ContainsKey(entry.CurrencyId))
            {
                if (logDuplicates)
                {
                    Debug.LogError($"Duplicate currency icon entry for {entry.CurrencyId}.", this);
                }

                continue;
            }

            spritesByCurrencyId.Add(entry.CurrencyId, entry.Sprite);
        }
    }
}

[Serializable]
public sealed class CurrencyIconDefinition
{
    [SerializeField] private string currencyId;
    [SerializeField] private Sprite sprite;

    public CurrencyIconDefinition()
    {
    }

    public CurrencyIconDefinition(string currencyId, Sprite sprite)
    {
        this.currencyId = currencyId;
        this.sprite = sprite;
    }

    public string CurrencyId => currencyId;
    public Sprite Sprite => sprite;
    /// <summary>
    /// An entry counts only if it has a non-blank id and an assigned sprite. Unity's object truth
    /// test also rejects a destroyed sprite.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(currencyId) && sprite;
}

[DisallowMultipleComponent]
public sealed class CurrencyAmountView : MonoBehaviour
{
    [SerializeField] private string currencyId;
    [SerializeField] private Image currencyIconImage;
    [SerializeField] private TMP_Text amountText;
    [SerializeField] private CurrencyIconCatalog currencyIconCatalog;

    public string CurrencyId => currencyId;

    public void SetAmount(int amount)
    {
        if (amountText)
        {
            // N0 formats in the current culture with group separators and no decimals; for
            // example, 12345 becomes "12,345" under an English culture.
            amountText.text = amount.ToString("N0");
        }
    }

    public void SetCurrencyIconCatalog(CurrencyIconCatalog catalog)
    {
        currencyIconCatalog = catalog;
        // The icon is reapplied at once, so a swapped catalog takes effect without waiting for the
        // next visibility change.
        ApplyCurrencyIcon();
    }

    public void SetVisible(bool visible)
    {
        gameObject.SetActive(visible);
        if (currencyIconImage)
        {
            currencyIconImage.enabled = visible;
            // The icon is refreshed only when shown. ApplyCurrencyIcon may disable the image again
            // if the catalog has no sprite for this id.
            if (visible)
            {
                ApplyCurrencyIcon();
            }
        }
    }

    private void ApplyCurrencyIcon()
    {
        if (!currencyIconImage)
        {
            return;
        }

        // With no catalog, the image keeps whatever sprite it already has and is only reset to
        // white.
        if (!currencyIconCatalog)
        {
            currencyIconImage.color = Color.white;
            return;
        }

        if (currencyIconCatalog.TryApply(currencyIconImage, currencyId))
        {
            return;
        }

        // A catalog that lacks this id hides the icon rather than leaving an old sprite visible.
        currencyIconImage.enabled = false;
    }
}

[DisallowMultipleComponent]
public sealed class CurrencyStripView : MonoBehaviour
{
    [SerializeField] private ApplicationStateProvider applicationStateProvider;
    [SerializeField] private CurrencyAmountView[] currencyViews = Array.Empty<CurrencyAmountView>();
    [SerializeField] private CurrencyIconCatalog currencyIconCatalog;

    private void OnEnable()
    {
        if (applicationStateProvider)
        {
            applicationStateProvider.Changed += HandleApplicationStateChanged;
        }

        Refresh();
    }

    private void OnDisable()
    {
        if (applicationStateProvider)
        {
            applicationStateProvider.Changed -= HandleApplicationStateChanged;
        }
    }

    public void Refresh()
    {
        Dictionary<string, int> balances = BuildBalanceMap();
        foreach (CurrencyAmountView view in currencyViews)
        {
            if (!view)
            {
                continue;
            }

            // The strip's catalog replaces each view's own, even when the strip's field is
            // unassigned.
            view.SetCurrencyIconCatalog(currencyIconCatalog);
            // A currency with no wallet leaves amount at its default of zero, so the view shows 0
            // rather than hiding.
            balances.TryGetValue(view.CurrencyId, out int amount);
            view.SetAmount(amount);
            view.SetVisible(true);
        }
    }

    private Dictionary<string, int> BuildBalanceMap()
    {
        var balances = new Dictionary<string, int>(StringComparer.Ordinal);
        AccountBootstrapResult account = applicationStateProvider ? applicationStateProvider.Account : null;
        // A missing provider, account or wallet list all give an empty map, so every view then
        // shows zero.
        if (account?.Wallets == null)
        {
            return balances;
        }

        foreach (AccountWalletBalance wallet in account.Wallets)
        {
            // Indexer assignment lets a later wallet with the same id overwrite an earlier one
            // instead of throwing.
            balances[wallet.CurrencyId] = wallet.Balance;
        }

        return balances;
    }

    private void HandleApplicationStateChanged(ApplicationStateSnapshot _)
    {
        Refresh();
    }
}
