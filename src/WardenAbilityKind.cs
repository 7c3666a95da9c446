/// <summary>
/// Warden ability kinds, with None = 0 and five named abilities.
/// </summary>
public enum WardenAbilityKind : byte
{
    None = 0,
    Equaliser = 1,
    Missile = 2,
    Barrage = 3,
    Capture = 4,
    Disrupt = 5
}
