/*
 * One tick's match snapshot: game state, type, mode and winner, plus arrays of per-entity network
 * states. Because this is a struct, a default instance leaves every array null.
 */
using System;

[Serializable]
public struct NetworkMatchStateSnapshot
{
    public ushort tick;
    public GameState gameState;
    public GameType gameType;
    public PlayerMode playerMode;
    public BrickFaction winningFaction;
    public NetworkBallState[] balls;
    public NetworkPaddleState[] paddles;
    public NetworkBrickState[] bricks;
    public NetworkWardenAbilityState[] abilities;
    public NetworkAbilityProjectileState[] abilityProjectiles;
}
