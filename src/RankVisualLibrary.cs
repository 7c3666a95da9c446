/*
 * Resolves rank id strings to league and tier sprites or their addresses. An id is normalized and
 * parsed into a league and a tier from 1 to 5. If that fails, the serialized fallback id is parsed
 * instead. Sprites come from linear scans of the serialized entry arrays, taking the first valid
 * match. Crown ranks get a league sprite only. TryGetSprites loads through VisualAssetService in
 * the RankVisuals scope, while TryGetAddresses returns the raw addresses.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class RankLeagueVisualEntry
{
	[SerializeField] private RankLeague league;
	[SerializeField] private string displayName;
	[SerializeField] private string spriteAddress;
	[SerializeField] private int sortOrder;

	public RankLeague League => league;
	public string DisplayName => displayName;
	public string SpriteAddress => spriteAddress;
	public int SortOrder => sortOrder;

	/// <summary>
	/// Entries with league None or a blank address are ignored by every lookup.
	/// </summary>
	public bool IsValid => league != RankLeague.None && !string.IsNullOrWhiteSpace(spriteAddress);
}

[Serializable]
public sealed class RankTierVisualEntry
{
	[SerializeField] private int tier;
	[SerializeField] private string spriteAddress;
	[SerializeField] private int sortOrder;

	public int Tier => tier;
	public string SpriteAddress => spriteAddress;
	public int SortOrder => sortOrder;

	/// <summary>
	/// Entries with a tier outside 1..5 can never match.
	/// </summary>
	public bool IsValid => tier >= 1 && tier <= 5 && !string.IsNullOrWhiteSpace(spriteAddress);
}

[CreateAssetMenu(menuName = "IxleTor/Rank Visual Library", fileName = "Duel Rank Visual Library")]
public sealed class RankVisualLibrary : ScriptableObject
{
	[SerializeField] private RankLeagueVisualEntry[] leagueEntries = Array.Empty<RankLeagueVisualEntry>();
	[SerializeField] private RankTierVisualEntry[] tierEntries = Array.Empty<RankTierVisualEntry>();
	[SerializeField] private string fallbackRankId = "bronze_3";

	public bool TryGetSprites(string rankId, out Sprite leagueSprite, out Sprite tierSprite)
	{
		leagueSprite = null;
		tierSprite = null;

		// The second parse overwrites the outputs of the failed first one. If both fail, the
		// method returns false with null sprites.
		if (!TryParseRank(rankId, out RankLeague league, out int tier) &&
			!TryParseRank(fallbackRankId, out league, out tier))
		{
			return false;
		}

		leagueSprite = GetLeagueSprite(league);
		if (league != RankLeague.Crown && tier > 0)
		{
			tierSprite = GetTierSprite(tier);
		}

		// Succeeds if either sprite was found. A null sprite converts to false.
		return leagueSprite || tierSprite;
	}

	public bool TryGetAddresses(string rankId, out string leagueSpriteAddress, out string tierSpriteAddress)
	{
		leagueSpriteAddress = string.Empty;
		tierSpriteAddress = string.Empty;

		if (!TryParseRank(rankId, out RankLeague league, out int tier) &&
			!TryParseRank(fallbackRankId, out league, out tier))
		{
			return false;
		}

		leagueSpriteAddress = GetLeagueSpriteAddress(league);
		if (league != RankLeague.Crown && tier > 0)
		{
			tierSpriteAddress = GetTierSpriteAddress(tier);
		}

		return !string.IsNullOrWhiteSpace(leagueSpriteAddress) ||
			!string.IsNullOrWhiteSpace(tierSpriteAddress);
	}

	private bool TryParseRank(string rankId, out RankLeague league, out int tier)
	{
		league = RankLeague.None;
		tier = 0;

		if (string.IsNullOrWhiteSpace(rankId))
		{
			return false;
		}

		// For example, "Gold-II" becomes "gold-ii" and then "gold_ii", which parses as Gold tier
		// 2.
		string normalized = rankId.Trim().ToLowerInvariant();
		normalized = normalized.Replace("rank_", string.Empty);
		normalized = normalized.Replace("-", "_");
		normalized = normalized.Replace(" ", "_");

		// Crown is checked first, so any id containing "crown" succeeds with tier 0 and needs no
		// tier text.
		if (normalized.Contains("crown"))
		{
			league = RankLeague.Crown;
			return true;
		}

		// Bronze, silver and gold are checked in that order, and the first substring found wins.
		league = ParseLeague(normalized);
		if (league == RankLeague.None)
		{
			return false;
		}

		tier = ParseTier(normalized);
		// A known league with no readable tier fails, which sends the caller to the fallback id.
		return tier >= 1 && tier <= 5;
	}

	private Sprite GetLeagueSprite(RankLeague league)
	{
		for (int index = 0; index < leagueEntries.Length; index++)
		{
			RankLeagueVisualEntry entry = leagueEntries[index];
			if (entry != null && entry.IsValid && entry.League == league)
			{
				return VisualAssetService.GetSprite(entry.SpriteAddress, VisualAssetScope.RankVisuals);
			}
		}

		return null;
	}

	private string GetLeagueSpriteAddress(RankLeague league)
	{
		for (int index = 0; index < leagueEntries.Length; index++)
		{
			RankLeagueVisualEntry entry = leagueEntries[index];
			if (entry != null && entry.IsValid && entry.League == league)
			{
				return entry.SpriteAddress;
			}
		}

		return string.Empty;
	}

	private Sprite GetTierSprite(int tier)
	{
		for (int index = 0; index < tierEntries.Length; index++)
		{
			RankTierVisualEntry entry = tierEntries[index];
			if (entry != null && entry.IsValid && entry.Tier == tier)
			{
				return VisualAssetService.GetSprite(entry.SpriteAddress, VisualAssetScope.RankVisuals);
			}
		}

		return null;
	}

	private string GetTierSpriteAddress(int tier)
	{
		for (int index = 0; index < tierEntries.Length; index++)
		{
			RankTierVisualEntry entry = tierEntries[index];
			if (entry != null && entry.IsValid && entry.Tier == tier)
			{
				return entry.SpriteAddress;
			}
		}

		return string.Empty;
	}

	private RankLeague ParseLeague(string normalizedRank)
	{
		if (normalizedRank.Contains("bronze"))
		{
			return RankLeague.Bronze;
		}

		if (normalizedRank.Contains("silver"))
		{
			return RankLeague.Silver;
		}

		if (normalizedRank.Contains("gold"))
		{
			return RankLeague.Gold;
		}

		return RankLeague.None;
	}

	/// <summary>
	/// Tries tiers in ascending order and returns the first match. Roman endings include the
	/// underscore, so "gold_iii" does not match "_i" or "_ii" and resolves to 3. "bronze_3" matches
	/// tier 3 through its trailing digit.
	/// </summary>
	private int ParseTier(string normalizedRank)
	{
		for (int tier = 1; tier <= 5; tier++)
		{
			string tierInteger = tier.ToString();
			string tierRoman = GetRomanTierText(tier);
			if (normalizedRank.EndsWith(tierInteger, StringComparison.Ordinal) ||
				normalizedRank.EndsWith("_" + tierRoman, StringComparison.Ordinal) ||
				normalizedRank.Contains("_" + tierInteger + "_") ||
				normalizedRank.Contains("_" + tierRoman + "_") ||
				normalizedRank.Contains("tier_" + tierInteger) ||
				normalizedRank.Contains("tier_" + tierRoman + "_"))
			{
				return tier;
			}
		}

		return 0;
	}

	/// <summary>
	/// The numerals are lowercase because the rank text was lowercased before parsing.
	/// </summary>
	private string GetRomanTierText(int tier)
	{
		return tier switch
		{
			1 => "i",
			2 => "ii",
			3 => "iii",
			4 => "iv",
			5 => "v",
			_ => string.Empty
		};
	}
}
