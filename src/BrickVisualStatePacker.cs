/*
 * Packs a brick's look into one 32-bit shader user value. BrickVisualState carries faction, crown
 * flag, damage, conversion, hit pulse, impact angle and seed. Encode quantizes these and shifts
 * them into fixed bit fields, and the public shifts, masks and decode helpers read the same fields
 * back.
 */
using UnityEngine;

public readonly struct BrickVisualState
{
    public BrickFaction Faction { get; }
    public bool IsCrown { get; }
    public float Damage01 { get; }
    public float Conversion01 { get; }
    public float HitPulse01 { get; }
    public float ImpactAngle01 { get; }
    public byte Seed { get; }

    public BrickVisualState(
        BrickFaction faction,
        bool isCrown,
        float damage01,
        float conversion01,
        float hitPulse01,
        float impactAngle01,
        byte seed)
    {
        Faction = faction;
        IsCrown = isCrown;
        Damage01 = damage01;
        Conversion01 = conversion01;
        HitPulse01 = hitPulse01;
        ImpactAngle01 = impactAngle01;
        Seed = seed;
    }
}

public static class BrickVisualStatePacker
{
    /// <summary>
    /// Layout from bit 0: faction 2 bits, crown 1, reserved 1 (never set by Encode), damage 8,
    /// conversion 8, hit pulse 4, impact angle 4, seed 4, filling all 32 bits.
    /// </summary>
    public const int FactionShift = 0;
    public const int CrownShift = 2;
    public const int ReservedShift = 3;
    public const int DamageShift = 4;
    public const int ConversionShift = 12;
    public const int HitPulseShift = 20;
    public const int ImpactAngleShift = 24;
    public const int SeedShift = 28;

    public const uint FactionMask = 0x3u;
    public const uint CrownMask = 0x1u;
    public const uint ReservedMask = 0x1u;
    public const uint ByteMask = 0xFFu;
    public const uint NibbleMask = 0xFu;

    public static uint Encode(BrickVisualState state)
    {
        uint encoded = 0u;
        encoded |= ResolveFactionBits(state.Faction);
        if (state.IsCrown)
        {
            encoded |= CrownMask << CrownShift;
        }

        // Example: Blue, crowned, with damage 0.75 packs as 1 | 1<<2 | 191<<4 = 3061, with all
        // other fields zero.
        encoded |= (Quantize01(state.Damage01) & ByteMask) << DamageShift;
        encoded |= (Quantize01(state.Conversion01) & ByteMask) << ConversionShift;
        // Four-bit fields keep 16 levels: a pulse of 0.75 stores 11, which decodes to about 0.733.
        encoded |= (QuantizeNibble01(state.HitPulse01) & NibbleMask) << HitPulseShift;
        // An angle of 0.97 rounds to 15, which decodes to 1.0, the same direction as 0.
        encoded |= (QuantizeNibble01(state.ImpactAngle01) & NibbleMask) << ImpactAngleShift;
        encoded |= (state.Seed & NibbleMask) << SeedShift;
        return encoded;
    }

    private static byte Quantize01(float value)
    {
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
    }

    private static byte QuantizeNibble01(float value)
    {
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 15f);
    }

    public static uint ExtractBits(uint value, int shift, uint mask)
    {
        return (value >> shift) & mask;
    }

    public static float DecodeByte01(uint value, int shift)
    {
        return ExtractBits(value, shift, ByteMask) / 255f;
    }

    public static float DecodeNibble01(uint value, int shift)
    {
        return ExtractBits(value, shift, NibbleMask) / 15f;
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
