/*
 * Holds a field skin id. The constructor trims it and turns a null or blank value into "default",
 * so a value built through it always reports IsConfigured; only a default struct or a direct write
 * to the field leaves it unset.
 */
using System;

[Serializable]
public struct FieldVisualLoadout
{
    public string fieldSkinId;

    public FieldVisualLoadout(string fieldSkinId)
    {
        this.fieldSkinId = NormalizeSkinId(fieldSkinId);
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(fieldSkinId);

    public FieldVisualLoadout Sanitized() => new FieldVisualLoadout(fieldSkinId);

    public static FieldVisualLoadout CreateDefault() => new FieldVisualLoadout("default");

    private static string NormalizeSkinId(string value)
        => string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();
}
