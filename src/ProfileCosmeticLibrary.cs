/*
 * A ScriptableObject of profile cosmetic entries, either icons or borders, looked up by type and
 * id. The instance enabled most recently becomes Current. Lookups scan linearly and take the first
 * valid entry whose type and id match, then load its sprite or material through
 * VisualAssetService. The asset scope for that load is chosen by type. Fallback ids pick the
 * lowest sort order, preferring entries owned by default.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "IxleTor/Profile Cosmetic Library", fileName = "Duel Profile Cosmetic Library")]
public sealed class ProfileCosmeticLibrary : ScriptableObject
{
	public static ProfileCosmeticLibrary Current { get; private set; }

	[SerializeField] private ProfileCosmeticEntry[] entries = Array.Empty<ProfileCosmeticEntry>();

	private void OnEnable()
	{
		Current = this;
	}

	private void OnDisable()
	{
		// Only clears Current if no other instance has been enabled since.
		if (Current == this)
		{
			Current = null;
		}
	}

	private bool TryGetEntry(ProfileCosmeticType type, string id, out ProfileCosmeticEntry entry)
	{
		entry = null;
		if (string.IsNullOrWhiteSpace(id))
		{
			return false;
		}

		for (int index = 0; index < entries.Length; index++)
		{
			ProfileCosmeticEntry candidate = entries[index];
			// The id match is exact and case-sensitive. When entries are duplicated, the first one
			// wins.
			if (candidate == null || !candidate.IsValid || candidate.Type != type || candidate.Id != id)
			{
				continue;
			}

			entry = candidate;
			return true;
		}

		return false;
	}

	public bool TryGetSprite(ProfileCosmeticType type, string id, out Sprite sprite)
	{
		sprite = null;
		if (!TryGetEntry(type, id, out ProfileCosmeticEntry entry))
		{
			return false;
		}

		sprite = VisualAssetService.GetSprite(entry.SpriteAddress, GetScope(type));
		return sprite != null;
	}

	public bool TryGetMaterial(ProfileCosmeticType type, string id, out Material material)
	{
		material = null;
		if (!TryGetEntry(type, id, out ProfileCosmeticEntry entry))
		{
			return false;
		}

		// A material address is optional, so a blank one fails without a load attempt.
		if (string.IsNullOrWhiteSpace(entry.MaterialAddress))
		{
			return false;
		}

		material = VisualAssetService.GetMaterial(entry.MaterialAddress, GetScope(type));
		return material != null;
	}

	/// <summary>
	/// Returns true once an entry exists, even if either address is blank.
	/// </summary>
	public bool TryGetAddresses(ProfileCosmeticType type, string id, out string spriteAddress, out string materialAddress)
	{
		spriteAddress = string.Empty;
		materialAddress = string.Empty;
		if (!TryGetEntry(type, id, out ProfileCosmeticEntry entry))
		{
			return false;
		}

		spriteAddress = entry.SpriteAddress;
		materialAddress = entry.MaterialAddress;
		return true;
	}

	/// <summary>
	/// Checks entries owned by default first, then any valid entry of the type. Returns an empty
	/// string when there are none.
	/// </summary>
	public string GetFallbackId(ProfileCosmeticType type)
	{
		string fallbackId = GetFallbackIdInternal(type, true);
		if (!string.IsNullOrWhiteSpace(fallbackId))
		{
			return fallbackId;
		}

		fallbackId = GetFallbackIdInternal(type, false);
		return fallbackId ?? string.Empty;
	}

	public bool Contains(ProfileCosmeticType type, string id)
	{
		return TryGetEntry(type, id, out _);
	}

	private string GetFallbackIdInternal(ProfileCosmeticType type, bool ownedOnly)
	{
		string fallback = null;
		int bestSortOrder = int.MaxValue;

		for (int index = 0; index < entries.Length; index++)
		{
			ProfileCosmeticEntry entry = entries[index];
			if (entry == null || !entry.IsValid || entry.Type != type)
			{
				continue;
			}

			if (ownedOnly && !entry.OwnedByDefault)
			{
				continue;
			}

			// The strict comparison keeps the earliest entry on ties, so sort orders 5, 2, 2 pick
			// the first 2. An entry whose SortOrder is int.MaxValue is never chosen.
			if (entry.SortOrder >= bestSortOrder)
			{
				continue;
			}

			bestSortOrder = entry.SortOrder;
			fallback = entry.Id;
		}

		return fallback;
	}

	/// <summary>
	/// Every type other than Icon uses the border scope.
	/// </summary>
	private static VisualAssetScope GetScope(ProfileCosmeticType type)
	{
		return type == ProfileCosmeticType.Icon
			? VisualAssetScope.ProfileIconSelection
			: VisualAssetScope.ProfileBorderSelection;
	}
}
