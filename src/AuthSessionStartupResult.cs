using System;

/// <summary>
/// The session that start-up settled on and how it was obtained.
/// </summary>
public sealed class AuthSessionStartupResult
{
    public AuthSession Session { get; }
    public AuthSessionResolution Resolution { get; }

    public AuthSessionStartupResult(AuthSession session, AuthSessionResolution resolution)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Resolution = resolution;
    }
}
