/*
 * Compact projectile state with byte slot and definition IDs and short position and velocity; it
 * has no faction, spawn tick or active field.
 */
using System;

[Serializable]
public struct NetworkAbilityProjectileState
{
    public ushort projectileId;
    public byte ownerSlot;
    public byte projectileDefinitionId;
    public short positionX;
    public short positionY;
    public short velocityX;
    public short velocityY;
}
