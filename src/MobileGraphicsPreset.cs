/// <summary>
/// Mobile graphics presets from Low to Native, with the same values as BattleViewQualityLevel.
/// </summary>
public enum MobileGraphicsPreset : byte
{
    Low = 0,
    Performance = 1,
    Balanced = 2,
    Quality = 3,
    Native = 4
}
