/*
 * Read-only snapshot of a scheduled destructive account action: its type, status, the earliest
 * time it may run, the attempt count with the last error, and its timestamps. The internal
 * constructor sets every value once. CompletedAtUtc is nullable, so it can hold no completion
 * time.
 */
using System;

public sealed class AccountDestructiveAction
{
    public string ActionId { get; }
    public string PlayerId { get; }
    public AccountDestructiveActionType ActionType { get; }
    public AccountDestructiveActionStatus Status { get; }
    public DateTimeOffset ExecuteAfterUtc { get; }
    public int AttemptCount { get; }
    public string LastError { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public DateTimeOffset UpdatedAtUtc { get; }
    public DateTimeOffset? CompletedAtUtc { get; }
    /// <summary>
    /// Both Pending and Processing count, so an action that is already being worked on still
    /// reports pending; every other status gives false.
    /// </summary>
    public bool IsPending => Status is AccountDestructiveActionStatus.Pending or AccountDestructiveActionStatus.Processing;

    internal AccountDestructiveAction(
        string actionId,
        string playerId,
        AccountDestructiveActionType actionType,
        AccountDestructiveActionStatus status,
        DateTimeOffset executeAfterUtc,
        int attemptCount,
        string lastError,
        DateTimeOffset createdAtUtc,
        DateTimeOffset updatedAtUtc,
        DateTimeOffset? completedAtUtc)
    {
        ActionId = actionId;
        PlayerId = playerId;
        ActionType = actionType;
        Status = status;
        ExecuteAfterUtc = executeAfterUtc;
        AttemptCount = attemptCount;
        LastError = lastError;
        CreatedAtUtc = createdAtUtc;
        UpdatedAtUtc = updatedAtUtc;
        CompletedAtUtc = completedAtUtc;
    }
}
