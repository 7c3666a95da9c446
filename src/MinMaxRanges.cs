/*
 * Defines serializable min/max range types for float, int and Vector3, with interpolation, inverse
 * interpolation, clamping, remapping and random sampling. Two PropertyAttribute classes carry
 * limit, clamp, lock and slider options for inspector fields. The structs store min and max
 * exactly as given, and most methods pass them straight to Mathf, so reversed ranges follow
 * Mathf's rules. The seeded float sampler and the Vector3 Clamp and RandomInBox order the bounds
 * themselves. The attributes only store settings and apply none of them.
 */
using System;
using UnityEngine;

[Serializable]
public struct MinMaxFloat
{
    public float min;
    public float max;

    public MinMaxFloat(float min, float max)
    {
        this.min = min;
        this.max = max;
    }

    /// <summary>
    /// Produces a zero-width range, for which Range is 0 and Clamp always returns that value.
    /// </summary>
    public MinMaxFloat(float value) : this(value, value)
    {
    }

    public readonly float Lerp01(float t)
    {
        return Mathf.Lerp(min, max, t);
    }

    /// <summary>
    /// Maps t from [-1, 1] onto [0, 1] first: t = -1 gives min, 0 gives Midpoint, and 1 gives max.
    /// Values beyond that are clamped by Mathf.Lerp.
    /// </summary>
    public readonly float LerpNeg1Pos1(float t)
    {
        return Mathf.Lerp(min, max, (t + 1f) * 0.5f);
    }

    public readonly float LerpUnclamped(float t)
    {
        return Mathf.LerpUnclamped(min, max, t);
    }

    /// <summary>
    /// Returns 0 when min equals max, following Mathf.InverseLerp.
    /// </summary>
    public readonly float InverseLerp(float value)
    {
        return Mathf.InverseLerp(min, max, value);
    }

    public readonly float Clamp(float value)
    {
        return Mathf.Clamp(value, min, max);
    }

    public readonly float RandomValue()
    {
        return UnityEngine.Random.Range(min, max);
    }

    // Deterministic sample from a caller-owned System.Random stream.
    public readonly float RandomValue(System.Random prng)
    {
        // Bounds are ordered first, so [5, 2] samples between 2 and 5. When they are approximately
        // equal, the lower bound is returned without drawing from prng, so the stream does not
        // advance.
        float lo = min, hi = max;
        if (hi < lo) { float t = lo; lo = hi; hi = t; }
        return Mathf.Approximately(lo, hi) ? lo : Mathf.Lerp(lo, hi, (float)prng.NextDouble());
    }

    public readonly float Range => max - min;
    public readonly float Midpoint => (min + max) * 0.5f;

    public readonly float LerpClamped(float t)
    {
        return Mathf.Lerp(min, max, Mathf.Clamp01(t));
    }

    public readonly float LerpClampedDescending(float t)
    {
        // Runs the range backwards: t = 0 gives max and t = 1 gives min.
        return Mathf.Lerp(max, min, Mathf.Clamp01(t));
    }

    /// <summary>
    /// For example, Remap(5, 0, 10) on [100, 200] takes InverseLerp 0.5 and returns 150. Source
    /// values outside srcMin..srcMax clamp to min or max.
    /// </summary>
    public readonly float Remap(float value, float srcMin, float srcMax)
    {
        return Mathf.Lerp(min, max, Mathf.InverseLerp(srcMin, srcMax, value));
    }

    public override readonly string ToString()
    {
        return $"[{min}, {max}]";
    }
}

public sealed class MinMaxFloatOptionsAttribute : PropertyAttribute
{
    public bool useLimits;
    public float limitMin, limitMax;

    public bool clampMin;
    public float minLower, minUpper;

    public bool clampMax;
    public float maxLower, maxUpper;

    public bool lockMin;
    public float lockedMin;

    public bool lockMax;
    public float lockedMax;

    public bool showSlider = true;

