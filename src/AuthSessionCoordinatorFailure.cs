/// <summary>
/// Failure reasons for the session coordinator; IdentityMismatch is the only defined member.
/// </summary>
public enum AuthSessionCoordinatorFailure : byte
{
    IdentityMismatch = 0
}
