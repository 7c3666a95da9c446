/*
 * Mutable simulation state for ability projectiles, balls, bricks and paddles. These structs keep
 * full-precision Vector2, float and int fields, while the Network* structs pack the same data into
 * shorts and bytes. Because they are value types, an element read from an array is a copy and must
 * be written back for changes to persist.
 */
using UnityEngine;

// ------------------------------------------------------------------
// Structs
// ------------------------------------------------------------------

public struct DataAbilityProjectileState
{
    public ushort projectileId;
    public NetworkPlayerSlot ownerSlot;
    public BrickFaction faction;
    public WardenAbilityProjectileKind definitionId;
    public Vector2 position;
    public Vector2 velocity;
    public ushort spawnTick;
    public bool active;
}

public struct DataBallState
{
    public byte ballId;
    public BrickFaction faction;
    public BallState state;
    public Vector2 position;
    public Vector2 velocity;
    public int damage;
    public float radius;
    public bool active;
    public bool heldForServe;
    public bool heldByAbility;
    public NetworkPlayerSlot abilityHolderSlot;
    public NetworkPlayerSlot servingPlayerSlot;
    public int comboStack;
    public int consecutiveWallHits;
    public ulong ignoredHostileBrickMask;
    /// <summary>
    /// Tick fields here are ushort, so they wrap from 65,535 back to 0.
    /// </summary>
    public ushort hostileBrickIgnoreUntilTick;
    public Vector2 stallMinPosition;
    public Vector2 stallMaxPosition;
    /// <summary>
    /// Held as a byte, so stallTicks cannot exceed 255.
    /// </summary>
    public byte stallTicks;
}

public struct DataBrickState
{
    public BrickLocation location;
    public BrickFaction faction;
    public BrickTier tier;
    public int health;
    public Vector2 center;
    public Vector2 size;
    public bool isCrown;
}

public struct DataPaddleState
{
    public NetworkPlayerSlot slot;
    public BrickFaction faction;
    public Vector2 position;
    public Vector2 velocity;
    public float halfWidth;
    public float halfHeight;
    public float moveSpeed;
    public float normalMoveSpeed;
    public float moveInput;
    public bool active;
}
