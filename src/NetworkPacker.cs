/*
 * Static encoders that squeeze game state into small integers for network packets and decode it
 * back. Continuous values become fixed-point shorts: they are multiplied by a per-kind scale,
 * rounded and clamped to the short range. Booleans and small enums share a byte through fixed bit
 * masks, and a brick position collapses to one grid index. Each Pack method must use the same
 * scale or mask as its Unpack counterparts.
 */
using UnityEngine;

public static class NetworkPacker
{
  private const int ShortMin = short.MinValue;
  private const int ShortMax = short.MaxValue;
  /// <summary>
  /// A packed short holds value times scale, so the resolution is 1/scale and the range is about
  /// ±32767/scale. Positions get 0.001 steps within ±32.767, velocities 0.01 within ±327.67, and
  /// screen space 0.1 within ±3276.7.
  /// </summary>
  private const float PositionScale = 1000f;
  private const float VelocityScale = 100f;
  private const float ScreenSpaceScale = 10f;
  /// <summary>
  /// Input flags use bits 0 to 3 of one byte, one bit per button or gesture.
  /// </summary>
  private const byte InputLaunchPressedMask = 0b0001;
  private const byte InputPointerPressedMask = 0b0010;
  private const byte InputSwipeCompletedMask = 0b0100;
  private const byte InputAbilityPressedMask = 0b1000;
  /// <summary>
  /// Ball byte layout is bits 0-1 faction, bit 2 state, bit 3 held-for-serve and bits 4-5 serving
  /// slot. Paddle and brick bytes below each use their own layout.
  /// </summary>
  private const byte BallFactionMask = 0b0000_0011;
  private const byte BallStateMask = 0b0000_0100;
  private const byte BallHeldForServeMask = 0b0000_1000;
  private const byte BallServingPlayerSlotMask = 0b0011_0000;
  private const byte PaddlePlayerSlotMask = 0b0000_0011;
  private const byte PaddleFactionMask = 0b0000_1100;
  private const byte PaddleActiveMask = 0b0001_0000;
  private const byte BrickFactionMask = 0b0000_0011;
  private const byte BrickTierMask = 0b0000_1100;
  private const byte BrickCrownMask = 0b0001_0000;

  public static short PackPosition(float value)
  {
    // For example, 1.2346 becomes 1234.6, rounds to 1235 and unpacks to 1.235. An input of 40.0
    // becomes 40000, clamps to 32767 and unpacks to 32.767, so out-of-range values saturate
    // instead of wrapping.
    return (short)Mathf.Clamp(Mathf.RoundToInt(value * PositionScale), ShortMin, ShortMax);
  }

  public static float UnpackPosition(short value)
  {
    return value / PositionScale;
  }

  public static short PackVelocity(float value)
  {
    return (short)Mathf.Clamp(Mathf.RoundToInt(value * VelocityScale), ShortMin, ShortMax);
  }

  public static float UnpackVelocity(short value)
  {
    return value / VelocityScale;
  }

  public static short PackScreenSpace(float value)
  {
    return (short)Mathf.Clamp(Mathf.RoundToInt(value * ScreenSpaceScale), ShortMin, ShortMax);
  }

  public static float UnpackScreenSpace(short value)
  {
    return value / ScreenSpaceScale;
  }

  public static byte PackInputFlags(bool launchPressed, bool pointerPressed, bool swipeCompleted, bool abilityPressed = false)
  {
    byte flags = 0;

    if (launchPressed)
    {
      flags |= InputLaunchPressedMask;
    }

    if (pointerPressed)
    {
      flags |= InputPointerPressedMask;
    }

    if (swipeCompleted)
    {
      flags |= InputSwipeCompletedMask;
    }

    if (abilityPressed)
    {
      flags |= InputAbilityPressedMask;
    }

    return flags;
  }

  public static bool UnpackInputLaunchPressed(byte flags)
  {
    return (flags & InputLaunchPressedMask) != 0;
  }

  public static bool UnpackInputPointerPressed(byte flags)
  {
    return (flags & InputPointerPressedMask) != 0;
  }

  public static bool UnpackInputSwipeCompleted(byte flags)
  {
    return (flags & InputSwipeCompletedMask) != 0;
  }

  public static bool UnpackInputAbilityPressed(byte flags)
  {
    return (flags & InputAbilityPressedMask) != 0;
  }

