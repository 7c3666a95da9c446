/*
 * Turns a heartbeat reply into session configs. JsonUtility fills HeartbeatResponse, Success
 * converts each assigned session through ToSessionConfig, and Failed carries only a message.
 */
using System;

[Serializable]
public sealed class HeartbeatResponse
{
    public AssignedSessionResponse[] assignedSessions;
}

public readonly struct HeartbeatResult
{
    public readonly bool success;
    public readonly string message;
    public readonly ServerSessionConfig[] assignedSessions;

    private HeartbeatResult(bool success, string message, ServerSessionConfig[] assignedSessions)
    {
        this.success = success;
        this.message = message;
        // A null array is replaced by an empty one, so assignedSessions is never null.
        this.assignedSessions = assignedSessions ?? Array.Empty<ServerSessionConfig>();
    }

    public static HeartbeatResult Success(HeartbeatResponse response)
    {
        if (response?.assignedSessions == null || response.assignedSessions.Length == 0)
        {
            return new HeartbeatResult(true, string.Empty, Array.Empty<ServerSessionConfig>());
        }

        ServerSessionConfig[] sessions = new ServerSessionConfig[response.assignedSessions.Length];
        for (int i = 0; i < response.assignedSessions.Length; i++)
        {
            // A null entry becomes ServerSessionConfig's default at the same index, so the result
            // keeps the reply's length and order.
            sessions[i] = response.assignedSessions[i]?.ToSessionConfig() ?? default;
        }

        return new HeartbeatResult(true, string.Empty, sessions);
    }

    public static HeartbeatResult Failed(string message)
    {
        return new HeartbeatResult(false, message, Array.Empty<ServerSessionConfig>());
    }
}
