using System;

/// <summary>
/// JSON contract for one server-confirmed ranked match.
/// </summary>
[Serializable]
public sealed class RankedMatchHistoryEntry
{
    public string matchId;
    /// <summary>
    /// Kept as the raw JSON string; JsonUtility cannot deserialize DateTime.
    /// </summary>
    public string completedAt;
    public bool won;
    public RankedPlayerIdentity azurePlayer;
    public RankedPlayerIdentity crimsonPlayer;
}