  public static byte PackBallFlags(
    BrickFaction faction,
    BallState state,
    bool isHeldForServe,
    NetworkPlayerSlot servingPlayerSlot)
  {
    byte flags = 0;

    flags |= (byte)((byte)faction & BallFactionMask);
    // Only the lowest bit of the state survives the shift and mask, so this field can tell apart
    // just two BallState values.
    flags |= (byte)(((byte)state << 2) & BallStateMask);

    if (isHeldForServe)
    {
      flags |= BallHeldForServeMask;
    }

    // Shifting by 4 puts the slot into bits 4-5, so only slot values 0 to 3 round-trip.
    flags |= (byte)(((byte)servingPlayerSlot << 4) & BallServingPlayerSlotMask);
    return flags;
  }

  public static BrickFaction UnpackBallFaction(byte flags)
  {
    return (BrickFaction)(flags & BallFactionMask);
  }

  public static BallState UnpackBallState(byte flags)
  {
    // The bits are masked before shifting back down, so neighbouring fields cannot leak into the
    // result.
    return (BallState)((flags & BallStateMask) >> 2);
  }

  public static bool UnpackBallHeldForServe(byte flags)
  {
    return (flags & BallHeldForServeMask) != 0;
  }

  public static NetworkPlayerSlot UnpackBallServingPlayerSlot(byte flags)
  {
    return (NetworkPlayerSlot)((flags & BallServingPlayerSlotMask) >> 4);
  }

  public static byte PackPaddleFlags(NetworkPlayerSlot playerSlot, BrickFaction faction, bool isActive)
  {
    byte flags = 0;

    flags |= (byte)((byte)playerSlot & PaddlePlayerSlotMask);
    flags |= (byte)(((byte)faction << 2) & PaddleFactionMask);

    if (isActive)
    {
      flags |= PaddleActiveMask;
    }

    return flags;
  }

  public static NetworkPlayerSlot UnpackPaddlePlayerSlot(byte flags)
  {
    return (NetworkPlayerSlot)(flags & PaddlePlayerSlotMask);
  }

  public static BrickFaction UnpackPaddleFaction(byte flags)
  {
    return (BrickFaction)((flags & PaddleFactionMask) >> 2);
  }

  public static bool UnpackPaddleIsActive(byte flags)
  {
    return (flags & PaddleActiveMask) != 0;
  }

  public static byte PackBrickFlags(
    BrickFaction faction,
    BrickTier tier,
    bool isCrown)
  {
    byte flags = 0;

    flags |= (byte)((byte)faction & BrickFactionMask);
    flags |= (byte)(((byte)tier << 2) & BrickTierMask);

    if (isCrown)
    {
      flags |= BrickCrownMask;
    }

    return flags;
  }

  public static BrickFaction UnpackBrickFaction(byte flags)
  {
    return (BrickFaction)(flags & BrickFactionMask);
  }

  public static BrickTier UnpackBrickTier(byte flags)
  {
    return (BrickTier)((flags & BrickTierMask) >> 2);
  }

  public static bool UnpackBrickIsCrown(byte flags)
  {
    return (flags & BrickCrownMask) != 0;
  }

  public static byte PackBrickLocation(BrickLocation location)
  {
    // Row-major index with five columns: row 2, column 3 gives 13, and UnpackBrickLocation
    // recovers 13/5 = 2 and 13%5 = 3. The round trip only holds while the column is 0 to 4.
    return (byte)((byte)location.Row * 5 + (byte)location.Column);
  }

  public static BrickLocation UnpackBrickLocation(byte brickId)
  {
    var rowIndex = (byte)(brickId / 5);
    var columnIndex = (byte)(brickId % 5);
    return new BrickLocation((BrickRow)rowIndex, (BrickColumn)columnIndex);
  }

  public static ushort PackDamage(int damage)
  {
    // Negative damage packs as 0, and anything above 65535 saturates at 65535.
    return (ushort)Mathf.Clamp(damage, 0, ushort.MaxValue);
  }

  public static int UnpackDamage(ushort damage)
  {
    return damage;
  }

  public static sbyte PackNormalizedInput(float value)
  {
    // The input is clamped to [-1, 1] before it is scaled by 127, so packed values stay within
    // -127..127. For example, 0.25 gives 31.75, which rounds to 32.
    return (sbyte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(value, -1f, 1f) * 127f), sbyte.MinValue, sbyte.MaxValue);
  }

  public static float UnpackNormalizedInput(sbyte value)
  {
    // The outer clamp maps -128, which packing never produces, to -1.
    return Mathf.Clamp(value / 127f, -1f, 1f);
  }

  public static ushort PackHealth(int health)
  {
    // Negative health packs as 0, and values above 65535 saturate.
    return (ushort)Mathf.Clamp(health, 0, ushort.MaxValue);
  }

  public static int UnpackHealth(ushort health)
  {
    return health;
  }
}
