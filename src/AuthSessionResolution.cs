/// <summary>
/// How a startup session was obtained: restored, refreshed, created anonymously, or replaced.
/// </summary>
public enum AuthSessionResolution : byte
{
    Restored = 0,
    Refreshed = 1,
    CreatedAnonymous = 2,
    ReplacedRejectedSession = 3
}
