/*
 * Packs a breaker's runtime visual state into the low 24 bits of a uint and provides helpers to
 * read each field back: bits 0-1 hold the faction, 2-9 the charge, 10-17 the pulse, 18 the pulse
 * direction, 19-22 the seed, and 23 a valid flag.
 */
using UnityEngine;

public readonly struct BreakerVisualState
{
    public BreakerVisualState(
        BrickFaction faction,
        float charge01,
        float pulse01,
        bool pulseOutward,
        byte seed)
    {
        Faction = faction;
        Charge01 = charge01;
        Pulse01 = pulse01;
        PulseOutward = pulseOutward;
        Seed = seed;
    }

    public BrickFaction Faction { get; }
    public float Charge01 { get; }
    public float Pulse01 { get; }
    public bool PulseOutward { get; }
    public byte Seed { get; }
}

public static class BreakerVisualStatePacker
{
    public const int FactionShift = 0;
    public const int ChargeShift = 2;
    public const int PulseShift = 10;
    public const int PulseDirectionShift = 18;
    public const int SeedShift = 19;
    public const int RuntimeValidShift = 23;

    public const uint FactionMask = 0x3u;
    public const uint ByteMask = 0xffu;
    public const uint NibbleMask = 0xfu;
    public const uint BitMask = 0x1u;

    public static uint Encode(BreakerVisualState state)
    {
        // The valid bit makes every encoded value nonzero, so HasRuntimeState can tell a neutral,
        // zero-charge state from no state. For example, Blue with charge 0.5, pulse 0, inward,
        // seed 0x1A gives 0x800000 | 1 | 128<<2 | 0xA<<19 = 0xD00201.
        uint packed = 1u << RuntimeValidShift;
        packed |= ResolveFactionBits(state.Faction);
        packed |= (QuantizeByte01(state.Charge01) & ByteMask)
                  << ChargeShift;
        packed |= (QuantizeByte01(state.Pulse01) & ByteMask)
                  << PulseShift;

        if (state.PulseOutward)
        {
            packed |= 1u << PulseDirectionShift;
        }

        // Only the seed's low four bits are kept; DecodeNibble01 scales them to 0..1, so 0xA reads
        // back as 10/15.
        packed |= (state.Seed & NibbleMask) << SeedShift;

        return packed;
    }

    private static byte QuantizeByte01(float value)
    {
        // Inputs are clamped first, so -0.2 gives 0 and 1.3 gives 255; 0.5 gives 127.5, which
        // rounds to 128, and DecodeByte01 then returns 128/255.
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
    }

    public static uint ExtractBits(uint value, int shift, uint mask)
    {
        return (value >> shift) & mask;
    }

    public static bool HasRuntimeState(uint value)
    {
        return ExtractBits(value, RuntimeValidShift, BitMask) != 0u;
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
        // Code 3 is never produced by ResolveFactionBits and decodes as Neutral, the same as 0.
        return ExtractBits(value, FactionShift, FactionMask) switch
        {
            1u => BrickFaction.Blue,
            2u => BrickFaction.Red,
            _ => BrickFaction.Neutral
        };
    }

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
