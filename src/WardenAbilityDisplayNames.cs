/// <summary>
/// Maps warden ability kinds and warden id strings to the shared player-facing names held in these
/// constants, and returns an empty string for anything unmapped.
/// </summary>
public static class WardenAbilityDisplayNames
{
    public const string Nemesis = "Nemesis";
    public const string Lancer = "Lancer";
    public const string Ripper = "Ripper";
    public const string Cradle = "Cradle";
    public const string Hexer = "Hexer";

    public static string Resolve(WardenAbilityKind abilityKind)
    {
        switch (abilityKind)
        {
            case WardenAbilityKind.Equaliser: return Nemesis;
            case WardenAbilityKind.Missile: return Lancer;
            case WardenAbilityKind.Barrage: return Ripper;
            case WardenAbilityKind.Capture: return Cradle;
            case WardenAbilityKind.Disrupt: return Hexer;
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Ids are matched exactly and case-sensitively as written here, and they differ from the enum
    /// member names. Null or unknown ids give an empty string.
    /// </summary>
    public static string ResolveWardenId(string wardenId)
    {
        switch (wardenId)
        {
            case "equalizer": return Nemesis;
            case "missile": return Lancer;
            case "barrage": return Ripper;
            case "capture": return Cradle;
            case "disruptor": return Hexer;
            default: return string.Empty;
        }
    }

    public static string ResolveWardenId(string wardenId, string fallbackDisplayName)
    {
        // The fallback is used for any id that the single-argument overload doesn't map.
        string displayName = ResolveWardenId(wardenId);
        return string.IsNullOrWhiteSpace(displayName)
            ? fallbackDisplayName
            : displayName;
    }
}
