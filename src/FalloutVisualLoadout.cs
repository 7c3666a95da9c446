/*
 * Holds a fallout skin id. Construction trims it and turns null or blank into "default", so
 * IsConfigured is false only for a default struct or a field set directly.
 */
using System;

[Serializable]
public struct FalloutVisualLoadout
{
    public string falloutSkinId;

    public FalloutVisualLoadout(string falloutSkinId)
    {
        this.falloutSkinId = NormalizeSkinId(falloutSkinId);
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(falloutSkinId);

    public FalloutVisualLoadout Sanitized()
    {
        return new FalloutVisualLoadout(falloutSkinId);
    }

    public static FalloutVisualLoadout CreateDefault()
    {
        return new FalloutVisualLoadout("default");
    }

    private static string NormalizeSkinId(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
    }
}
