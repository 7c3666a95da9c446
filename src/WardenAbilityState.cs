/// <summary>
/// Ability states: Inactive, Cooldown, Ready or Active.
/// </summary>
public enum WardenAbilityState : byte
{
    Inactive = 0,
    Cooldown = 1,
    Ready = 2,
    Active = 3
}
