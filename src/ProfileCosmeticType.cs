/// <summary>
/// Profile cosmetic kinds: icon or border.
/// </summary>
public enum ProfileCosmeticType : byte
{
    Icon = 0,
    Border = 1
}
