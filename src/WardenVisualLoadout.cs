/*
 * Serializable pair of warden and skin ids that the constructor trims, putting "equalizer" or
 * "default" in place of blank values.
 */
using System;

[Serializable]
public struct WardenVisualLoadout
{
    public WardenVisualLoadout(string? wardenId, string? wardenSkinId)
    {
        this.wardenId = NormalizeWardenId(wardenId);
        this.wardenSkinId = NormalizeSkinId(wardenSkinId);
    }

    public string wardenId;
    public string wardenSkinId;

    /// <summary>
    /// False for a default-initialized struct, whose fields are null. A value built with the
    /// constructor is always configured.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(wardenId);

    /// <summary>
    /// Runs normalization again for fields that were set directly or deserialized.
    /// </summary>
    public WardenVisualLoadout Sanitized()
    {
        return new WardenVisualLoadout(wardenId, wardenSkinId);
    }

    public static WardenVisualLoadout CreateDefault()
    {
        return new WardenVisualLoadout("equalizer", "default");
    }

    private static string NormalizeWardenId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "equalizer" : value.Trim();
    }

    private static string NormalizeSkinId(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
    }
}
