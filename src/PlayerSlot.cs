/// <summary>
/// Two-seat slot with Bottom = 0; NetworkPlayerSlot uses Bottom = 1 instead.
/// </summary>
public enum PlayerSlot : byte
{
    Bottom = 0,
    Top = 1
}
