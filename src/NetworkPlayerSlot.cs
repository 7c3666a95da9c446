/// <summary>
/// Network seats with None = 0; Bottom is 1 here but 0 in PlayerSlot.
/// </summary>
public enum NetworkPlayerSlot : byte
{
    None = 0,
    Bottom = 1,
    Top = 2,
    Spectator = 3
}
