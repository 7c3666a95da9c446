/// <summary>
/// Passive ability: while its owner holds less brick value than the opponent, every ball the
/// owner returns or captures carries extra damage. It has no cooldown and is never pressed; it is
/// Active while the bonus is above zero.
/// </summary>
public sealed class EqualiserAbilityRuntime : WardenAbilityRuntime
{
    private int bonus;

    public EqualiserAbilityRuntime(NetworkPlayerSlot ownerSlot, BrickFaction ownerFaction)
        : base(WardenAbilityKind.Equaliser, ownerSlot, ownerFaction)
    {
    }

    public override void StartMatch(DataSessionRules rules)
    {
        base.StartMatch(rules);
        bonus = 0;
    }

    public override void EndMatch()
    {
        base.EndMatch();
        bonus = 0;
    }

    /// <summary>
    /// The bonus is read once per tick, before the balls move, so every hit in a tick uses the
    /// board as it stood when the tick began.
    /// </summary>
    public override void Tick(WardenAbilityContext context)
    {
        base.Tick(context);
        bonus = context.Simulation.ResolveEqualiserBonus(OwnerFaction);
        if (bonus > 0)
        {
            SetState(WardenAbilityState.Active);
        }
    }

    public int GetBonus()
    {
        return bonus;
    }

    protected override ushort GetCooldownTicks(DataSessionRules rules)
    {
        return 0;
    }

    /// <summary>
    /// One byte: the bonus, which never exceeds 125, so the HUD meter reads it against 125.
    /// </summary>
    protected override byte[] BuildPayload()
    {
        return new[] { (byte)bonus };
    }
}
