using System;

/// <summary>Wire-visible server gameplay facts.</summary>
public enum NetworkGameplayEventKind : byte
{
  None = 0,
  WallHit = 1,
  PaddleHit = 2,
  BrickDamaged = 3,
  BrickHealed = 4,
  BrickConverted = 5,
  Fallout = 6,
  BallStalled = 7,
  ServeLaunched = 8
}

/// <summary>Authoritative, tick-timed event record with primitive fields stable for binary packing.</summary>
[Serializable]
public struct NetworkGameplayEventState
{
  public uint eventId;
  public ushort tick;
  /// <summary>
  /// Stored as a byte rather than the enum; the presenter casts it back without checking the range.
  /// </summary>
  public byte eventKind;
  public byte ballId;
  public byte subjectId;
  public short positionX;
  public short positionY;
  public short normalX;
  public short normalY;
  public ushort amount;
}
