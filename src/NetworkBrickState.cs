/*
 * Compact brick state: byte ID, flags byte, and ushort health, where DataBrickState uses an int.
 */
using System;

[Serializable]
public struct NetworkBrickState
{
    public byte brickId;
    public byte flags;
    public ushort health;
}
