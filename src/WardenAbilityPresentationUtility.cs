/*
 * Turns authoritative ability snapshot entries into HUD values such as fill fractions, and maps
 * presentation-side slots and configs to their network and rules counterparts. Fill is worked out
 * per ability kind: the Equaliser reads a meter byte from the payload, Active abilities drain from
 * a remaining-ticks timer read from the payload, and other states refill as cooldown ticks run
 * down. Payload reads are bounds-checked and little-endian, and a read that fails falls back to a
 * lower-priority source or to zero fill.
 */
using UnityEngine;

/// <summary>
/// Converts authoritative ability snapshots into HUD state without carrying networking logic.
/// </summary>
public static class WardenAbilityPresentationUtility
{
    public static DataSessionRules CreateRules(NetworkSessionConfig config)
    {
        // The listed fields of the client's session config are copied into a ServerSessionConfig,
        // so the HUD builds its DataSessionRules from the same values.
        return DataSessionRules.Create(new ServerSessionConfig
        {
            sessionId = config.sessionId,
            playerMode = config.playerMode,
            gameType = config.gameType,
            boardType = config.boardType,
            maxPlayers = config.maxPlayers,
            tickRate = config.tickRate,
            snapshotRate = config.snapshotRate,
            matchSeed = config.matchSeed,
            bottomPlayerTicket = config.bottomPlayerTicket,
            topPlayerTicket = config.topPlayerTicket,
            botConfigs = config.botConfigs,
            bottomManualAbilityKind = config.bottomManualAbilityKind,
            topManualAbilityKind = config.topManualAbilityKind
        });
    }

    public static ushort GetCooldownDurationTicks(WardenAbilityKind abilityKind, DataSessionRules rules)
    {
        // Any kind without a case here returns 0, which ResolveFillAmount treats as an empty
        // cooldown fill.
        return abilityKind switch
        {
            WardenAbilityKind.Barrage => BarrageAbilityRuntime.GetCooldownDurationTicks(rules),
            WardenAbilityKind.Capture => CaptureAbilityRuntime.GetCooldownDurationTicks(rules),
            WardenAbilityKind.Disrupt => DisruptAbilityRuntime.GetCooldownDurationTicks(rules),
            WardenAbilityKind.Missile => MissileAbilityRuntime.GetCooldownDurationTicks(rules),
            _ => 0
        };
    }

    public static ushort GetActiveDurationTicks(WardenAbilityKind abilityKind, DataSessionRules rules)
    {
        return abilityKind switch
        {
            WardenAbilityKind.Barrage => BarrageAbilityRuntime.GetActiveDurationTicks(rules),
            WardenAbilityKind.Capture => CaptureAbilityRuntime.GetActiveDurationTicks(rules),
            WardenAbilityKind.Disrupt => DisruptAbilityRuntime.GetSlowDurationTicks(rules),
            // Missile and Equaliser do not have an authoritative active timer.
            _ => 0
        };
    }

    public static bool TryFindAbility(
        NetworkSnapshot snapshot,
        PlayerSlot playerSlot,
        WardenAbilityKind abilityKind,
        out NetworkWardenAbilityState abilityState)
    {
        // abilityState stays default when no entry matches or the abilities array is null; the
        // first entry matching both slot and ability id wins.
        abilityState = default;
        NetworkPlayerSlot networkPlayerSlot = ToNetworkPlayerSlot(playerSlot);

        if (snapshot.abilities == null)
        {
            return false;
        }

        foreach (NetworkWardenAbilityState candidate in snapshot.abilities)
        {
            if (candidate.playerSlot == (byte)networkPlayerSlot
                && candidate.abilityId == (byte)abilityKind)
            {
                abilityState = candidate;
                return true;
            }
        }

        return false;
    }

    public static float ResolveFillAmount(NetworkWardenAbilityState abilityState, DataSessionRules rules)
    {
        var abilityKind = (WardenAbilityKind)abilityState.abilityId;
        var state = (WardenAbilityState)abilityState.state;

        if (abilityKind == WardenAbilityKind.Equaliser)
        {
            return ResolveEqualiserFill(abilityState);
        }

        // Ready is always full. Active with a readable timer drains, for example 30 of 60 ticks
        // remaining gives 0.5. Everything else refills as the cooldown runs down, for example 50
        // of 200 ticks remaining gives 1 − 0.25 = 0.75. An Active ability without a timer, such as
        // Missile, falls through to the cooldown path.
        if (state == WardenAbilityState.Ready)
        {
            return 1f;
        }

        if (state == WardenAbilityState.Active
            && TryResolveActiveRemainingTicks(abilityState, out ushort activeRemainingTicks))
        {
            ushort durationTicks = GetActiveDurationTicks(abilityKind, rules);
            return ResolveRemainingFill(activeRemainingTicks, durationTicks);
        }

        ushort cooldownDurationTicks = GetCooldownDurationTicks(abilityKind, rules);
        if (cooldownDurationTicks == 0)
        {
            return 0f;
        }

        return 1f - ResolveRemainingFill(abilityState.cooldownRemainingTicks, cooldownDurationTicks);
    }

