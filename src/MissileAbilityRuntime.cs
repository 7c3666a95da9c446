/// <summary>
/// Fires one heavy missile straight ahead from the owner's paddle, then starts its cooldown. The
/// simulation moves it and applies its damage to the first hostile brick in its lane.
/// </summary>
public sealed class MissileAbilityRuntime : WardenAbilityRuntime
{
    private const float CooldownSeconds = 12f;

    public MissileAbilityRuntime(NetworkPlayerSlot ownerSlot, BrickFaction ownerFaction)
        : base(WardenAbilityKind.Missile, ownerSlot, ownerFaction)
    {
    }

    public override bool TryActivate(WardenAbilityContext context)
    {
        return TryFireProjectile(context, WardenAbilityProjectileKind.Missile);
    }

    public static ushort GetCooldownDurationTicks(DataSessionRules rules)
    {
        return WardenAbilityBalance.SecondsToTicks(CooldownSeconds, rules);
    }

    protected override ushort GetCooldownTicks(DataSessionRules rules)
    {
        return GetCooldownDurationTicks(rules);
    }
}
