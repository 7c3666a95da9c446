/// <summary>
/// Startup handshake run states, from NotStarted through Running to an outcome.
/// </summary>
public enum StartupHandshakeState : byte
{
    NotStarted = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    Cancelled = 4
}
