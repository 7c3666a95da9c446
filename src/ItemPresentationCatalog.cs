/*
 * Holds authored display copy for items the server defines, keyed by item type together with item
 * id. A dictionary built from the serialized entries serves the lookups. It is filled in OnEnable
 * and refilled on demand if a lookup finds it empty while entries exist. ItemPresentationResolver
 * reads this catalog to lay authored names, descriptions, cooldown and flavour text over values
 * from the API.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Authors user-facing copy for server-defined item ids.
/// The API remains the authority for ids, pricing, purchase state, and entitlements.
/// </summary>
[CreateAssetMenu(fileName = "Item Presentation Catalog", menuName = "Item Presentation Catalog")]
public sealed class ItemPresentationCatalog : ScriptableObject
{
    [SerializeField] private ItemPresentationDefinition[] entries = Array.Empty<ItemPresentationDefinition>();

    /// <summary>
    /// Keyed on the type and id pair, so the same id can carry different copy for different item
    /// types.
    /// </summary>
    private readonly Dictionary<ItemPresentationKey, ItemPresentationDefinition> definitionsByKey = new();

    private void OnEnable()
    {
        RebuildLookup(logDuplicates: true);
    }

    public bool TryGet(AccountEntitlementItemType itemType, string itemId, out ItemPresentationDefinition definition)
    {
        // Rebuilds on demand when a lookup finds the dictionary empty while entries exist.
        // Duplicates go unreported on this path.
        if (definitionsByKey.Count == 0 && entries.Length > 0)
        {
            RebuildLookup(logDuplicates: false);
        }

        return definitionsByKey.TryGetValue(new ItemPresentationKey(itemType, itemId), out definition);
    }

    private void RebuildLookup(bool logDuplicates)
    {
        definitionsByKey.Clear();
        foreach (ItemPresentationDefinition definition in entries)
        {
            if (definition == null || !definition.IsValid)
            {
                continue;
            }

            var key = new ItemPresentationKey(definition.ItemType, definition.ItemId);
            // TryAdd keeps the first valid entry for each key. Later duplicates are dropped, and
            // they are reported only during the build started from OnEnable.
            if (!definitionsByKey.TryAdd(key, definition) && logDuplicates)
            {
                Debug.LogError($"Duplicate item presentation entry for {key}.", this);
            }
        }
    }
}

[Serializable]
public sealed class ItemPresentationDefinition
{
    [SerializeField] private AccountEntitlementItemType itemType;
    [SerializeField] private string itemId;
    [SerializeField] private string displayName;
    [SerializeField, TextArea] private string description;
    [SerializeField] private string cooldownText;
    [SerializeField, TextArea] private string flavourText;

    public AccountEntitlementItemType ItemType => itemType;
    public string ItemId => itemId;
    public string DisplayName => displayName;
    public string Description => description;
    public string CooldownText => cooldownText;
    public string FlavourText => flavourText;
    /// <summary>
    /// Only the id is required. Name and text fields may be blank, and the resolver then falls back
    /// to API values or empty strings for them.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(itemId);

    public ItemPresentationDefinition(
        AccountEntitlementItemType itemType,
        string itemId,
        string displayName,
        string description,
        string cooldownText,
        string flavourText)
    {
        this.itemType = itemType;
        this.itemId = itemId;
        this.displayName = displayName;
        this.description = description;
        this.cooldownText = cooldownText;
        this.flavourText = flavourText;
    }
}
