/*
 * Packs the state a paddle beam shader needs into one 32-bit value that can be passed to the
 * renderer with SetShaderUserValue. Faction takes bits 0–1, hit X bits 2–9, hit strength bits
 * 10–17, pulse progress bits 18–25 and pulse strength bits 26–31. The Decode helpers read the same
 * fields back using the same shift and mask constants, so any change to a shift or mask must be
 * made on both sides.
 */
using UnityEngine;

public readonly struct PaddleBeamVisualState
{
    public PaddleBeamVisualState(BrickFaction faction, float hitX, float hitStrength, float pulseProgress, float pulseStrength)
    {
        Faction = faction;
        HitX = hitX;
        HitStrength = hitStrength;
        PulseProgress = pulseProgress;
        PulseStrength = pulseStrength;
    }

    public BrickFaction Faction { get; }
    public float HitX { get; }
    public float HitStrength { get; }
    public float PulseProgress { get; }
    public float PulseStrength { get; }
}

public static class PaddleBeamVisualStatePacker
{
    /// <summary>
    /// The fields do not overlap. The 6-bit pulse-strength field at shift 26 ends exactly at bit
    /// 31, so a wider mask there would overflow the uint.
    /// </summary>
    public const int FactionShift = 0;
    public const int HitXShift = 2;
    public const int HitStrengthShift = 10;
    public const int PulseProgressShift = 18;
    public const int PulseStrengthShift = 26;
    public const float MaxHitStrength = 4f;
    public const float MaxPulseStrength = 2f;
    public const uint FactionMask = 0x3;
    public const uint ByteMask = 0xFF;
    public const uint PulseStrengthMask = 0x3F;

    public static uint Encode(PaddleBeamVisualState state)
    {
        // Each field is masked again before shifting, so an out-of-range quantized value cannot
        // spill into its neighbour. For example, HitStrength 2 gives 2/4 = 0.5, then 0.5 × 255 =
        // 127.5, which rounds to 128; it is stored at bit 10 and decodes to about 2.008.
        return 0u
            | ResolveFactionBits(state.Faction)
            | ((Quantize01(state.HitX) & ByteMask) << HitXShift)
            | ((QuantizeRange(state.HitStrength, MaxHitStrength, ByteMask) & ByteMask) << HitStrengthShift)
            | ((Quantize01(state.PulseProgress) & ByteMask) << PulseProgressShift)
            | ((QuantizeRange(state.PulseStrength, MaxPulseStrength, PulseStrengthMask) & PulseStrengthMask) << PulseStrengthShift);
    }

    public static byte Quantize01(float value)
    {
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * ByteMask);
    }

    /// <summary>
    /// Clamps value/maxValue to 0..1 before scaling, so negative values become 0 and values above
    /// maxValue saturate. For example, PulseStrength 1 gives 0.5 × 63 = 31.5, which rounds to 32
    /// and decodes to about 1.016.
    /// </summary>
    public static byte QuantizeRange(float value, float maxValue, uint quantizedMax)
    {
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value / maxValue) * quantizedMax);
    }

    public static uint ExtractBits(uint value, int shift, uint mask)
    {
        return (value >> shift) & mask;
    }

    public static float DecodeByte01(uint value, int shift)
    {
        return ExtractBits(value, shift, ByteMask) / (float)ByteMask;
    }

    public static float DecodeHitStrength(uint value)
    {
        return DecodeByte01(value, HitStrengthShift) * MaxHitStrength;
    }

    public static float DecodePulseStrength(uint value)
    {
        return (ExtractBits(value, PulseStrengthShift, PulseStrengthMask) / (float)PulseStrengthMask) * MaxPulseStrength;
    }

    /// <summary>
    /// Codes 0 and 3 both decode to Neutral, because only 1 and 2 are assigned.
    /// </summary>
    public static BrickFaction DecodeFaction(uint value)
    {
        return ExtractBits(value, FactionShift, FactionMask) switch
        {
            1 => BrickFaction.Blue,
            2 => BrickFaction.Red,
            _ => BrickFaction.Neutral
        };
    }

    /// <summary>
    /// Any faction other than Blue or Red is encoded as 0, which DecodeFaction reads back as
    /// Neutral.
    /// </summary>
    private static uint ResolveFactionBits(BrickFaction faction)
    {
        return faction switch
        {
            BrickFaction.Blue => 1u,
            BrickFaction.Red => 2u,
            _ => 0u
        };
    }
}
