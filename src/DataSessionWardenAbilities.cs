/*
 * Provides the shared base for warden abilities: a per-tick cooldown counter that drives the state
 * the ability reports, plus a helper that spawns a projectile from the owner's paddle. StartMatch
 * seeds the cooldown from the rules. Tick counts it down once per call and re-derives Cooldown or
 * Ready. EndMatch resets the ability to Inactive. BuildSnapshot packs the slot, id, state,
 * cooldown and an optional subclass payload into the network form, and the context struct carries
 * the simulation, rules, tick and input into Tick and TryActivate.
 */
using System;
using UnityEngine;

/// <summary>
/// Passed by value into each Tick and activation call. It carries the simulation and rules so an
/// ability can spawn projectiles and recompute its cooldown.
/// </summary>
public readonly struct WardenAbilityContext
{
    public readonly DataSessionSimulation Simulation;
    public readonly DataSessionRules Rules;
    public readonly ushort CurrentTick;
    public readonly NetworkInputSample Input;

    public WardenAbilityContext(
        DataSessionSimulation simulation,
        DataSessionRules rules,
        ushort currentTick,
        NetworkInputSample input)
    {
        Simulation = simulation;
        Rules = rules;
        CurrentTick = currentTick;
        Input = input;
    }
}

public abstract class WardenAbilityRuntime : IWardenAbility
{
    /// <summary>
    /// Subclasses change this only through SetState or StartCooldown, and the base Tick overwrites
    /// it with Cooldown or Ready on every call.
    /// </summary>
    private WardenAbilityState state;
    private ushort cooldownRemainingTicks;

    public WardenAbilityKind AbilityId { get; }
    public NetworkPlayerSlot OwnerSlot { get; }
    public BrickFaction OwnerFaction { get; }
    public virtual WardenAbilityState State => state;
    public ushort CooldownRemainingTicks => cooldownRemainingTicks;
    protected bool IsReady => cooldownRemainingTicks == 0;

    protected WardenAbilityRuntime(
        WardenAbilityKind abilityId,
        NetworkPlayerSlot ownerSlot,
        BrickFaction ownerFaction)
    {
        AbilityId = abilityId;
        OwnerSlot = ownerSlot;
        OwnerFaction = ownerFaction;
        state = WardenAbilityState.Inactive;
    }

    /// <summary>
    /// The ability starts the match already on cooldown. With a 60-tick cooldown it reports
    /// Cooldown and becomes Ready only after 60 Tick calls, while a zero cooldown makes it Ready at
    /// once.
    /// </summary>
    public virtual void StartMatch(DataSessionRules rules)
    {
        cooldownRemainingTicks = GetCooldownTicks(rules);
        state = cooldownRemainingTicks > 0
            ? WardenAbilityState.Cooldown
            : WardenAbilityState.Ready;
    }

    public virtual void EndMatch()
    {
        cooldownRemainingTicks = 0;
        state = WardenAbilityState.Inactive;
    }

    /// <summary>
    /// The counter is decremented before the state is re-derived, so a counter of 1 reaches 0 and
    /// reports Ready in the same tick. An override that skips this base call stops the countdown.
    /// </summary>
    public virtual void Tick(WardenAbilityContext context)
    {
        TickCooldown();
        state = cooldownRemainingTicks > 0
            ? WardenAbilityState.Cooldown
            : WardenAbilityState.Ready;
    }

    /// <summary>
    /// The base returns false, so an ability that does not override this never activates.
    /// </summary>
    public virtual bool TryActivate(WardenAbilityContext context)
    {
        return false;
    }

    public NetworkWardenAbilityState BuildSnapshot()
    {
        // A subclass payload may be null, so it is replaced with an empty array and the snapshot
        // always carries a non-null byte array.
        byte[] payload = BuildPayload();
        return new NetworkWardenAbilityState
        {
            playerSlot = (byte)OwnerSlot,
            abilityId = (byte)AbilityId,
            state = (byte)State,
            cooldownRemainingTicks = CooldownRemainingTicks,
            payload = payload ?? Array.Empty<byte>()
        };
    }

    protected abstract ushort GetCooldownTicks(DataSessionRules rules);

    protected void SetState(WardenAbilityState value)
    {
        state = value;
    }

    protected void StartCooldown(DataSessionRules rules)
    {
        cooldownRemainingTicks = GetCooldownTicks(rules);
        state = WardenAbilityState.Cooldown;
    }

    /// <summary>
    /// Fires one projectile from the owner's paddle and starts the cooldown; with every projectile
    /// slot taken nothing fires and the ability stays ready.
    /// </summary>
    protected bool TryFireProjectile(WardenAbilityContext context, WardenAbilityProjectileKind definitionId)
    {
        // The readiness check comes first, so the paddle position is not read and no spawn is
        // attempted while cooling down.
        if (!IsReady)
        {
            return false;
        }

        Vector2 spawnPosition = context.Simulation.GetPaddlePosition(OwnerSlot);
        if (!context.Simulation.TrySpawnAbilityProjectile(OwnerSlot, OwnerFaction, definitionId, spawnPosition, out _))
        {
            return false;
        }

        // The cooldown starts only after a successful spawn.
        StartCooldown(context.Rules);
        return true;
    }

    protected void TickCooldown()
    {
        // This guard keeps the unsigned counter from wrapping from 0 to 65535.
        if (cooldownRemainingTicks > 0)
        {
            cooldownRemainingTicks--;
        }
    }

    protected virtual byte[] BuildPayload()
    {
        return Array.Empty<byte>();
    }
}

/// <summary>
/// Holds the stats for one projectile kind, as returned by
/// WardenAbilityBalance.GetProjectileDefinition.
/// </summary>
public readonly struct WardenProjectileDefinition
{
    public readonly WardenAbilityProjectileKind definitionId;
    public readonly int damage;
    public readonly float speed;
    public readonly Vector2 colliderSize;

    public WardenProjectileDefinition(
        WardenAbilityProjectileKind definitionId,
        int damage,
        float speed,
        Vector2 colliderSize)
    {
        this.definitionId = definitionId;
        this.damage = damage;
        this.speed = speed;
        this.colliderSize = colliderSize;
    }
}
