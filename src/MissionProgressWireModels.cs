/*
 * Immutable shapes for exchanging mission progress. They cover the state of each assignment with
 * optional completion and claim times, an update request carrying a new progress value, a batch of
 * resulting states, and a reconciliation result that pairs active missions with the assignment ids
 * that were removed.
 */
using System;
using System.Collections.Generic;

public sealed class MissionProgressState
{
    public string AssignmentId { get; }
    public int Progress { get; }
    public int Target { get; }
    public DateTimeOffset? CompletedAtUtc { get; }
    public DateTimeOffset? ClaimedAtUtc { get; }

    /// <summary>
    /// The result types have internal constructors, so only this assembly builds them.
    /// MissionProgressUpdate has a public constructor so callers can build requests.
    /// </summary>
    internal MissionProgressState(
        string assignmentId,
        int progress,
        int target,
        DateTimeOffset? completedAtUtc,
        DateTimeOffset? claimedAtUtc)
    {
        AssignmentId = assignmentId;
        Progress = progress;
        Target = target;
        CompletedAtUtc = completedAtUtc;
        ClaimedAtUtc = claimedAtUtc;
    }
}

public sealed class MissionProgressUpdate
{
    public string AssignmentId { get; }
    public int Progress { get; }

    public MissionProgressUpdate(string assignmentId, int progress)
    {
        AssignmentId = assignmentId;
        Progress = progress;
    }
}

public sealed class MissionProgressUpdateResult
{
    public IReadOnlyList<MissionProgressState> Missions { get; }

    internal MissionProgressUpdateResult(MissionProgressState[] missions)
    {
        // Array.AsReadOnly wraps the given array rather than copying it, and a null array throws
        // ArgumentNullException.
        Missions = Array.AsReadOnly(missions);
    }
}

public sealed class MissionReconciliationResult
{
    public ActiveMissionsResult Missions { get; }
    public IReadOnlyList<string> RemovedAssignmentIds { get; }

    internal MissionReconciliationResult(
        ActiveMissionsResult missions,
        string[] removedAssignmentIds)
    {
        Missions = missions;
        // Wrapped the same way, so a null array also throws here.
        RemovedAssignmentIds = Array.AsReadOnly(removedAssignmentIds);
    }
}
