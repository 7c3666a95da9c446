/*
 * Shows a blocking startup panel until application state becomes ready, and offers retry and
 * dismiss once the startup handshake fails. Awake checks every serialized reference and throws if
 * any is missing. It then subscribes to application-state changes, handshake failures and both
 * buttons before deriving the starting gate state, so both the current snapshot and later events
 * are covered. A StartupGateModel holds the gate state, and each of its changes re-renders through
 * ApplyView. Dismissal is a local flag that hides a failed panel without changing the model, and
 * both a new failure and a retry clear it.
 */
using System;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class StartupGatePanelController : MonoBehaviour
{
    [Header("Dependencies")]
    [SerializeField] private StartupHandshakeProvider startupHandshakeProvider;
    [SerializeField] private ApplicationStateProvider applicationStateProvider;

    [Header("View")]
    [SerializeField] private GameObject panel;
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private Button retryButton;
    [SerializeField] private Button dismissButton;

    [Header("Messages")]
    [SerializeField] private string waitingMessage = "Connecting...";
    [SerializeField] private string retryingMessage = "Retrying...";
    [SerializeField] private string failedMessage = "Unable to connect. Check your connection and try again.";

    /// <summary>
    /// Its Changed event is what carries state transitions to ApplyView.
    /// </summary>
    private readonly StartupGateModel model = new StartupGateModel();
    private readonly CancellationTokenSource lifetimeCancellation = new CancellationTokenSource();
    /// <summary>
    /// Hides the panel while the model stays Failed, and is cleared on each new failure or retry so
    /// the panel reappears.
    /// </summary>
    private bool isDismissed;

    public StartupGateState State => model.State;
    public bool IsReady => model.IsReady;

    private void Awake()
    {
        ValidateConfiguration();

        // Handlers are attached before the initial state is resolved, so a model change made
        // during resolution is rendered.
        model.Changed += HandleGateStateChanged;
        applicationStateProvider.Changed += HandleApplicationStateChanged;
        startupHandshakeProvider.Failed += HandleStartupFailed;
        retryButton.onClick.AddListener(HandleRetryClicked);
        dismissButton.onClick.AddListener(HandleDismissClicked);

        ResolveInitialState();
        // Renders even when ResolveInitialState changes nothing, so the view matches the model's
        // starting state.
        ApplyView();
    }

    private void OnDestroy()
    {
        model.Changed -= HandleGateStateChanged;

        // Re-checked because Unity's overloaded null test also treats destroyed objects as null
        // during teardown.
        if (applicationStateProvider != null)
        {
            applicationStateProvider.Changed -= HandleApplicationStateChanged;
        }

        if (startupHandshakeProvider != null)
        {
            startupHandshakeProvider.Failed -= HandleStartupFailed;
        }

        if (retryButton != null)
        {
            retryButton.onClick.RemoveListener(HandleRetryClicked);
        }

        if (dismissButton != null)
        {
            dismissButton.onClick.RemoveListener(HandleDismissClicked);
        }

        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Failing fast here lets the handlers and ApplyView use these references without null checks.
    /// </summary>
    private void ValidateConfiguration()
    {
        if (startupHandshakeProvider == null)
        {
            throw new InvalidOperationException("Startup handshake provider has not been assigned.");
        }

        if (applicationStateProvider == null)
        {
            throw new InvalidOperationException("Application state provider has not been assigned.");
        }

        if (panel == null)
        {
            throw new InvalidOperationException("Startup gate panel has not been assigned.");
        }

        if (statusText == null)
        {
            throw new InvalidOperationException("Startup gate status text has not been assigned.");
        }

        if (retryButton == null)
        {
            throw new InvalidOperationException("Startup gate retry button has not been assigned.");
        }

        if (dismissButton == null)
        {
            throw new InvalidOperationException("Startup gate dismiss button has not been assigned.");
        }
    }

    private void ResolveInitialState()
    {
        // An application that is already ready takes precedence over a recorded handshake failure.
        if (applicationStateProvider.IsReady)
        {
            model.MarkReady();
            return;
        }

        // Any handshake state other than Failed leaves the model in its starting state.
        if (startupHandshakeProvider.State != StartupHandshakeState.Failed)
        {
            return;
        }

        // A failed handshake without a recorded exception still marks the gate failed, using a
        // substitute exception.
        var failure = startupHandshakeProvider.Failure
            ?? new InvalidOperationException("Startup failed without an exception.");
        model.MarkFailed(failure);
    }

    private void HandleApplicationStateChanged(ApplicationStateSnapshot snapshot)
    {
        // Any non-null snapshot marks the gate ready, whatever its contents.
        if (snapshot == null)
        {
            return;
        }

        model.MarkReady();
    }

    private void HandleStartupFailed(Exception failure)
    {
        // A failure reported after the application is ready is ignored, so the gate does not
        // reopen.
        if (applicationStateProvider.IsReady)
        {
            return;
        }

        // Un-dismisses so a new failure is shown even if an earlier one was dismissed.
        isDismissed = false;
        model.MarkFailed(failure);
    }

    private async void HandleRetryClicked()
    {
        if (!model.CanRetry)
        {
            return;
        }

        isDismissed = false;
        model.BeginRetry();

        try
        {
            // Success is not handled here, because readiness arrives through
            // HandleApplicationStateChanged.
            await startupHandshakeProvider.RetryAsync(lifetimeCancellation.Token);
        }
        catch (OperationCanceledException) when (lifetimeCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // The exception is always logged, but the gate is marked failed only when the app is
            // still not ready and the model does not already allow a retry.
            if (!applicationStateProvider.IsReady && !model.CanRetry)
            {
                model.MarkFailed(exception);
            }

            Debug.LogException(exception, this);
        }
    }

    private void HandleDismissClicked()
    {
        // Dismissing only applies to a failed gate; ApplyView also makes the button
        // non-interactable in every other state.
        if (model.State != StartupGateState.Failed)
        {
            return;
        }

        isDismissed = true;
        ApplyView();
    }

    private void HandleGateStateChanged(StartupGateState state)
    {
        ApplyView();
    }

    private void ApplyView()
    {
        // Example: a failed, dismissed gate hides the panel, and a retry shows it again as
        // Retrying because the flag is cleared.
        var shouldShow = model.State != StartupGateState.Ready && !isDismissed;
        var canRetry = model.State == StartupGateState.Failed;

        panel.SetActive(shouldShow);
        // Retry is hidden outright, while dismiss stays visible but disabled outside Failed.
        retryButton.gameObject.SetActive(canRetry);
        dismissButton.interactable = model.State == StartupGateState.Failed;
        statusText.text = model.State switch
        {
            StartupGateState.Waiting => waitingMessage,
            StartupGateState.Retrying => retryingMessage,
            StartupGateState.Failed => failedMessage,
            StartupGateState.Ready => string.Empty,
            _ => throw new ArgumentOutOfRangeException()
        };
    }
}
