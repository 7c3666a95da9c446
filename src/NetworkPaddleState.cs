/*
 * Compact paddle state: short position and velocity, sbyte move input, and a flags byte.
 */
using System;

[Serializable]
public struct NetworkPaddleState
{
    public short positionX;
    public short positionY;
    public short velocityX;
    public short velocityY;
    public sbyte moveInput;
    public byte flags;
}
