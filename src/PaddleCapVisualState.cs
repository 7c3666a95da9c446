/*
 * Packs a paddle cap's faction and flash strength into one uint for SetShaderUserValue. Faction
 * takes bits 0–1 and quantized strength takes bits 2–9. For example, Red with strength 1.8 gives
 * 1.8/4 = 0.45, then 0.45 × 255 = 114.75, which rounds to 115. The result is 2 | (115 << 2) = 462,
 * and the strength decodes back to about 1.804. The largest possible result is 1022, so callers
 * can use uint.MaxValue as a "nothing written yet" marker.
 */
using UnityEngine;

public readonly struct PaddleCapVisualState
{
    public PaddleCapVisualState(BrickFaction faction, float hitStrength)
    {
        Faction = faction;
        HitStrength = hitStrength;
    }

    public BrickFaction Faction { get; }
    public float HitStrength { get; }
}

public static class PaddleCapVisualStatePacker
{
    public const int FactionShift = 0;
    public const int HitStrengthShift = 2;
    public const float MaxHitStrength = 4f;
    public const uint FactionMask = 0x3;
    public const uint ByteMask = 0xFF;

    public static uint Encode(PaddleCapVisualState state)
    {
        return 0u
            | ResolveFactionBits(state.Faction)
            | ((QuantizeHitStrength(state.HitStrength) & ByteMask) << HitStrengthShift);
    }

    public static byte Quantize01(float value)
    {
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * ByteMask);
    }

    /// <summary>
    /// Strength is divided by MaxHitStrength and clamped to 0..1, so anything at or above 4 encodes
    /// as 255 and anything at or below 0 encodes as 0.
    /// </summary>
    public static byte QuantizeHitStrength(float value)
    {
        return Quantize01(value / MaxHitStrength);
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
    /// Factions other than Blue and Red encode as 0 and decode as Neutral.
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
