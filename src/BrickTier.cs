/// <summary>
/// Three brick tiers with zero-based values, so Tier1 is 0 and Tier3 is 2.
/// </summary>
public enum BrickTier : byte
{
    Tier1 = 0,
    Tier2 = 1,
    Tier3 = 2
}
