/// <summary>
/// Contract for a Warden ability owned by one player slot. It exposes state and cooldown ticks,
/// starts with match rules, ticks and tries activation through a context, and builds its
/// NetworkWardenAbilityState.
/// </summary>
public interface IWardenAbility
{
    WardenAbilityKind AbilityId { get; }

    NetworkPlayerSlot OwnerSlot { get; }

    WardenAbilityState State { get; }

    ushort CooldownRemainingTicks { get; }

    void StartMatch(DataSessionRules rules);
    void Tick(WardenAbilityContext context);
    bool TryActivate(WardenAbilityContext context);
    NetworkWardenAbilityState BuildSnapshot();
}
