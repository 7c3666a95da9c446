/// <summary>
/// Match types with either one ball or two balls.
/// </summary>
public enum GameType : byte
{
    SingleBall = 0,
    DualBall = 1
}
