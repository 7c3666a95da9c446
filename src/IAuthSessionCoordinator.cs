/*
 * Coordinates the active session: resolves one at startup, refreshes a given session, and clears
 * it synchronously.
 */
using System.Threading;
using UnityEngine;

public interface IAuthSessionCoordinator
{
    Awaitable<AuthSessionStartupResult> ResolveSessionAsync(
        CancellationToken cancellationToken);

    Awaitable<AuthSession> RefreshSessionAsync(
        AuthSession currentSession,
        CancellationToken cancellationToken);

    void ClearSession();
}
