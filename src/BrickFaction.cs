/// <summary>
/// Ownership side, Blue, Red or Neutral, used for bricks, balls, paddles and match winners.
/// </summary>
public enum BrickFaction : byte
{
    Blue = 0,
    Red = 1,
    Neutral = 2
}
