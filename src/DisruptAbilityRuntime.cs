/// <summary>
/// Fires one orb from the owner's paddle toward the opponent. The simulation slows the opposing
/// paddle when the orb reaches it; the ability reports Active while that slow lasts.
/// </summary>
public sealed class DisruptAbilityRuntime : WardenAbilityRuntime
{
    private const float CooldownSeconds = 15f;
    private const float SlowSeconds = 3f;

    private ushort opponentSlowRemainingTicks;

    public DisruptAbilityRuntime(NetworkPlayerSlot ownerSlot, BrickFaction ownerFaction)
        : base(WardenAbilityKind.Disrupt, ownerSlot, ownerFaction)
    {
    }

    public override void StartMatch(DataSessionRules rules)
    {
        base.StartMatch(rules);
        opponentSlowRemainingTicks = 0;
    }

    public override void EndMatch()
    {
        base.EndMatch();
        opponentSlowRemainingTicks = 0;
    }

    public override void Tick(WardenAbilityContext context)
    {
        base.Tick(context);
        // The slow is owned by the simulation (a hit refreshes it there), so the ability only
        // mirrors it for the HUD.
        opponentSlowRemainingTicks = context.Simulation.GetDisruptSlowRemainingTicks(
            DataSessionSimulation.GetOpposingSlot(OwnerSlot));
        if (opponentSlowRemainingTicks > 0)
        {
            SetState(WardenAbilityState.Active);
        }
    }

    public override bool TryActivate(WardenAbilityContext context)
    {
        return TryFireProjectile(context, WardenAbilityProjectileKind.Disrupt);
    }

    public static ushort GetCooldownDurationTicks(DataSessionRules rules)
    {
        return WardenAbilityBalance.SecondsToTicks(CooldownSeconds, rules);
    }

    public static ushort GetSlowDurationTicks(DataSessionRules rules)
    {
        return WardenAbilityBalance.SecondsToTicks(SlowSeconds, rules);
    }

    protected override ushort GetCooldownTicks(DataSessionRules rules)
    {
        return GetCooldownDurationTicks(rules);
    }

    /// <summary>
    /// The opponent's remaining slow ticks, low byte then high byte.
    /// </summary>
    protected override byte[] BuildPayload()
    {
        return new[]
        {
            (byte)(opponentSlowRemainingTicks & 0xFF),
            (byte)((opponentSlowRemainingTicks >> 8) & 0xFF)
        };
    }
}
