/// <summary>
/// Shop categories; values 0–8 match AccountEntitlementItemType, while Bundle and Sale have no item
/// type.
/// </summary>
public enum ShopCategory : byte
{
    Wardens = 0,
    WardenSkins = 1,
    BreakerSkins = 2,
    BrickSkins = 3,
    Icons = 4,
    IconBorders = 5,
    Fallout = 6,
    Walls = 7,
    Field = 8,
    Bundle = 9,
    Sale = 10
}
