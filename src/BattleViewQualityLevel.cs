/// <summary>
/// Battle view quality levels, with the same names and values as MobileGraphicsPreset.
/// </summary>
public enum BattleViewQualityLevel : byte
{
    Low = 0,
    Performance = 1,
    Balanced = 2,
    Quality = 3,
    Native = 4
}
