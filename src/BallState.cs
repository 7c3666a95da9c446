/// <summary>
/// Ball state, Neutral or Armed, as held in DataBallState.state.
/// </summary>
public enum BallState : byte
{
    Neutral = 0,
    Armed = 1
}
