/*
 * Serializable data for one profile cosmetic, exposing its fields read-only. IsValid needs an id
 * and a sprite address, so the material address may stay empty. A new entry counts as owned by
 * default unless it is unchecked in the Inspector.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class ProfileCosmeticEntry
{
    [SerializeField] private ProfileCosmeticType type;
    [SerializeField] private string id;
    [SerializeField] private string displayName;
    [SerializeField] private string spriteAddress;
    [SerializeField] private string materialAddress;
    [SerializeField] private bool ownedByDefault = true;
    [SerializeField] private int sortOrder;

    public ProfileCosmeticType Type => type;
    public string Id => id;
    public string DisplayName => displayName;
    public string SpriteAddress => spriteAddress;
    public string MaterialAddress => materialAddress;
    public bool OwnedByDefault => ownedByDefault;
    public int SortOrder => sortOrder;
    public bool IsValid => !string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(spriteAddress);
}
