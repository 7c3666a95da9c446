/*
 * Serializable heartbeat payload: status text, session and player counts, and active session IDs.
 */
using System;

[System.Serializable]
public struct DedicatedServerHeartbeatRequest
{
    public string status;
    public int activeSessions;
    public int currentPlayers;
    public string[] currentSessionIds;
}
