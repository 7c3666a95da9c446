/// <summary>
/// Rank leagues from Bronze to Crown, with None as 0.
/// </summary>
public enum RankLeague : byte
{
    None = 0,
    Bronze = 1,
    Silver = 2,
    Gold = 3,
    Crown = 4
}
