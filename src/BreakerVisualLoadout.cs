/*
 * Holds the chosen breaker skin id, turning null or blank ids into "default" and trimming others,
 * so "  ember " becomes "ember".
 */
using System;
using UnityEngine;

[Serializable]
public struct BreakerVisualLoadout
{
    public string breakerSkinId;

    public BreakerVisualLoadout(string breakerSkinId)
    {
        this.breakerSkinId = NormalizeSkinId(breakerSkinId);
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(breakerSkinId);

    /// <summary>
    /// A default struct or a direct field write skips the constructor, so this runs normalization
    /// again.
    /// </summary>
    public BreakerVisualLoadout Sanitized()
    {
        return new BreakerVisualLoadout(breakerSkinId);
    }

    public static BreakerVisualLoadout CreateDefault()
    {
        return new BreakerVisualLoadout("default");
    }

    private static string NormalizeSkinId(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
    }
}
