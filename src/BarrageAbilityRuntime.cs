/*
 * Runs a timed ability that fires up to ten pairs of projectiles from the ends of the owner's
 * paddle at fixed intervals, then goes into cooldown. TryActivate opens the window and schedules
 * the first volley. Each Tick then counts the window down and lets TickVolley fire once the
 * scheduled tick arrives. Outside the window, ticking falls back to the base class. The three
 * counters are cleared at match start and end, and are sent out in a three-byte payload.
 */
using UnityEngine;

public sealed class BarrageAbilityRuntime : WardenAbilityRuntime
{
    private const float CooldownSeconds = 16f;
    private const float ActiveSeconds = 8f;
    private const float InitialVolleyDelaySeconds = 0.5f;
    private const float VolleyIntervalSeconds = 0.75f;
    private const byte VolleyCount = 10;

    /// <summary>
    /// Ticks left in the active window; a nonzero value means the barrage is running and blocks
    /// reactivation.
    /// </summary>
    private ushort activeRemainingTicks;
    /// <summary>
    /// Simulation tick at or after which the next volley may fire.
    /// </summary>
    private ushort nextVolleyTick;
    private byte volleyIndex;

    public BarrageAbilityRuntime(NetworkPlayerSlot ownerSlot, BrickFaction ownerFaction)
        : base(WardenAbilityKind.Barrage, ownerSlot, ownerFaction)
    {
    }

    public override void StartMatch(DataSessionRules rules)
    {
        base.StartMatch(rules);
        ResetActiveState();
    }

    public override void EndMatch()
    {
        base.EndMatch();
        ResetActiveState();
    }

    private void ResetActiveState()
    {
        activeRemainingTicks = 0;
        nextVolleyTick = 0;
        volleyIndex = 0;
    }

    public override void Tick(WardenAbilityContext context)
    {
        // The count drops before TickVolley runs, so the window's last tick still gets a chance to
        // fire. Reaching zero goes straight to cooldown instead of Active.
        if (activeRemainingTicks > 0)
        {
            activeRemainingTicks--;
            TickVolley(context);

            if (activeRemainingTicks == 0)
            {
                StartCooldown(context.Rules);
            }
            else
            {
                SetState(WardenAbilityState.Active);
            }

            return;
        }

        base.Tick(context);
    }

    public override bool TryActivate(WardenAbilityContext context)
    {
        if (!IsReady || activeRemainingTicks > 0)
        {
            return false;
        }

        activeRemainingTicks = WardenAbilityBalance.SecondsToTicks(ActiveSeconds, context.Rules);
        // For example, with activation at tick 100 and a half-second delay worth 30 ticks, the
        // first volley becomes due at tick 130.
        nextVolleyTick = (ushort)(context.CurrentTick + WardenAbilityBalance.SecondsToTicks(InitialVolleyDelaySeconds, context.Rules));
        volleyIndex = 0;
        SetState(WardenAbilityState.Active);
        return true;
    }

    public static ushort GetCooldownDurationTicks(DataSessionRules rules)
    {
        return WardenAbilityBalance.SecondsToTicks(CooldownSeconds, rules);
    }

    public static ushort GetActiveDurationTicks(DataSessionRules rules)
    {
        return WardenAbilityBalance.SecondsToTicks(ActiveSeconds, rules);
    }

    protected override ushort GetCooldownTicks(DataSessionRules rules)
    {
        return GetCooldownDurationTicks(rules);
    }

    protected override byte[] BuildPayload()
    {
        // Remaining ticks low byte first, then the volley index; for example, 480 ticks packs as
        // 0xE0, 0x01.
        return new[]
        {
            (byte)(activeRemainingTicks & 0xFF),
            (byte)((activeRemainingTicks >> 8) & 0xFF),
            volleyIndex
        };
    }

    private void TickVolley(WardenAbilityContext context)
    {
        // Stops after ten volleys even if window ticks remain. In seconds, with no failed spawns
        // the tenth volley is due at 0.5 + 9 × 0.75 = 7.25 s, inside the 8 s window.
        if (volleyIndex >= VolleyCount || context.CurrentTick < nextVolleyTick)
        {
            return;
        }

        DataPaddleState ownerPaddle = context.Simulation.GetPaddleState(OwnerSlot);
        // Targets sit at the paddle's left and right edges, half a width either side of its centre
        // on x.
        Vector2 leftTarget = ownerPaddle.position + new Vector2(-ownerPaddle.halfWidth, 0f);
        Vector2 rightTarget = ownerPaddle.position + new Vector2(ownerPaddle.halfWidth, 0f);

        if (!context.Simulation.TrySpawnAbilityProjectilePair(
                OwnerSlot,
                OwnerFaction,
                WardenAbilityProjectileKind.Barrage,
                leftTarget,
                rightTarget,
                out _,
                out _))
        {
            // A failed spawn leaves the index and schedule unchanged, so the same volley is tried
            // again on the next tick.
            return;
        }

        volleyIndex++;
        nextVolleyTick = (ushort)(context.CurrentTick + WardenAbilityBalance.SecondsToTicks(VolleyIntervalSeconds, context.Rules));
    }
}
