/// <summary>
/// Startup gate states: waiting, retrying, ready, or failed.
/// </summary>
public enum StartupGateState : byte
{
    Waiting = 0,
    Retrying = 1,
    Ready = 2,
    Failed = 3
}
