/*
 * Serializable public identity of a seat's player, without a token. It counts as assigned only
 * with a Bottom or Top slot and a non-blank id.
 */
using System;

[Serializable]
public struct NetworkPlayerIdentity
{
  public NetworkPlayerSlot playerSlot;
  public string playerId;
  public PlayerProfileSnapshot profile;

  public NetworkPlayerIdentity(NetworkPlayerSlot playerSlot, string playerId, PlayerProfileSnapshot profile)
  {
    this.playerSlot = playerSlot;
    this.playerId = playerId ?? string.Empty;
    this.profile = profile;
  }

  public bool IsAssigned =>
    playerSlot is NetworkPlayerSlot.Bottom or NetworkPlayerSlot.Top &&
    !string.IsNullOrWhiteSpace(playerId);
}
