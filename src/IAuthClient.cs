/*
 * Obtains an AuthSession either anonymously or by exchanging a refresh token.
 */
using System.Threading;
using UnityEngine;

public interface IAuthClient
{
    Awaitable<AuthSession> SignInAnonymouslyAsync(CancellationToken cancellationToken);
    Awaitable<AuthSession> RefreshSessionAsync(
        string refreshToken,
        CancellationToken cancellationToken);
}
