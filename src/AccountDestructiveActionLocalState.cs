/*
 * Immutable record of one pending destructive account action: its type, id, the UTC instant after
 * which it may run, and a replacement session that may be null.
 */
using System;

public sealed class AccountDestructiveActionLocalState
{
    public AccountDestructiveActionType ActionType { get; }
    public string ActionId { get; }
    public DateTimeOffset ExecuteAfterUtc { get; }
    public AuthSession ReplacementSession { get; }

    public AccountDestructiveActionLocalState(
        AccountDestructiveActionType actionType,
        string actionId,
        DateTimeOffset executeAfterUtc,
        AuthSession replacementSession)
    {
        ActionType = actionType;
        ActionId = actionId;
        ExecuteAfterUtc = executeAfterUtc;
        ReplacementSession = replacementSession;
    }

    /// <summary>
    /// The comparison is inclusive, so at exactly ExecuteAfterUtc the action already counts as due.
    /// </summary>
    public bool IsDue(DateTimeOffset utcNow)
    {
        return utcNow >= ExecuteAfterUtc;
    }
}
