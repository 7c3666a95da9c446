/// <summary>
/// Board layouts from Tutorial (0) up to Crown (4), stored as a byte.
/// </summary>
public enum BoardType : byte
{
    Tutorial = 0,
    Small = 1,
    Standard = 2,
    Extended = 3,
    Crown = 4
}
