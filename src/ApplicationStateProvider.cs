/*
 * Unity component that feeds a successful startup handshake result into an ApplicationState and
 * exposes that state and its Changed event. It subscribes to the handshake in Awake and
 * unsubscribes in OnDestroy; if the handshake already succeeded before Awake, the result is
 * applied at once. It also decides whether a new attempt retries or restarts the handshake while
 * no session exists.
 */
using System;
using System.Threading;
using IxleTor.Runtime;
using IxleTor.Runtime.Application;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class ApplicationStateProvider : MonoBehaviour
{
    [SerializeField] private StartupHandshakeProvider startupHandshakeProvider;

    private readonly ApplicationState state = new ApplicationState();

    /// <summary>
    /// Handlers are attached straight to the inner state, so they receive whatever snapshots it
    /// raises.
    /// </summary>
    public event Action<ApplicationStateSnapshot> Changed
    {
        add => state.Changed += value;
        remove => state.Changed -= value;
    }

    public ApplicationState State => state;
    public ApplicationStateSnapshot Snapshot => state.Snapshot;
    public AuthSession Session => state.Session;
    public AccountBootstrapResult Account => state.Account;
    public bool IsReady => state.IsReady;
    public bool IsStartupHandshakeRunning =>
        startupHandshakeProvider.State == StartupHandshakeState.Running;

    private void Awake()
    {
        var provider = startupHandshakeProvider;
        if (provider == null)
        {
            throw new InvalidOperationException("Startup handshake provider has not been assigned.");
        }

        // Subscribing before the IsReady check means a success raised after the check is still
        // handled; an earlier success is applied directly from Result.
        provider.Succeeded += HandleStartupSucceeded;
        if (provider.IsReady)
        {
            HandleStartupSucceeded(provider.Result);
        }
    }

    private void OnDestroy()
    {
        var provider = startupHandshakeProvider;
        if (provider != null)
        {
            provider.Succeeded -= HandleStartupSucceeded;
        }
    }

    public Awaitable<StartupHandshakeResult> RetryStartupAsync(CancellationToken cancellationToken)
    {
        // Retrying is allowed only while no session exists.
        if (state.Session != null)
        {
            throw new InvalidOperationException("An account session is already available.");
        }

        // Running throws, Cancelled or Failed retries, and any other state restarts the handshake.
        return startupHandshakeProvider.State switch
        {
            StartupHandshakeState.Running => throw new InvalidOperationException(
                "Startup handshake is already running."),
            StartupHandshakeState.Cancelled or StartupHandshakeState.Failed
                => startupHandshakeProvider.RetryAsync(cancellationToken),
            _ => startupHandshakeProvider.RestartAsync(cancellationToken)
        };
    }

    private void HandleStartupSucceeded(StartupHandshakeResult result)
    {
        // A newly created account gets default profile prefs saved before the result is applied to
        // the state.
        if (result.Account.Created)
        {
            PlayerProfilePrefs.SaveDefaultsForNewAccount();
        }

        state.Apply(result);
    }
}
