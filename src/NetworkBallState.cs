/*
 * Compact ball state; position and velocity are shorts and damage is a ushort, where DataBallState
 * uses floats and an int.
 */
using System;

[Serializable]
public struct NetworkBallState
{
    public byte ballId;
    public short positionX;
    public short positionY;
    public short velocityX;
    public short velocityY;
    public ushort damage;
    public byte flags;
}
