/*
 * Holds a brick skin id. The constructor trims it and turns null or blank into "default", so only
 * a default struct or a direct field write is unconfigured.
 */
using System;

[Serializable]
public struct BrickVisualLoadout
{
    public string brickSkinId;

    public BrickVisualLoadout(string brickSkinId)
    {
        this.brickSkinId = NormalizeSkinId(brickSkinId);
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(brickSkinId);

    public BrickVisualLoadout Sanitized()
    {
        return new BrickVisualLoadout(brickSkinId);
    }

    public static BrickVisualLoadout CreateDefault()
    {
        return new BrickVisualLoadout("default");
    }

    private static string NormalizeSkinId(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
    }
}
