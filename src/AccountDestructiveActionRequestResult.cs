/// <summary>
/// Reply to a destructive-action request: whether it was accepted, whether a one-time-code step
/// follows, and the email involved, all stored as passed.
/// </summary>
public sealed class AccountDestructiveActionRequestResult
{
    public bool Accepted { get; }
    public bool RequiresOtp { get; }
    public string Email { get; }

    internal AccountDestructiveActionRequestResult(
        bool accepted,
        bool requiresOtp,
        string email)
    {
        Accepted = accepted;
        RequiresOtp = requiresOtp;
        Email = email;
    }
}
