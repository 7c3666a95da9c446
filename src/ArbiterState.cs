/// <summary>
/// Mood and phase states for the Arbiter, stored as byte values.
/// </summary>
public enum ArbiterState : byte
{
    Idle = 0,
    Focused = 1,
    Excited = 2,
    MatchStart = 3,
    InMotion = 4,
    Victory = 5,
    Curious = 6,
    Disapproving = 7,
    Enraged = 8
}
