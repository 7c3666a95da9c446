/// <summary>
/// Byte-backed difficulty levels for AI opponents, ordered Easy (0) through Hard (2).
/// </summary>
public enum AIDifficulty : byte
{
    Easy = 0,
    Normal = 1,
    Hard = 2
}
