/// <summary>
/// Lifecycle states of an account destructive action, from Pending to Completed, Failed or
/// Cancelled.
/// </summary>
public enum AccountDestructiveActionStatus : byte
{
    Pending = 0,
    Processing = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4
}
