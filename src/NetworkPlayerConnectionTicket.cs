/*
 * Serializable credential that ties a seat to a player id, a token and a profile. Matches accepts
 * a presented id and token only when the ticket is assigned.
 */
using System;

[Serializable]
public struct NetworkPlayerConnectionTicket
{
  public NetworkPlayerSlot playerSlot;
  public string playerId;
  public string playerToken;
  public PlayerProfileSnapshot profile;

  public bool IsAssigned
  {
    get
    {
      return playerSlot is NetworkPlayerSlot.Bottom or NetworkPlayerSlot.Top &&
             !string.IsNullOrWhiteSpace(playerId) &&
             !string.IsNullOrWhiteSpace(playerToken);
    }
  }

  /// <summary>
  /// The comparison is exact and ordinal. An unassigned ticket rejects every candidate, even blank
  /// ones equal to its own blank fields.
  /// </summary>
  public bool Matches(string candidatePlayerId, string candidatePlayerToken)
  {
    return IsAssigned &&
           string.Equals(playerId, candidatePlayerId, StringComparison.Ordinal) &&
           string.Equals(playerToken, candidatePlayerToken, StringComparison.Ordinal);
  }
}
