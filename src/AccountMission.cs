/*
 * Immutable snapshot of one assigned mission: its catalog definition, active time window, progress
 * against a target, and optional completion and claim times. Only code in the same assembly can
 * construct it, through the internal constructor.
 */
using System;

public sealed class AccountMission
{
    public string AssignmentId { get; }
    public AccountMissionDefinition Definition { get; }
    public DateTimeOffset StartsAtUtc { get; }
    public DateTimeOffset EndsAtUtc { get; }
    public int Progress { get; }
    public int Target { get; }
    public DateTimeOffset? CompletedAtUtc { get; }
    public DateTimeOffset? ClaimedAtUtc { get; }
    /// <summary>
    /// Completion comes from the counts, not from CompletedAtUtc. Progress 5 against target 5
    /// counts as complete even when no completion time is set.
    /// </summary>
    public bool IsComplete => Progress >= Target;
    public bool IsClaimed => ClaimedAtUtc.HasValue;

    internal AccountMission(
        string assignmentId,
        AccountMissionDefinition definition,
        DateTimeOffset startsAtUtc,
        DateTimeOffset endsAtUtc,
        int progress,
        int target,
        DateTimeOffset? completedAtUtc,
        DateTimeOffset? claimedAtUtc)
    {
        AssignmentId = assignmentId;
        Definition = definition;
        StartsAtUtc = startsAtUtc;
        EndsAtUtc = endsAtUtc;
        Progress = progress;
        Target = target;
        CompletedAtUtc = completedAtUtc;
        ClaimedAtUtc = claimedAtUtc;
    }
}
