/*
 * Holds one court's paddle, ball and brick states as arrays, a brick-index lookup by location, and
 * the match's start, completion, winner and serve-launch tick values.
 */
using System.Collections.Generic;

public sealed class DataCourtState
{
    public DataPaddleState[] paddles;
    public DataBallState[] balls;
    public DataBrickState[] bricks;
    public Dictionary<BrickLocation, int> brickIndicesByLocation = new();

    public ushort matchStartTick;
    public bool matchStarted;
    public bool matchCompleted;
    public BrickFaction winningFaction;
    public ushort serveAutoLaunchTick;
}
