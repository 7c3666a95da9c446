/// <summary>
/// Projectile kinds; Missile is 0 here but 2 in WardenAbilityKind, and Equaliser and Capture have
/// no members.
/// </summary>
public enum WardenAbilityProjectileKind : byte
{
    Missile = 0,
    Barrage = 1,
    Disrupt = 2
}
