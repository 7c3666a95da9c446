/*
 * Converts ball damage into clamped integers and 0 to 1 fractions: Normalize maps the 100..400
 * range to 0..1, and FullNormalize maps 0..400.
 */
using UnityEngine;

public static class BallDamageUtility
{
    public const int MinimumDamage = 100;
    public const int MaximumDamage = 400;

    public static int Clamp(int damage)
    {
        // The lower bound is 0, not MinimumDamage.
        return Mathf.Clamp(damage, 0, MaximumDamage);
    }

    public static float Normalize(float damage)
    {
        return Mathf.InverseLerp(MinimumDamage, MaximumDamage, damage);
    }

    public static float Normalize(int damage)
    {
        return Normalize((float)damage);
    }

    public static float FullNormalize(float damage)
    {
        return Mathf.InverseLerp(0f, MaximumDamage, damage);
    }

    public static float FullNormalize(int damage)
    {
        return FullNormalize((float)damage);
    }

    /// <summary>
    /// A stack of 50 gives 150; negative stacks count as 0, and the result caps at 400.
    /// </summary>
    public static int ComboStackToDamage(int comboStack)
    {
        return Mathf.Clamp(MinimumDamage + Mathf.Max(0, comboStack), 0, MaximumDamage);
    }
}
