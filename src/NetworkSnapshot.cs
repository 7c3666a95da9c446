/*
 * Holds one tick's packed ball, paddle, brick, ability and ability-projectile states as separate
 * arrays under a 16-bit tick.
 */
using System;
using UnityEngine;

// Represents one packed network snapshot of the current round state.
[Serializable]
public struct NetworkSnapshot
{
    public ushort tick;
    public NetworkBallState[] balls;
    public NetworkPaddleState[] paddles;
    public NetworkBrickState[] bricks;
    public NetworkWardenAbilityState[] abilities;
    public NetworkAbilityProjectileState[] abilityProjectiles;

    /// <summary>
    /// Shared zero-length arrays let readers loop over every field without null checks; a
    /// default-constructed struct leaves them null.
    /// </summary>
    public static NetworkSnapshot CreateEmpty(ushort tick)
    {
        return new NetworkSnapshot
        {
            tick = tick,
            balls = Array.Empty<NetworkBallState>(),
            paddles = Array.Empty<NetworkPaddleState>(),
            bricks = Array.Empty<NetworkBrickState>(),
            abilities = Array.Empty<NetworkWardenAbilityState>(),
            abilityProjectiles = Array.Empty<NetworkAbilityProjectileState>()
        };
    }

}
