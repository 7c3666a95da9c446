/*
 * Packs a fallout line's look into one 32-bit shader user value. FalloutLineVisualState holds
 * faction, a Y-mirror flag, impact x, break pulse and ripple progress. Encode quantizes these and
 * shifts them into bit fields, and the public constants and decoders read the same fields back.
 */
using UnityEngine;

public readonly struct FalloutLineVisualState
{
    public BrickFaction Faction { get; }
    public bool MirrorY { get; }
    public float ImpactX { get; }
    public float BreakPulse { get; }
    public float RippleProgress { get; }

    public FalloutLineVisualState(
        BrickFaction faction,
        bool mirrorY,
        float impactX,
        float breakPulse,
        float rippleProgress)
    {
        Faction = faction;
        MirrorY = mirrorY;
        ImpactX = impactX;
        BreakPulse = breakPulse;
        RippleProgress = rippleProgress;
    }
}

public static class FalloutLineVisualStatePacker
{
    /// <summary>
    /// Layout from bit 0: faction 2 bits, mirror flag 1, impact x 8, break pulse 8, ripple progress
    /// 8. Bits 27 to 31 stay zero.
    /// </summary>
    public const int FactionShift = 0;
    public const int MirrorYShift = 2;
    public const int ImpactXShift = 3;
    public const int BreakPulseShift = 11;
    public const int RippleProgressShift = 19;

    public const uint FactionMask = 0x3u;
    public const uint FlagMask = 0x1u;
    public const uint ByteMask = 0xFFu;

    public static uint Encode(FalloutLineVisualState state)
    {
        uint encoded = 0u;
        encoded |= ResolveFactionBits(state.Faction);
        encoded |= (state.MirrorY ? 1u : 0u) << MirrorYShift;
        // Each float is clamped to 0..1 and rounded to 0..255, so impact x must already be
        // normalized. Example: 0.25 stores 64, which decodes to about 0.251.
        encoded |= (Quantize01(state.ImpactX) & ByteMask) << ImpactXShift;
        encoded |= (Quantize01(state.BreakPulse) & ByteMask) << BreakPulseShift;
        encoded |= (Quantize01(state.RippleProgress) & ByteMask) << RippleProgressShift;
        return encoded;
    }

    private static byte Quantize01(float value)
    {
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
    }

    public static uint ExtractBits(uint value, int shift, uint mask)
    {
        return (value >> shift) & mask;
    }

    public static float DecodeByte01(uint value, int shift)
    {
        return ExtractBits(value, shift, ByteMask) / 255f;
    }

    public static BrickFaction DecodeFaction(uint value)
    {
        // Field value 3 is never encoded and decodes as Neutral.
        return ExtractBits(value, FactionShift, FactionMask) switch
        {
            1u => BrickFaction.Blue,
            2u => BrickFaction.Red,
            _ => BrickFaction.Neutral,
        };
    }

    private static uint ResolveFactionBits(BrickFaction faction)
    {
        return faction switch
        {
            BrickFaction.Blue => 1u,
            BrickFaction.Red => 2u,
            _ => 0u,
        };
    }
}
