/*
 * Runs an ability that opens a short window in which one eligible ball can be caught, held on the
 * owner's paddle, and relaunched in an aimed direction at the speed it had when caught.
 * TryActivate opens the window and TryCapture takes a ball while it is open. Tick then either
 * keeps the held ball on the paddle until a launch press or the end of the grace, or counts the
 * empty window down. Any release, or a window that closes empty, ends in cooldown. byte.MaxValue
 * in capturedBallId means no ball is held.
 */
using UnityEngine;

public sealed class CaptureAbilityRuntime : WardenAbilityRuntime
{
    private const float CooldownSeconds = 20f;
    private const float ActiveSeconds = 4f;
    private const float HoldGraceSeconds = 1f;

    private ushort activeRemainingTicks;
    private ushort holdGraceRemainingTicks;
    private byte capturedBallId;
    /// <summary>
    /// Speed recorded at capture and passed back to the simulation on release.
    /// </summary>
    private float capturedBallSpeed;

    public CaptureAbilityRuntime(NetworkPlayerSlot ownerSlot, BrickFaction ownerFaction)
        : base(WardenAbilityKind.Capture, ownerSlot, ownerFaction)
    {
        capturedBallId = byte.MaxValue;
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
        holdGraceRemainingTicks = 0;
        capturedBallId = byte.MaxValue;
        capturedBallSpeed = 0f;
    }

    /// <summary>
    /// A held ball rides on the owner's paddle until the owner launches it or the hold grace runs
    /// out; a window that catches nothing closes into cooldown.
    /// </summary>
    public override void Tick(WardenAbilityContext context)
    {
        if (capturedBallId != byte.MaxValue)
        {
            // Runs on every held tick, including the one on which the ball is released.
            context.Simulation.HoldCapturedBall(OwnerSlot, capturedBallId);
            if (holdGraceRemainingTicks > 0)
            {
                holdGraceRemainingTicks--;
            }

            // If the hold grace converts to zero ticks, the ball is released on the first held
            // tick even without a launch press.
            if (context.Input.launchPressed || holdGraceRemainingTicks == 0)
            {
                // An aim the simulation rejects is replaced by a direction the simulation picks
                // for the owner.
                if (!DataSessionSimulation.TryGetLegalAbilityDirection(OwnerSlot, context.Input.aimInput, out Vector2 direction))
                {
                    direction = context.Simulation.ResolveFallbackAbilityDirection(OwnerSlot);
                }

                ReleaseCapturedBall(context, direction);
            }

            return;
        }

        // While a ball is held, the early return above skips this, so the window does not run down
        // during the hold.
        if (activeRemainingTicks > 0)
        {
            activeRemainingTicks--;
            if (activeRemainingTicks == 0)
            {
                StartCooldown(context.Rules);
            }

            return;
        }

        base.Tick(context);
    }

    public override bool TryActivate(WardenAbilityContext context)
    {
        // The second check stops a fresh start while the window is open or a ball is held (the
        // window's ticks stand still while it is held), which would forget the held ball.
        if (!IsReady || activeRemainingTicks > 0)
        {
            return false;
        }

        // Clears any leftover hold state so the new window starts with no ball and no grace.
        activeRemainingTicks = WardenAbilityBalance.SecondsToTicks(ActiveSeconds, context.Rules);
        holdGraceRemainingTicks = 0;
        capturedBallId = byte.MaxValue;
        capturedBallSpeed = 0f;
        SetState(WardenAbilityState.Active);
        return true;
    }

    public bool TryCapture(WardenAbilityContext context, ref DataBallState ball)
    {
        // Only one ball per window: the call fails while a ball is held and after the window has
        // closed.
        if (activeRemainingTicks == 0 || capturedBallId != byte.MaxValue || !context.Simulation.IsCaptureEligibleBall(ball, OwnerSlot))
        {
            return false;
        }

        // Speed is read before CaptureBall, which receives the ball by reference and may change
        // it; the id is read after.
        capturedBallSpeed = ball.velocity.magnitude;
        context.Simulation.CaptureBall(OwnerSlot, ref ball);
        capturedBallId = ball.ballId;
        holdGraceRemainingTicks = WardenAbilityBalance.SecondsToTicks(HoldGraceSeconds, context.Rules);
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

    public static ushort GetHoldGraceDurationTicks(DataSessionRules rules)
    {
        return WardenAbilityBalance.SecondsToTicks(HoldGraceSeconds, rules);
    }

    protected override ushort GetCooldownTicks(DataSessionRules rules)
    {
        return GetCooldownDurationTicks(rules);
    }

    protected override byte[] BuildPayload()
    {
        // Five bytes: ball id (255 when none), then hold grace ticks and window ticks, each low
        // byte first.
        return new[]
        {
            capturedBallId,
            (byte)(holdGraceRemainingTicks & 0xFF),
            (byte)((holdGraceRemainingTicks >> 8) & 0xFF),
            (byte)(activeRemainingTicks & 0xFF),
            (byte)((activeRemainingTicks >> 8) & 0xFF)
        };
    }

    private void ReleaseCapturedBall(WardenAbilityContext context, Vector2 releaseDirection)
    {
        context.Simulation.ReleaseCapturedBall(capturedBallId, releaseDirection, capturedBallSpeed);
        // Every field is cleared before StartCooldown, so no held ball or open window is left
        // behind for the next activation.
        capturedBallId = byte.MaxValue;
        activeRemainingTicks = 0;
        holdGraceRemainingTicks = 0;
        capturedBallSpeed = 0f;
        StartCooldown(context.Rules);
    }
}
