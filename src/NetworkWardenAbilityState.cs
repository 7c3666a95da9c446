/*
 * Ability wire form: byte IDs and state, ushort cooldown ticks, and a raw payload.
 */
using System;

[Serializable]
public struct NetworkWardenAbilityState
{
    public byte playerSlot;
    public byte abilityId;
    public byte state;
    public ushort cooldownRemainingTicks;
    public byte[] payload;
}
