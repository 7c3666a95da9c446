/*
 * Serializable snapshot of a two-seat match: session fields, plus an identity and five visual
 * loadouts for each of the bottom and top seats. The Get accessors pick the field that belongs to
 * a seat. Loadouts pass through Sanitized() before they are returned. A slot other than Bottom or
 * Top falls back to CreateDefault() for loadouts, or to an empty identity.
 */
using System;

[Serializable]
public struct NetworkMatchDescriptor
{
  public string matchId;
  public PlayerMode playerMode;
  public GameType gameType;
  public NetworkSessionState sessionState;
  /// <summary>
  /// Both counts are bytes, so they range from 0 to 255.
  /// </summary>
  public byte connectedPlayers;
  public byte maxPlayers;
  /// <summary>
  /// From here on the fields come in bottom/top pairs, and each Get method below maps a
  /// NetworkPlayerSlot onto one member of a pair.
  /// </summary>
  public NetworkPlayerIdentity bottomPlayerIdentity;
  public NetworkPlayerIdentity topPlayerIdentity;
  public WardenVisualLoadout bottomWardenVisuals;
  public WardenVisualLoadout topWardenVisuals;
  public BrickVisualLoadout bottomBrickVisuals;
  public BrickVisualLoadout topBrickVisuals;
  public BreakerVisualLoadout bottomBreakerVisuals;
  public BreakerVisualLoadout topBreakerVisuals;
  public FalloutVisualLoadout bottomFalloutVisuals;
  public FalloutVisualLoadout topFalloutVisuals;
  public FieldVisualLoadout bottomFieldVisuals;
  public FieldVisualLoadout topFieldVisuals;

  /// <summary>
  /// Unlike the loadout getters, this returns the stored identity without sanitizing it. For any
  /// other slot it returns default, whose null playerId makes IsAssigned false.
  /// </summary>
  public NetworkPlayerIdentity GetIdentity(NetworkPlayerSlot playerSlot)
  {
    return playerSlot switch
    {
      NetworkPlayerSlot.Bottom => bottomPlayerIdentity,
      NetworkPlayerSlot.Top => topPlayerIdentity,
      _ => default
    };
  }

  /// <summary>
  /// Callers never get the raw serialized loadout; Sanitized() runs on every read, so nothing has
  /// to be cleaned up when the field is written.
  /// </summary>
  public WardenVisualLoadout GetWardenVisuals(NetworkPlayerSlot playerSlot)
  {
    return playerSlot switch
    {
      NetworkPlayerSlot.Bottom => bottomWardenVisuals.Sanitized(),
      NetworkPlayerSlot.Top => topWardenVisuals.Sanitized(),
      _ => WardenVisualLoadout.CreateDefault()
    };
  }

  public BrickVisualLoadout GetBrickVisuals(NetworkPlayerSlot playerSlot)
  {
    return playerSlot switch
    {
      NetworkPlayerSlot.Bottom => bottomBrickVisuals.Sanitized(),
      NetworkPlayerSlot.Top => topBrickVisuals.Sanitized(),
      _ => BrickVisualLoadout.CreateDefault()
    };
  }

  public FieldVisualLoadout GetFieldVisuals(NetworkPlayerSlot playerSlot)
  {
    return playerSlot switch
    {
      NetworkPlayerSlot.Bottom => bottomFieldVisuals.Sanitized(),
      NetworkPlayerSlot.Top => topFieldVisuals.Sanitized(),
      _ => FieldVisualLoadout.CreateDefault()
    };
  }

  public BreakerVisualLoadout GetBreakerVisuals(NetworkPlayerSlot playerSlot)
  {
    return playerSlot switch
    {
      NetworkPlayerSlot.Bottom => bottomBreakerVisuals.Sanitized(),
      NetworkPlayerSlot.Top => topBreakerVisuals.Sanitized(),
      _ => BreakerVisualLoadout.CreateDefault()
    };
  }

  public FalloutVisualLoadout GetFalloutVisuals(NetworkPlayerSlot playerSlot)
  {
    return playerSlot switch
    {
      NetworkPlayerSlot.Bottom => bottomFalloutVisuals.Sanitized(),
      NetworkPlayerSlot.Top => topFalloutVisuals.Sanitized(),
      _ => FalloutVisualLoadout.CreateDefault()
    };
  }
}