    /// <summary>
    /// The parameterless form leaves every option off except showSlider. Only the two-argument
    /// constructor sets useLimits.
    /// </summary>
    public MinMaxFloatOptionsAttribute() { }

    public MinMaxFloatOptionsAttribute(float limitMin, float limitMax)
    {
        useLimits = true;
        this.limitMin = limitMin;
        this.limitMax = limitMax;
    }
}

[Serializable]
public struct MinMaxInt
{
    public int min;
    public int max;

    public MinMaxInt(int min, int max)
    {
        this.min = min;
        this.max = max;
    }

    public MinMaxInt(int value) : this(value, value)
    {
    }

    public readonly int Lerp01(float t)
    {
        // Mathf.RoundToInt returns the even integer on halves, so [0, 5] at t = 0.5 gives 2.5,
        // which rounds to 2.
        return Mathf.RoundToInt(Mathf.Lerp(min, max, t));
    }

    public readonly int LerpNeg1Pos1(float t)
    {
        return Mathf.RoundToInt(Mathf.Lerp(min, max, (t + 1f) * 0.5f));
    }

    public readonly float InverseLerp(int value)
    {
        return Mathf.InverseLerp(min, max, value);
    }

    public readonly int Clamp(int value)
    {
        return Mathf.Clamp(value, min, max);
    }

    public readonly int RandomValue()
    {
        // Integer Random.Range excludes its upper bound, so adding 1 makes max reachable: [1, 6]
        // yields 1 through 6.
        return UnityEngine.Random.Range(min, max + 1);
    }

    public readonly int Range => max - min;
    /// <summary>
    /// Integer division truncates toward zero, so [1, 4] gives 2 and [-3, 0] gives -1.
    /// </summary>
    public readonly int Midpoint => (min + max) / 2;

    public readonly int LerpClamped(float t)
    {
        return Mathf.RoundToInt(Mathf.Lerp(min, max, Mathf.Clamp01(t)));
    }

    public readonly int Remap(float value, float srcMin, float srcMax)
    {
        return Mathf.RoundToInt(Mathf.Lerp(min, max, Mathf.InverseLerp(srcMin, srcMax, value)));
    }

    public override readonly string ToString()
    {
        return $"[{min}, {max}]";
    }
}

public sealed class MinMaxIntOptionsAttribute : PropertyAttribute
{
    public bool useLimits;
    public int limitMin, limitMax;

    public bool clampMin;
    public int minLower, minUpper;

    public bool clampMax;
    public int maxLower, maxUpper;

    public bool lockMin;
    public int lockedMin;

    public bool lockMax;
    public int lockedMax;

    public bool showSlider = true;

    public MinMaxIntOptionsAttribute() { }

    public MinMaxIntOptionsAttribute(int limitMin, int limitMax)
    {
        useLimits = true;
        this.limitMin = limitMin;
        this.limitMax = limitMax;
    }
}

[Serializable]
public struct MinMaxVector3
{
    public Vector3 min;
    public Vector3 max;

    public MinMaxVector3(Vector3 min, Vector3 max)
    {
        this.min = min;
        this.max = max;
    }

    public MinMaxVector3(Vector3 value) : this(value, value)
    {
    }

    /// <summary>
    /// Unlike the float version, t is clamped explicitly before the per-axis interpolation.
    /// </summary>
    public readonly Vector3 Lerp01(float t)
    {
        t = Mathf.Clamp01(t);
        return min + (t * (max - min));
    }

    public readonly Vector3 LerpNeg1Pos1(float t)
    {
        t = Mathf.Clamp(t, -1f, 1f);
        float r = (t + 1f) * 0.5f;
        return min + (r * (max - min));
    }

    public readonly Vector3 LerpUnclamped(float t)
    {
        return min + (t * (max - min));
    }

