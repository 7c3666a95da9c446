/*
 * Optional winner and reason for a finished session. Null inputs become empty strings, and
 * HasResult is true when either is non-blank, so the default value reports no result.
 */
using System;

[Serializable]
public readonly struct DedicatedServerSessionResult
{
    public readonly string winnerPlayerId;
    public readonly string reason;

    public bool HasResult => !string.IsNullOrWhiteSpace(winnerPlayerId) || !string.IsNullOrWhiteSpace(reason);

    public DedicatedServerSessionResult(string winnerPlayerId, string reason)
    {
        this.winnerPlayerId = winnerPlayerId ?? string.Empty;
        this.reason = reason ?? string.Empty;
    }
}
