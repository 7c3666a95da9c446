/*
 * Wraps one IStartupHandshake in a state machine: NotStarted, then Running, then Succeeded, Failed
 * or Cancelled. After success, every call returns the cached result without running the handshake
 * again. After a failure or cancellation, the next call runs it again.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using UnityEngine;

/// <summary>
/// Runs the startup handshake until it has succeeded once for the current application session.
/// Later callers may read the current state/result without starting another handshake.
/// </summary>
public sealed class StartupHandshakeRunner
{
    private readonly IStartupHandshake handshake;

    public StartupHandshakeState State { get; private set; }
    public StartupHandshakeResult Result { get; private set; }
    public Exception Failure { get; private set; }

    public StartupHandshakeRunner(IStartupHandshake handshake)
    {
        this.handshake = handshake ?? throw new ArgumentNullException(nameof(handshake));
    }

    public async Awaitable<StartupHandshakeResult> RunAsync(CancellationToken cancellationToken)
    {
        // Result is set only on success, so in every other state it is null.
        if (State == StartupHandshakeState.Succeeded) return Result;

        if (State == StartupHandshakeState.Running)
            throw new InvalidOperationException("Startup handshake is already running.");

        // Checked before any state changes, so an already-cancelled token leaves the previous
        // state and failure in place.
        cancellationToken.ThrowIfCancellationRequested();

        State = StartupHandshakeState.Running;
        Failure = null;
        try
        {
            var result = await handshake.ExecuteAsync(cancellationToken);
            // A cancellation that arrives after the handshake returned discards its result and
            // ends in Cancelled.
            cancellationToken.ThrowIfCancellationRequested();

            if (result == null) throw new InvalidOperationException("Startup handshake returned no result.");

            Result = result;
            State = StartupHandshakeState.Succeeded;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException, whichever token raised it, counts as Cancelled and
            // leaves Failure null.
            State = StartupHandshakeState.Cancelled;
            throw;
        }
        catch (Exception exception)
        {
            Failure = exception;
            State = StartupHandshakeState.Failed;
            throw;
        }
    }
}

/// <summary>
/// Initial startup handshake outcome. Both the auth session and account row are available.
/// </summary>
public sealed class StartupHandshakeResult
{
    public AuthSession Session { get; }
    public AuthSessionResolution InitialSessionResolution { get; }
    public AccountBootstrapResult Account { get; }
    public bool RefreshedAfterUnauthorized { get; }

    public StartupHandshakeResult(
        AuthSession session,
        AuthSessionResolution initialSessionResolution,
        AccountBootstrapResult account,
        bool refreshedAfterUnauthorized)
    {
        // Session and account are required. The resolution and the refresh flag are stored as
        // given.
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Account = account ?? throw new ArgumentNullException(nameof(account));
        InitialSessionResolution = initialSessionResolution;
        RefreshedAfterUnauthorized = refreshedAfterUnauthorized;
    }
}
