/// <summary>
/// Kinds of owned account items: Wardens, cosmetic skins, and profile icons and borders.
/// </summary>
public enum AccountEntitlementItemType : byte
{
    Warden = 0,
    WardenSkin = 1,
    BreakerSkin = 2,
    BrickSkin = 3,
    ProfileIcon = 4,
    ProfileBorder = 5,
    FalloutSkin = 6,
    WallSkin = 7,
    FieldSkin = 8
}
