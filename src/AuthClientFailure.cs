/// <summary>
/// Failure categories for auth client calls; unlike AccountClientFailure, there is no Unauthorized
/// member.
/// </summary>
public enum AuthClientFailure : byte
{
    Network = 0,
    Rejected = 1,
    RateLimited = 2,
    Server = 3,
    InvalidResponse = 4
}
