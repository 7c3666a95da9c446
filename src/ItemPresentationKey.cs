/*
 * Immutable key pairing an entitlement item type with an id, equal by type plus ordinal id, suited
 * for dictionaries and sets.
 */
using System;

public readonly struct ItemPresentationKey : IEquatable<ItemPresentationKey>
{
    public ItemPresentationKey(AccountEntitlementItemType itemType, string itemId)
    {
        ItemType = itemType;
        // A null id is stored as empty, so null and "" produce equal keys.
        ItemId = itemId ?? string.Empty;
    }

    public AccountEntitlementItemType ItemType { get; }
    public string ItemId { get; }

    public bool Equals(ItemPresentationKey other)
    {
        return ItemType == other.ItemType && string.Equals(ItemId, other.ItemId, StringComparison.Ordinal);
    }

    public override bool Equals(object obj) => obj is ItemPresentationKey key && Equals(key);
    /// <summary>
    /// Hashes the same two fields Equals compares, keeping equal keys in one bucket.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ItemType, ItemId);
    public override string ToString() => $"{ItemType}:{ItemId}";
}
