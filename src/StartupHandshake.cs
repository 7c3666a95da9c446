/*
 * Runs one startup attempt in order: it settles any due local account action, resolves an auth
 * session through the coordinator, and then bootstraps the account with that session. An
 * Unauthorized bootstrap gets one session refresh and one repeated bootstrap. An account_not_found
 * rejection completes the deletion locally before the exception is rethrown. The result holds the
 * session that was used, the coordinator's initial resolution, the account, and whether a refresh
 * happened.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using UnityEngine;

/// <summary>
/// Resolves auth session, then guarantees the corresponding account row exists.
/// </summary>
public sealed class StartupHandshake : IStartupHandshake
{
    private readonly IAuthSessionCoordinator authSessionCoordinator;
    private readonly IAccountClient accountClient;
    private readonly IAuthSessionRepository sessionRepository;
    private readonly PlayerPrefsAccountDestructiveActionStateRepository destructiveActionStateRepository;

    public StartupHandshake(
        IAuthSessionCoordinator authSessionCoordinator,
        IAccountClient accountClient,
        IAuthSessionRepository sessionRepository,
        PlayerPrefsAccountDestructiveActionStateRepository destructiveActionStateRepository)
    {
        this.authSessionCoordinator = authSessionCoordinator
                                      ?? throw new ArgumentNullException(nameof(authSessionCoordinator));
        this.accountClient = accountClient ?? throw new ArgumentNullException(nameof(accountClient));
        this.sessionRepository = sessionRepository ?? throw new ArgumentNullException(nameof(sessionRepository));
        this.destructiveActionStateRepository = destructiveActionStateRepository
                                                ?? throw new ArgumentNullException(nameof(destructiveActionStateRepository));
    }

    public async Awaitable<StartupHandshakeResult> ExecuteAsync(CancellationToken cancellationToken)
    {
        // An already-cancelled token stops the attempt before the local action or any network call
        // runs.
        cancellationToken.ThrowIfCancellationRequested();

        // Runs with the current UTC time, before any session is resolved.
        AccountDestructiveActionLocalCompletion.ApplyDueLocalAction(
            sessionRepository,
            destructiveActionStateRepository,
            DateTimeOffset.UtcNow);

        // This is the manager's startup prerequisite. The caller/UI path must block normal game progression until this completes successfully.
        AuthSessionStartupResult sessionResult = await authSessionCoordinator
            .ResolveSessionAsync(cancellationToken);
        if (sessionResult == null) throw new InvalidOperationException("Session coordinator returned no startup result.");

        AuthSession session = sessionResult.Session;
        // Reported in the result. It stays false unless the Unauthorized path below runs.
        bool refreshedAfterUnauthorized = false;
        AccountBootstrapResult account;

        try
        {
            account = await accountClient.BootstrapAsync(session, cancellationToken);
        }
        catch (AccountClientException exception) when (exception.Failure == AccountClientFailure.Unauthorized)
        {
            // Only one refresh and one repeated bootstrap are tried. An exception from the second
            // BootstrapAsync leaves the method directly, because sibling catch clauses don't
            // handle exceptions thrown inside a catch block. A second Unauthorized is therefore
            // not refreshed again.
            AuthSession refreshed = await authSessionCoordinator.RefreshSessionAsync(session, cancellationToken);
            if (refreshed == null) throw new InvalidOperationException("Session coordinator returned no refreshed session.");

            session = refreshed;
            refreshedAfterUnauthorized = true;
            account = await accountClient.BootstrapAsync(session, cancellationToken);
        }
        catch (AccountClientException exception)
            when (exception.Failure == AccountClientFailure.Rejected
                  && string.Equals(exception.ErrorCode, "account_not_found", StringComparison.Ordinal))
        {
            // The error code is matched exactly and case-sensitively. The local completion runs
            // first, then the bare throw rethrows the original exception with its stack trace, so
            // the caller still sees the failure.
            AccountDestructiveActionLocalCompletion.CompleteImmediateDeletion();
            throw;
        }

        if (account == null) throw new InvalidOperationException("Account client returned no bootstrap result.");

        // The resolution comes from the first resolve, even when a refresh later replaced the
        // session.
        return new StartupHandshakeResult(
            session,
            sessionResult.Resolution,
            account,
            refreshedAfterUnauthorized);
    }
}
