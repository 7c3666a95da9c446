using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// Picks the start-up session from storage and the auth client, and stores every session it
/// obtains so the next launch restores it.
/// </summary>
public sealed class AuthSessionCoordinator : IAuthSessionCoordinator
{
    /// <summary>
    /// A stored session this close to expiry is refreshed up front rather than failing on the
    /// first API call.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private readonly IAuthClient authClient;
    private readonly IAuthSessionRepository sessionRepository;

    public AuthSessionCoordinator(IAuthClient authClient, IAuthSessionRepository sessionRepository)
    {
        this.authClient = authClient ?? throw new ArgumentNullException(nameof(authClient));
        this.sessionRepository = sessionRepository ?? throw new ArgumentNullException(nameof(sessionRepository));
    }

    public async Awaitable<AuthSessionStartupResult> ResolveSessionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!sessionRepository.TryLoad(out AuthSession stored))
        {
            AuthSession created = await authClient.SignInAnonymouslyAsync(cancellationToken);
            return Store(created, AuthSessionResolution.CreatedAnonymous);
        }

        if (!stored.RequiresRefresh(DateTimeOffset.UtcNow, RefreshMargin))
        {
            return new AuthSessionStartupResult(stored, AuthSessionResolution.Restored);
        }

        try
        {
            AuthSession refreshed = await RefreshSessionAsync(stored, cancellationToken);
            return new AuthSessionStartupResult(refreshed, AuthSessionResolution.Refreshed);
        }
        catch (AuthClientException exception) when (exception.Failure == AuthClientFailure.Rejected)
        {
            // The server no longer honours the stored refresh token, so the device starts over as
            // a new guest; network and server failures propagate so a retry can keep the session.
            Debug.LogWarning($"[AuthSessionCoordinator] Stored session was rejected ({exception.ErrorCode}); signing in anonymously.");
            sessionRepository.Clear();
            AuthSession replacement = await authClient.SignInAnonymouslyAsync(cancellationToken);
            return Store(replacement, AuthSessionResolution.ReplacedRejectedSession);
        }
    }

    public async Awaitable<AuthSession> RefreshSessionAsync(AuthSession currentSession, CancellationToken cancellationToken)
    {
        if (currentSession == null)
        {
            throw new ArgumentNullException(nameof(currentSession));
        }

        AuthSession refreshed = await authClient.RefreshSessionAsync(currentSession.RefreshToken, cancellationToken);
        // A refresh must keep the user; another id would silently swap the account under the
        // caller, so it is refused and nothing is stored.
        if (!string.Equals(refreshed.UserId, currentSession.UserId, StringComparison.OrdinalIgnoreCase))
        {
            throw new AuthSessionCoordinatorException(
                AuthSessionCoordinatorFailure.IdentityMismatch,
                "Refreshed session belongs to a different user.");
        }

        sessionRepository.Save(refreshed);
        return refreshed;
    }

    public void ClearSession()
    {
        sessionRepository.Clear();
    }

    private AuthSessionStartupResult Store(AuthSession session, AuthSessionResolution resolution)
    {
        sessionRepository.Save(session);
        return new AuthSessionStartupResult(session, resolution);
    }
}