    /// <summary>
    /// Projects value onto the min-to-max segment and returns its clamped fraction. For example,
    /// with min (0,0,0) and max (10,0,0), the value (5,3,0) gives 0.5. A zero-length segment
    /// returns 0.
    /// </summary>
    public readonly float InverseLerp(Vector3 value)
    {
        Vector3 segment = max - min;
        float denom = Vector3.Dot(segment, segment);
        if (denom <= Mathf.Epsilon)
        {
            return 0f;
        }

        return Mathf.Clamp01(Vector3.Dot(value - min, segment) / denom);
    }

    /// <summary>
    /// Bounds are ordered per axis, so a box with min.x greater than max.x still clamps each axis
    /// correctly.
    /// </summary>
    public readonly Vector3 Clamp(Vector3 value)
    {
        float minX = Mathf.Min(min.x, max.x), maxX = Mathf.Max(min.x, max.x);
        float minY = Mathf.Min(min.y, max.y), maxY = Mathf.Max(min.y, max.y);
        float minZ = Mathf.Min(min.z, max.z), maxZ = Mathf.Max(min.z, max.z);

        return new Vector3(
            Mathf.Clamp(value.x, minX, maxX),
            Mathf.Clamp(value.y, minY, maxY),
            Mathf.Clamp(value.z, minZ, maxZ)
        );
    }

    public readonly Vector3 Delta => max - min;
    public readonly Vector3 Midpoint => min + (0.5f * (max - min));
    public readonly float Distance => (max - min).magnitude;

    public readonly Vector3 LerpClamped(float t)
    {
        return Lerp01(t);
    }

    /// <summary>
    /// Finds value's clamped fraction along srcMin to srcMax by projection and returns the point at
    /// that fraction on this range. A zero-length source segment returns min.
    /// </summary>
    public readonly Vector3 RemapProjected(Vector3 value, Vector3 srcMin, Vector3 srcMax)
    {
        Vector3 segment = srcMax - srcMin;
        float denom = Vector3.Dot(segment, segment);
        if (denom <= Mathf.Epsilon)
        {
            return min;
        }

        float t = Mathf.Clamp01(Vector3.Dot(value - srcMin, segment) / denom);
        return Lerp01(t);
    }

    /// <summary>
    /// Each axis is remapped on its own, so unlike RemapProjected the result can lie off the
    /// straight min-to-max line.
    /// </summary>
    public readonly Vector3 RemapPerComponent(Vector3 value, Vector3 srcMin, Vector3 srcMax)
    {
        float tx = Mathf.InverseLerp(srcMin.x, srcMax.x, value.x);
        float ty = Mathf.InverseLerp(srcMin.y, srcMax.y, value.y);
        float tz = Mathf.InverseLerp(srcMin.z, srcMax.z, value.z);
        return new Vector3(
            Mathf.Lerp(min.x, max.x, tx),
            Mathf.Lerp(min.y, max.y, ty),
            Mathf.Lerp(min.z, max.z, tz)
        );
    }

    public readonly Vector3 RandomInBox()
    {
        float minX = Mathf.Min(min.x, max.x), maxX = Mathf.Max(min.x, max.x);
        float minY = Mathf.Min(min.y, max.y), maxY = Mathf.Max(min.y, max.y);
        float minZ = Mathf.Min(min.z, max.z), maxZ = Mathf.Max(min.z, max.z);

        return new Vector3(
            UnityEngine.Random.Range(minX, maxX),
            UnityEngine.Random.Range(minY, maxY),
            UnityEngine.Random.Range(minZ, maxZ)
        );
    }

    /// <summary>
    /// Picks a point on the straight segment, whereas RandomInBox and RandomValue sample anywhere
    /// in the axis-aligned box.
    /// </summary>
    public readonly Vector3 RandomOnSegment()
    {
        return Lerp01(UnityEngine.Random.value);
    }

    public readonly Vector3 RandomValue()
    {
        return RandomInBox();
    }

    public override readonly string ToString()
    {
        return $"[{min} -> {max}]";
    }
}
