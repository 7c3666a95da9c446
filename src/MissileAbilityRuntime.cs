using UnityEngine;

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
        if (!IsReady)
        {
            return false;
        }

        Vector2 spawnPosition = context.Simulation.GetPaddlePosition(OwnerSlot);
        // With every projectile slot taken nothing fires and the ability stays ready.
        if (!context.Simulation.TrySpawnAbilityProjectile(
                OwnerSlot,
                OwnerFaction,
                WardenAbilityProjectileKind.Missile,
                spawnPosition,
                out _))
        {
            return false;
        }

        StartCooldown(context.Rules);
        return true;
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
