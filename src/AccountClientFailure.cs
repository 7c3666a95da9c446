/// <summary>
/// Failure categories for account client calls, separating network, authorisation, rate-limit,
/// rejection, server and response errors.
/// </summary>
public enum AccountClientFailure : byte
{
    Network = 0,
    Unauthorized = 1,
    RateLimited = 2,
    Rejected = 3,
    Server = 4,
    InvalidResponse = 5
}
