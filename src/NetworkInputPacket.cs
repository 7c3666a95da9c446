/*
 * Packed input whose field names mirror NetworkInputSample, using sbyte and short in place of
 * float and Vector2, and a single flags byte where the sample has separate bools.
 */
using System;

[Serializable]
public struct NetworkInputPacket
{
    public ushort sourceTick;
    public sbyte moveInput;
    public sbyte aimX;
    public sbyte aimY;
    public short pointerPositionX;
    public short pointerPositionY;
    public short swipeX;
    public short swipeY;
    public short paddlePositionX;
    public short paddleVelocityX;
    public byte flags;
}
