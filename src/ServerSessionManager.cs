/*
 * Keeps sessions keyed by session id up to a configurable capacity. It creates and initializes
 * each session and routes input, ticks, match start, snapshots and results to it by id. Lookups
 * with a null or whitespace id fail without touching the dictionary. Destroying a session disposes
 * it before removing it.
 */
using System.Collections.Generic;

public sealed class ServerSessionManager
{
    /// <summary>
    /// Keyed by config.sessionId with the dictionary's default string comparison, which is
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string, ServerSession> sessionsById = new();
    private byte maxSessions = 1;

    public int ActiveSessionCount => sessionsById.Count;
    public IReadOnlyCollection<string> ActiveSessionIds => sessionsById.Keys;
    public bool HasCapacity => sessionsById.Count < maxSessions;

    public void ConfigureCapacity(byte updatedMaxSessions)
    {
        // Zero is raised to one, so the manager can always hold at least one session.
        maxSessions = updatedMaxSessions > 0 ? updatedMaxSessions : (byte)1;
    }

    public bool TryCreateSession(
        ServerSessionConfig config,
        IDuelSessionSimulation simulation,
        out ServerSession session)
    {
        session = null;
        // Creation is rejected when the manager is full, when no simulation is given, when the id
        // is blank or when the id is already in use. In those cases no session is constructed.
        if (!HasCapacity || simulation == null || string.IsNullOrWhiteSpace(config.sessionId)
            || sessionsById.ContainsKey(config.sessionId))
        {
            return false;
        }

        session = new ServerSession(config, simulation);
        // The session is initialized before it is registered, so sessions in the dictionary start
        // in Lobby, and nothing is added if Initialize throws.
        session.Initialize();
        sessionsById.Add(config.sessionId, session);
        return true;
    }

    public bool TryGetSession(string sessionId, out ServerSession session)
    {
        session = null;
        return !string.IsNullOrWhiteSpace(sessionId) && sessionsById.TryGetValue(sessionId, out session);
    }

    public bool RouteInputToSession(string sessionId, NetworkPlayerSlot playerSlot, NetworkInputSample input)
    {
        if (!TryGetSession(sessionId, out ServerSession session))
        {
            return false;
        }

        session.QueueInput(playerSlot, input);
        // True means only that the session was found. A completed, failed or disposed session
        // drops the input without reporting it.
        return true;
    }

    public bool TryBuildSnapshot(string sessionId, ushort tick, out NetworkSnapshot snapshot)
    {
        snapshot = default;
        if (!TryGetSession(sessionId, out ServerSession session))
        {
            return false;
        }

        snapshot = session.BuildSnapshot(tick);
        return true;
    }

    public void TickAll(ushort tick)
    {
        foreach (ServerSession session in sessionsById.Values)
        {
            session.Tick(tick);
        }
    }

    public bool TryStartSessionMatch(string sessionId, ushort startTick)
    {
        if (!TryGetSession(sessionId, out ServerSession session))
        {
            return false;
        }

        session.StartMatch(startTick);
        return true;
    }

    public bool TryConsumeMatchResult(string sessionId, out BrickFaction winningFaction)
    {
        // Neutral is the output when no session matches the id.
        winningFaction = BrickFaction.Neutral;
        return TryGetSession(sessionId, out ServerSession session)
            && session.TryConsumeMatchResult(out winningFaction);
    }

    public void DestroySession(string sessionId)
    {
        if (!TryGetSession(sessionId, out ServerSession session))
        {
            return;
        }

        session.Dispose();
        sessionsById.Remove(sessionId);
    }

    public void DestroyAllSessions()
    {
        foreach (ServerSession session in sessionsById.Values)
        {
            session.Dispose();
        }

        // Sessions are disposed while the dictionary is enumerated, and it is cleared only
        // afterward, because removing entries during enumeration would throw.
        sessionsById.Clear();
    }
}
