/*
 * Packs a wall's visual state into one uint: bit 0 is the mirror flag, bits 1–8 the impact height,
 * 9–16 the strength and 17–24 the elapsed time, each quantized to a byte. The decode helpers
 * reverse the quantization, so decoded values differ from the inputs by up to about one 255th of
 * their range.
 */
using UnityEngine;

public readonly struct WallVisualState
{
    public bool MirrorX { get; }
    public float ImpactY { get; }
    public float ImpactStrength { get; }
    public float ImpactElapsed { get; }

    public WallVisualState(bool mirrorX, float impactY, float impactStrength, float impactElapsed)
    {
        MirrorX = mirrorX;
        ImpactY = impactY;
        ImpactStrength = impactStrength;
        ImpactElapsed = impactElapsed;
    }
}

public static class WallVisualStatePacker
{
    /// <summary>
    /// Wall counts elapsed time in seconds up to this cap, which also sets the elapsed range for
    /// quantizing.
    /// </summary>
    public const float MaxImpactElapsed = 2f;

    public const int MirrorXShift = 0;
    public const int ImpactYShift = 1;
    public const int ImpactStrengthShift = 9;
    public const int ImpactElapsedShift = 17;

    public const uint FlagMask = 0x1;
    public const uint ByteMask = 0xff;

    public static uint Encode(WallVisualState state)
    {
        var packed = 0u;
        packed |= state.MirrorX ? 1u << MirrorXShift : 0u;
        packed |= (Quantize01(state.ImpactY) & ByteMask) << ImpactYShift;
        packed |= (Quantize01(state.ImpactStrength) & ByteMask) << ImpactStrengthShift;
        packed |= (QuantizeImpactElapsed(state.ImpactElapsed) & ByteMask) << ImpactElapsedShift;
        return packed;
    }

    public static byte Quantize01(float value)
    {
        // Values are clamped to 0..1 first; 0.75 gives 191.25, rounded to 191.
        return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * ByteMask);
    }

    public static byte QuantizeImpactElapsed(float value)
    {
        // Elapsed time is scaled by the cap: 0.5 s becomes 0.25, then 64.
        return Quantize01(value / MaxImpactElapsed);
    }

    public static uint ExtractBits(uint value, int shift, uint mask)
    {
        return (value >> shift) & mask;
    }

    public static float DecodeByte01(uint value, int shift)
    {
        return ExtractBits(value, shift, ByteMask) / (float)ByteMask;
    }

    public static float DecodeImpactElapsed(uint value)
    {
        // Byte 64 decodes to 64 / 255 × 2, about 0.502 seconds.
        return DecodeByte01(value, ImpactElapsedShift) * MaxImpactElapsed;
    }
}
