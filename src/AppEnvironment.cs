/// <summary>
/// Byte-backed build environments; only Development and Beta are defined.
/// </summary>
public enum AppEnvironment : byte
{
    Development = 0,
    Beta = 1
}
