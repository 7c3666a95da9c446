/*
 * Unity component that owns the startup handshake for its scene. It waits until the privacy notice
 * is acknowledged, builds the handshake's clients from the assigned environment config, and runs
 * it through a StartupHandshakeRunner, which holds the state this class exposes. Success and
 * failure are published through events, and subscriber exceptions are logged rather than rethrown.
 * RetryAsync reuses the current runner, while RestartAsync builds a fresh one.
 */
using System;
using System.Threading;
using UnityEngine;

/// <summary>
/// Runs once at application startup and exposes the completed session/account snapshot.
/// </summary>
[DisallowMultipleComponent]
public sealed class StartupHandshakeProvider : MonoBehaviour
{
    [SerializeField] private AppEnvironmentProvider environmentProvider;
    /// <summary>
    /// Cancelled and disposed in OnDestroy. It is linked into every run, so destroying the
    /// component cancels work in flight.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();

    private StartupHandshakeRunner runner;

    public event Action<StartupHandshakeResult> Succeeded;

    public event Action<Exception> Failed;

    /// <summary>
    /// Before the first run there is no runner, so State reads NotStarted and Result and Failure
    /// read null.
    /// </summary>
    public StartupHandshakeState State => runner != null ? runner.State : StartupHandshakeState.NotStarted;
    public StartupHandshakeResult Result => runner != null ? runner.Result : null;
    public Exception Failure => runner != null ? runner.Failure : null;
    public bool IsReady => State == StartupHandshakeState.Succeeded;

    /// <summary>
    /// Unity calls this as async void and nothing awaits it, so every exception is caught here. It
    /// polls once per frame until the notice is acknowledged, and a cancellation caused by
    /// destroying the component is swallowed silently.
    /// </summary>
    private async void Start()
    {
        try
        {
            while (!StartupPrivacyNoticePrefs.HasAcknowledged)
                await Awaitable.NextFrameAsync(lifetimeCancellation.Token);

            await ExecuteAsync(CancellationToken.None);
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Debug.LogException(exception, this);
        }
    }

    private void OnDestroy()
    {
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Reuses the existing runner, whose RunAsync clears the old failure and runs the same
    /// handshake again. Before any run, State is NotStarted, so this throws.
    /// </summary>
    public Awaitable<StartupHandshakeResult> RetryAsync(CancellationToken cancellationToken)
    {
        if (State != StartupHandshakeState.Failed && State != StartupHandshakeState.Cancelled)
            throw new InvalidOperationException("Startup can only be retried after failure or cancellation.");

        return ExecuteAsync(cancellationToken);
    }

    /// <summary>Starts a fresh handshake unless one is already running.</summary>
    public Awaitable<StartupHandshakeResult> RestartAsync(CancellationToken cancellationToken)
    {
        if (State == StartupHandshakeState.Running)
            throw new InvalidOperationException("Startup handshake is already running.");

        // Replacing the runner discards a Succeeded state, so session resolution and account
        // bootstrap run again.
        runner = new StartupHandshakeRunner(CreateHandshake());
        return ExecuteAsync(cancellationToken);
    }

    private async Awaitable<StartupHandshakeResult> ExecuteAsync(CancellationToken cancellationToken)
    {
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            lifetimeCancellation.Token);
        // This is outside the try. If building the handshake throws, Failed is not raised and
        // State stays NotStarted.
        var currentRunner = GetOrCreateRunner();
        try
        {
            var result = await currentRunner.RunAsync(linkedCancellation.Token);
            Debug.Log($"Startup handshake succeeded. SessionResolution={result.InitialSessionResolution}; " +
                      $"AccountCreated={result.Account.Created}; RefreshedAfterUnauthorized={result.RefreshedAfterUnauthorized}.", this);
            // A subscriber exception would otherwise fall into the catch below and report a
            // successful handshake as failed.
            InvokeSucceeded(result);
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without raising Failed.
            throw;
        }
        catch (Exception exception)
        {
            InvokeFailed(exception);
            throw;
        }
    }

    private StartupHandshakeRunner GetOrCreateRunner()
    {
        if (runner != null) return runner;

        runner = new StartupHandshakeRunner(CreateHandshake());
        return runner;
    }

    /// <summary>
    /// Builds a new object graph on every call. One HTTP client serves both the auth and account
    /// calls, and the same session repository goes to the coordinator and to the handshake.
    /// </summary>
    private IStartupHandshake CreateHandshake()
    {
        if (environmentProvider == null)
            throw new InvalidOperationException("App environment provider has not been assigned.");

        var environment = environmentProvider.Config;
        IJsonHttpClient httpClient = new UnityWebRequestJsonHttpClient();
        var authHttpClient = new SupabaseAuthClient(
            environment.SupabaseUrl,
            environment.SupabasePublishableKey,
            httpClient);
        var sessionRepository = new PlayerPrefsAuthSessionRepository(environment.SupabaseProjectRef);
        var sessionCoordinator = new AuthSessionCoordinator(authHttpClient, sessionRepository);
        var accountHttpClient = new AccountClient(environment.ApiBaseUrl, httpClient);
        var destructiveActionStateRepository = new PlayerPrefsAccountDestructiveActionStateRepository();
        return new StartupHandshake(
            sessionCoordinator,
            accountHttpClient,
            sessionRepository,
            destructiveActionStateRepository);
    }

    private void InvokeSucceeded(StartupHandshakeResult result)
    {
        try { Succeeded?.Invoke(result); }
        catch (Exception exception) { Debug.LogException(exception, this); }
    }

    private void InvokeFailed(Exception failure)
    {
        try { Failed?.Invoke(failure); }
        catch (Exception exception) { Debug.LogException(exception, this); }
    }
}