    public static float ResolveEqualiserFill(NetworkWardenAbilityState abilityState)
    {
        if (!TryReadPayloadByte(abilityState, 0, out byte shakeMeter))
        {
            return 0f;
        }

        // A meter byte of 50 gives 0.4, and any value of 125 or more gives 1.
        return Mathf.Clamp01(shakeMeter / 125f);
    }

    public static bool TryResolveActiveRemainingTicks(
        NetworkWardenAbilityState abilityState,
        out ushort activeRemainingTicks)
    {
        activeRemainingTicks = 0;
        var abilityKind = (WardenAbilityKind)abilityState.abilityId;

        // Barrage and Disrupt keep their remaining ticks as a 16-bit value at offset 0; Capture
        // needs its own layout; every other kind reports no active timer.
        switch (abilityKind)
        {
            case WardenAbilityKind.Barrage:
                return TryReadPayloadUInt16(abilityState, 0, out activeRemainingTicks);

            case WardenAbilityKind.Capture:
                return TryReadCaptureRemainingTicks(abilityState, out activeRemainingTicks);

            case WardenAbilityKind.Disrupt:
                return TryReadPayloadUInt16(abilityState, 0, out activeRemainingTicks);

            default:
                return false;
        }
    }

    public static NetworkPlayerSlot ToNetworkPlayerSlot(PlayerSlot playerSlot)
    {
        return playerSlot == PlayerSlot.Top
            ? NetworkPlayerSlot.Top
            : NetworkPlayerSlot.Bottom;
    }

    private static bool TryReadCaptureRemainingTicks(NetworkWardenAbilityState abilityState, out ushort remainingTicks)
    {
        remainingTicks = 0;

        if (!TryReadPayloadByte(abilityState, 0, out byte captureActive))
        {
            return false;
        }

        // When byte 0 is anything other than byte.MaxValue and offsets 1–2 hold a timer, that
        // timer is used together with the one at offset 3; for example, 40 and 90 give 90.
        // Otherwise only the timer at offset 3 is read.
        if (captureActive != byte.MaxValue
            && TryReadPayloadUInt16(abilityState, 1, out ushort captureRemainingTicks))
        {
            if (TryReadPayloadUInt16(abilityState, 3, out ushort wardenRemainingTicks))
            {
                // Use the longer of the two timers so the indicator stays in step with both.
                remainingTicks = (ushort)Mathf.Max(captureRemainingTicks, wardenRemainingTicks);
            }
            else
            {
                remainingTicks = captureRemainingTicks;
            }

            return true;
        }

        return TryReadPayloadUInt16(abilityState, 3, out remainingTicks);
    }

    private static bool TryReadPayloadByte(NetworkWardenAbilityState abilityState, int offset, out byte value)
    {
        value = 0;
        // A missing payload or an offset outside it yields false with the value set to 0.
        if (abilityState.payload == null || offset < 0 || offset >= abilityState.payload.Length)
        {
            return false;
        }

        value = abilityState.payload[offset];
        return true;
    }

    private static bool TryReadPayloadUInt16(NetworkWardenAbilityState abilityState, int offset, out ushort value)
    {
        value = 0;
        // Both bytes must be in range: offset 1 needs a payload of at least three bytes.
        if (abilityState.payload == null || offset < 0 || offset + 1 >= abilityState.payload.Length)
        {
            return false;
        }

        // The value is little-endian, low byte first; for example, bytes 0x2C, 0x01 read as 300.
        value = (ushort)(abilityState.payload[offset] | (abilityState.payload[offset + 1] << 8));
        return true;
    }

    private static float ResolveRemainingFill(ushort remainingTicks, ushort durationTicks)
    {
        // durationTicks is unsigned, so this guard only catches 0; remaining ticks above the
        // duration clamp to a full 1.
        if (durationTicks <= 0)
        {
            return 0f;
        }

        return Mathf.Clamp01((float)remainingTicks / durationTicks);
    }
}
