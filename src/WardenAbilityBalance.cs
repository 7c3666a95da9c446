/*
 * Supplies fixed projectile stats for each projectile kind and converts durations in seconds into
 * simulation ticks.
 */
using UnityEngine;

public static class WardenAbilityBalance
{
    public static WardenProjectileDefinition GetProjectileDefinition(WardenAbilityProjectileKind definitionId)
    {
        return definitionId switch
        {
            WardenAbilityProjectileKind.Barrage => new WardenProjectileDefinition(
                definitionId,
                damage: 10,
                speed: 9f,
                colliderSize: new Vector2(0.08f, 0.23f)),
            WardenAbilityProjectileKind.Disrupt => new WardenProjectileDefinition(
                definitionId,
                damage: 0,
                speed: 5f,
                colliderSize: new Vector2(0.25f, 0.25f)),
            _ => new WardenProjectileDefinition(
                WardenAbilityProjectileKind.Missile,
                damage: 100,
                speed: 7f,
                colliderSize: new Vector2(0.14f, 0.46f))
        };
    }

    public static ushort SecondsToTicks(float seconds, DataSessionRules rules)
    {
        // Divides by the tick length, which is floored at 0.0001 to avoid dividing by zero, then
        // rounds and clamps into the ushort range. For example, 1.5 s at a deltaTime of 0.02 gives
        // 75 ticks, and negative seconds give 0.
        return (ushort)Mathf.Clamp(Mathf.RoundToInt(seconds / Mathf.Max(rules.deltaTime, 0.0001f)), 0, ushort.MaxValue);
    }
}
