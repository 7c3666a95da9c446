/*
 * Holds a startup gate's state and last failure, raising Changed only on a real state change;
 * retrying is allowed only from Failed and clears the failure.
 */
using System;

public sealed class StartupGateModel
{
    public event Action<StartupGateState> Changed;

    public StartupGateState State { get; private set; }
    public Exception Failure { get; private set; }

    public bool IsReady => State == StartupGateState.Ready;
    public bool CanRetry => State == StartupGateState.Failed;

    public void MarkReady()
    {
        // Cleared before SetState, so Changed handlers see no stale failure.
        Failure = null;
        SetState(StartupGateState.Ready);
    }

    public void MarkFailed(Exception failure)
    {
        // Null throws before anything changes.
        Failure = failure ?? throw new ArgumentNullException(nameof(failure));
        SetState(StartupGateState.Failed);
    }

    public void BeginRetry()
    {
        if (!CanRetry)
            throw new InvalidOperationException("Startup can only be retried after failure.");

        Failure = null;
        SetState(StartupGateState.Retrying);
    }

    private void SetState(StartupGateState nextState)
    {
        // Setting the current state again raises no event.
        if (State == nextState)
            return;

        State = nextState;
        Changed?.Invoke(nextState);
    }
}
