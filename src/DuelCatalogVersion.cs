/*
 * An immutable value that pairs a catalog id with a version number, compares both parts with
 * ordinal id matching, and prints as "id.vN" only when valid.
 */
using System;

public readonly struct DuelCatalogVersion : IEquatable<DuelCatalogVersion>
{
    public DuelCatalogVersion(string catalogId, int version)
    {
        // Null or blank ids become empty and others are trimmed, so " abc " and "abc" compare
        // equal.
        CatalogId = string.IsNullOrWhiteSpace(catalogId) ? string.Empty : catalogId.Trim();
        Version = version;
    }

    public string CatalogId { get; }
    public int Version { get; }
    /// <summary>
    /// For example, ("abc", 3) gives "abc.v3", while version 0 gives an empty string.
    /// </summary>
    public string VersionedId => IsValid ? $"{CatalogId}.v{Version}" : string.Empty;
    public bool IsValid => Version > 0 && DuelSharedIds.IsStableId(CatalogId);

    public bool Equals(DuelCatalogVersion other)
    {
        // Case matters, so "Abc" and "abc" are not equal.
        return Version == other.Version && string.Equals(CatalogId, other.CatalogId, StringComparison.Ordinal);
    }

    public override bool Equals(object? obj)
    {
        return obj is DuelCatalogVersion other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(CatalogId, Version);
    }

    public override string ToString()
    {
        return VersionedId;
    }

    public static bool operator ==(DuelCatalogVersion left, DuelCatalogVersion right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(DuelCatalogVersion left, DuelCatalogVersion right)
    {
        return !left.Equals(right);
    }
}
