/// <summary>
/// Outcome of a registration attempt. Success carries the server id and both tokens, Failed carries
/// a message and Skipped a fixed one. Null strings become empty, so callers can test fields with
/// IsNullOrWhiteSpace. Skipped and Failed both have success false and empty identity, and differ
/// only in message.
/// </summary>
public readonly struct RegisterAvailableServerResult
{
    public readonly bool success;
    public readonly string message;
    public readonly string serverId;
    public readonly string serverRuntimeToken;
    public readonly string serverToken;

    private RegisterAvailableServerResult(bool success, string message, string serverId, string serverRuntimeToken, string serverToken)
    {
        this.success = success;
        this.message = message;
        this.serverId = serverId ?? string.Empty;
        this.serverRuntimeToken = serverRuntimeToken ?? string.Empty;
        this.serverToken = serverToken ?? string.Empty;
    }

    public static RegisterAvailableServerResult Success(
        string serverId,
        string serverRuntimeToken,
        string serverToken)
    {
        return new RegisterAvailableServerResult(true, string.Empty, serverId, serverRuntimeToken, serverToken);
    }

    public static RegisterAvailableServerResult Failed(string message)
    {
        return new RegisterAvailableServerResult(false, message, string.Empty, string.Empty, string.Empty);
    }

    public static RegisterAvailableServerResult Skipped()
    {
        return new RegisterAvailableServerResult(false, "Registration skipped.", string.Empty, string.Empty, string.Empty);
    }
}

/// <summary>
/// Identity kept after registration. IsRegistered needs the flag plus a non-blank server id and
/// runtime token, so the default value reports false. serverToken is kept but is not part of that
/// check.
/// </summary>
public readonly struct RuntimeRegistrationState
{
    private readonly bool isRegistered;
    public readonly string serverId;
    public readonly string serverRuntimeToken;
    public readonly string serverToken;

    public bool IsRegistered => isRegistered && !string.IsNullOrWhiteSpace(serverId) && !string.IsNullOrWhiteSpace(serverRuntimeToken);

    public RuntimeRegistrationState(bool isRegistered, string serverId, string serverRuntimeToken, string serverToken)
    {
        this.isRegistered = isRegistered;
        this.serverId = serverId ?? string.Empty;
        this.serverRuntimeToken = serverRuntimeToken ?? string.Empty;
        this.serverToken = serverToken ?? string.Empty;
    }
}
