/*
 * Runs a tick-driven, server-side simulation of a two-paddle brick duel and turns its state into
 * network snapshots. A caller calls Initialize, then StartMatch, queues input samples with
 * QueueInput and calls Tick once per step. Each Tick merges that tick's samples, lets bots
 * overwrite their slot's input, and moves paddles; once the start tick is reached it also runs
 * abilities, then serves, then ball physics. Balls are swept against walls, paddles and bricks,
 * and a captured brick spills its excess damage into neighbours. Capturing a crown ends the match,
 * and the winner is read once through TryConsumeMatchResult.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class DataSessionSimulation : IDuelSessionSimulation
{
    /// <summary>
    /// Fixed size of the projectile pool. When every slot is active, a spawn returns false instead
    /// of growing the pool.
    /// </summary>
    public const int MaximumAbilityProjectileCount = 32;

    /// <summary>
    /// Shared empty array that ResetAbilities puts in place of a null abilities array, so its loop
    /// over abilities still runs.
    /// </summary>
    private readonly WardenAbilityRuntime[] emptyAbilities = Array.Empty<WardenAbilityRuntime>();
    /// <summary>
    /// Samples queued by QueueInput, grouped by the tick stamped on each sample. ApplyInputs reads
    /// and removes the list for the tick being simulated.
    /// </summary>
    private readonly Dictionary<ushort, List<NetworkInputSample>> inputsByTick = new Dictionary<ushort, List<NetworkInputSample>>();
    /// <summary>
    /// Court data: balls, paddles, bricks, lookup by location and match flags. Initialize and
    /// StartMatch rebuild it from the rules, and Dispose sets it to null, which Tick and
    /// BuildSnapshot check.
    /// </summary>
    private DataCourtState state;
    private DataSessionRules rules;
    private GameType gameType;
    private PlayerMode playerMode;
    private uint matchSeed;
    /// <summary>
    /// Merged input for the current tick per slot. ApplyInputs rebuilds both, ApplyBotInput then
    /// overwrites a bot's slot by reference, and paddles, serves and abilities all read them
    /// afterwards.
    /// </summary>
    private NetworkInputSample bottomInput;
    private NetworkInputSample topInput;
    /// <summary>
    /// Per-slot record of the last accepted paddle proposal and sustained move input. Paddle
    /// validation checks proposals against it and extrapolates motion from it between fresh
    /// samples.
    /// </summary>
    private RemoteInputState bottomRemoteInputState;
    private RemoteInputState topRemoteInputState;
    private ServerBotConfig[] botConfigs;
    /// <summary>
    /// Ability kinds taken from the config. A bot falls back to its side's kind when its warden id
    /// maps to no ability.
    /// </summary>
    private WardenAbilityKind bottomManualAbilityKind;
    private WardenAbilityKind topManualAbilityKind;
    /// <summary>
    /// Tick of the step in progress. New projectiles store it as their spawn tick, and expiry
    /// measures their age against it.
    /// </summary>
    private ushort currentSimulationTick;
    private BotRuntimeState bottomBotRuntimeState;
    private BotRuntimeState topBotRuntimeState;
    /// <summary>
    /// At most one ability per side, in bottom-then-top order when both sides have one. Snapshot
    /// order follows the same order.
    /// </summary>
    private WardenAbilityRuntime[] abilities = Array.Empty<WardenAbilityRuntime>();
    /// <summary>
    /// Pool of projectile slots. An inactive slot is free, and clearing a slot writes the default
    /// value, which has active false.
    /// </summary>
    private DataAbilityProjectileState[] abilityProjectiles = Array.Empty<DataAbilityProjectileState>();
    /// <summary>
    /// Next candidate projectile id. It starts at 1, and allocation skips 0, so 0 marks the out
    /// value of a spawn that failed.
    /// </summary>
    private ushort nextAbilityProjectileId;
    /// <summary>
    /// Ticks of Disrupt slow left on each paddle. TickDisruptSlow counts them down and
    /// ApplyDisruptSlow turns them into paddle speed.
    /// </summary>
    private ushort bottomDisruptSlowRemainingTicks;
    private ushort topDisruptSlowRemainingTicks;
    /// <summary>
    /// Small distance added past each brick entry so the next sweep starts just beyond the hit. It
    /// also serves as the squared-speed threshold for a stopped ball and as the tolerance for
    /// grouping equal-distance hostile hits.
    /// </summary>
    private const float SweepAdvanceEpsilon = 0.0001f;
    /// <summary>
    /// Tolerance for treating two brick entry distances as a tie during dual-ball impact selection.
    /// </summary>
    private const float ImpactDistanceEpsilon = 0.0001f;
    /// <summary>
    /// Move inputs with magnitude at or below this count as no movement, both for bots nearing
    /// their target and for remote direction tracking.
    /// </summary>
    private const float MoveInputEpsilon = 0.01f;
    /// <summary>
    /// Extra slack in world units allowed on top of the maximum paddle travel between two accepted
    /// proposals.
    /// </summary>
    private const float PositionTolerance = 0.1f;
    /// <summary>
    /// Slack added to the paddle move speed when clamping a proposed paddle velocity.
    /// </summary>
    private const float VelocityTolerance = 0.25f;
    /// <summary>
    /// Minimum swipe length in pixels for a swipe to launch a held ball. The check squares it, so
    /// 80 becomes 6400 against the vector's squared length.
    /// </summary>
    private const float TouchSwipeLaunchThresholdPixels = 80f;
    /// <summary>
    /// Number of ticks a paddle keeps moving on its last accepted velocity after fresh samples stop
    /// arriving.
    /// </summary>
    private const byte MaximumProposalContinuationTicks = 3;
    /// <summary>
    /// Consecutive samples in one direction needed before a paddle may keep moving without fresh
    /// samples.
    /// </summary>
    private const byte MinimumStableDirectionSamples = 2;
    /// <summary>
    /// Consecutive wall bounces, with no brick or paddle contact between them, that count as a
    /// stall.
    /// </summary>
    private const int ConsecutiveWallHitLimit = 4;
    /// <summary>
    /// Ticks a moving ball may stay inside one small region before it counts as stalled.
    /// </summary>
    private const int SpatialStallTickLimit = 12;
    /// <summary>
    /// Side length of that region in world units, applied separately to x and y.
    /// </summary>
    private const float SpatialStallRegionSize = 0.35f;
    /// <summary>
    /// Upper limit of the combo stack. A ball at this stack moves at the rules' maximum speed
    /// multiplier.
    /// </summary>
    private const int MaxComboStack = 300;
    /// <summary>
    /// Combo added for each bounce. From zero, 30 bounces reach the 300 limit.
    /// </summary>
    private const int ComboIncreasePerBounce = 10;
    /// <summary>
    /// Projectile lifetime, turned into ticks through the rules each time expiry is checked.
    /// </summary>
    private const float MaximumAbilityProjectileLifetimeSeconds = 3f;
    /// <summary>
    /// Set by Initialize and cleared by Dispose. StartMatch, QueueInput, Tick and BuildSnapshot do
    /// nothing until it is set.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Set once by CompleteMatch and cleared by TryConsumeMatchResult, so the caller sees each
    /// result only once.
    /// </summary>
    private bool matchResultPending;
    private BrickFaction pendingWinningFaction;

    /// <summary>
    /// Creates the bottom ability first, then the top, and skips any side whose kind has no
    /// runtime. It also replaces the projectile pool with a fresh, empty pool of fixed size and
    /// resets id allocation and both slow timers.
    /// </summary>
    private void InitializeAbilities(ServerSessionConfig config)
    {
        List<WardenAbilityRuntime> configuredAbilities = new List<WardenAbilityRuntime>(2);
        if (TryCreateAbility(config.bottomManualAbilityKind,
                NetworkPlayerSlot.Bottom,
                BrickFaction.Blue,
                out WardenAbilityRuntime bottomAbility))
        {
            configuredAbilities.Add(bottomAbility);
        }

        if (TryCreateAbility(config.topManualAbilityKind,
                NetworkPlayerSlot.Top,
                BrickFaction.Red,
                out WardenAbilityRuntime topAbility))
        {
            configuredAbilities.Add(topAbility);
        }

        abilities = configuredAbilities.ToArray();
        abilityProjectiles = new DataAbilityProjectileState[MaximumAbilityProjectileCount];
        nextAbilityProjectileId = 1;
        bottomDisruptSlowRemainingTicks = 0;
        topDisruptSlowRemainingTicks = 0;
    }

    /// <summary>
    /// Maps a kind to a runtime object bound to the owner's slot and faction. Kinds not listed,
    /// such as None, give null, and the method returns false.
    /// </summary>
    private static bool TryCreateAbility(WardenAbilityKind abilityKind,
        NetworkPlayerSlot ownerSlot,
        BrickFaction ownerFaction,
        out WardenAbilityRuntime ability)
    {
        ability = abilityKind switch
        {
            WardenAbilityKind.Equaliser => new EqualiserAbilityRuntime(ownerSlot, ownerFaction),
            WardenAbilityKind.Barrage => new BarrageAbilityRuntime(ownerSlot, ownerFaction),
            WardenAbilityKind.Capture => new CaptureAbilityRuntime(ownerSlot, ownerFaction),
            WardenAbilityKind.Disrupt => new DisruptAbilityRuntime(ownerSlot, ownerFaction),
            WardenAbilityKind.Missile => new MissileAbilityRuntime(ownerSlot, ownerFaction),
            _ => null
        };

        return ability != null;
    }

    /// <summary>
    /// Runs from StartMatch. It makes sure both arrays exist, then clears projectiles, which also
    /// calls EndMatch on each ability. Only after that does each ability get StartMatch with the
    /// current rules, so an ability sees EndMatch before StartMatch.
    /// </summary>
    private void ResetAbilities()
    {
        if (abilities == null)
        {
            abilities = emptyAbilities;
        }

        if (abilityProjectiles == null || abilityProjectiles.Length == 0)
        {
            abilityProjectiles = new DataAbilityProjectileState[MaximumAbilityProjectileCount];
        }

        ClearAbilityProjectiles();

        foreach (WardenAbilityRuntime ability in abilities)
        {
            ability.StartMatch(rules);
        }
    }

    /// <summary>
    /// Runs once per started tick, in this order: slow timers count down, each ability ticks with
    /// its owner's merged input and may activate, projectiles move and collide, and paddle speeds
    /// are recomputed. SimulatePaddles has already run this tick, so a new slow first limits paddle
    /// speed on the next tick.
    /// </summary>
    private void SimulateAbilities(ushort currentTick)
    {
        if (abilities == null)
        {
            return;
        }

        TickDisruptSlow();

        foreach (WardenAbilityRuntime ability in abilities)
        {
            // Any owner slot other than Bottom reads the top input.
            NetworkInputSample input = ability.OwnerSlot == NetworkPlayerSlot.Bottom ? bottomInput : topInput;
            WardenAbilityContext context = new WardenAbilityContext(this, rules, currentTick, input);
            ability.Tick(context);

            // The ability button is not passed on to the Equaliser here. Its effect is read
            // through GetEqualiserBonus when a paddle bounces or captures a ball.
            if (input.abilityPressed && ability.AbilityId != WardenAbilityKind.Equaliser)
            {
                ability.TryActivate(context);
            }
        }

        SimulateAbilityProjectiles();
        ApplyDisruptSlow();
    }

    /// <summary>
    /// Returns the bonus of the first Equaliser owned by the given slot, or 0 when that slot has
    /// none.
    /// </summary>
    private int GetEqualiserBonus(NetworkPlayerSlot playerSlot)
    {
        if (abilities == null)
        {
            return 0;
        }

        foreach (WardenAbilityRuntime ability in abilities)
        {
            if (ability is EqualiserAbilityRuntime equaliserAbility && ability.OwnerSlot == playerSlot)
            {
                return equaliserAbility.GetBonus();
            }
        }

        return 0;
    }

    /// <summary>
    /// Weighs every brick by its tier's maximum health, ignoring current health, to get own,
    /// opponent and total value. Neutral bricks add to the total only.
    /// </summary>
    public int ResolveEqualiserBonus(BrickFaction ownerFaction)
    {
        int ownValue = 0;
        int opponentValue = 0;
        int totalValue = 0;
        foreach (DataBrickState brick in state.bricks)
        {
            int brickValue = rules.GetMaxHealth(brick.tier);
            totalValue += brickValue;
            if (brick.faction == ownerFaction)
            {
                ownValue += brickValue;
            }
            else if (brick.faction != BrickFaction.Neutral)
            {
                opponentValue += brickValue;
            }
        }

        return ResolveEqualiserBonus(ownValue, opponentValue, totalValue);
    }

    /// <summary>
    /// Returns 0 when the owner is level or ahead. Otherwise it returns a multiple of 5 from 5 to
    /// 125. Example: own 1000, opponent 1200, total 4000 gives a deficit ratio of 0.05, scaled to
    /// 0.2; 0.2 to the power 0.7 is about 0.324, 125 times that is 40.5, rounded to 41, and
    /// rounding 41/5 gives 8, so the bonus is 40.
    /// </summary>
    private static int ResolveEqualiserBonus(int ownValue, int opponentValue, int totalValue)
    {
        if (totalValue <= 0 || opponentValue <= ownValue)
        {
            return 0;
        }

        // Dividing by 0.25 means a deficit of a quarter of the total value or more saturates the
        // weight at 1. The 0.7 power raises small deficits toward larger bonuses.
        float weighted = Mathf.Pow(Mathf.Clamp01((opponentValue - ownValue) / (float)totalValue / 0.25f), 0.7f);
        // Rounds first to whole points, then to the nearest multiple of 5.
        int bonusValue = Mathf.RoundToInt(Mathf.RoundToInt(125f * weighted) / 5f) * 5;
        // The Max with 5 gives any real deficit at least a 5-point bonus, even when the weighted
        // value rounds to 0.
        return Mathf.Clamp(Mathf.Max(5, bonusValue), 0, 125);
    }

    public DataPaddleState GetPaddleState(NetworkPlayerSlot slot)
    {
        // GetPaddle maps Top to paddles[1] and any other slot to paddles[0].
        return GetPaddle(slot);
    }

    public Vector2 GetPaddlePosition(NetworkPlayerSlot slot)
    {
        return GetPaddle(slot).position;
    }

    /// <summary>
    /// True when any active projectile of the given kind belongs to the given owner.
    /// </summary>
    public bool HasActiveAbilityProjectile(NetworkPlayerSlot ownerSlot, WardenAbilityProjectileKind definitionId)
    {
        if (abilityProjectiles == null)
        {
            return false;
        }

        foreach (DataAbilityProjectileState projectile in abilityProjectiles)
        {
            if (projectile.active
                && projectile.ownerSlot == ownerSlot
                && projectile.definitionId == definitionId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any slot other than Top, including None, reads the bottom timer.
    /// </summary>
    public ushort GetDisruptSlowRemainingTicks(NetworkPlayerSlot playerSlot)
    {
        return playerSlot == NetworkPlayerSlot.Top
            ? topDisruptSlowRemainingTicks
            : bottomDisruptSlowRemainingTicks;
    }

    /// <summary>
    /// Any slot other than Top, including None, maps to Top.
    /// </summary>
    public static NetworkPlayerSlot GetOpposingSlot(NetworkPlayerSlot playerSlot)
    {
        return playerSlot == NetworkPlayerSlot.Top ? NetworkPlayerSlot.Bottom : NetworkPlayerSlot.Top;
    }

    /// <summary>
    /// Offers a paddle contact to the first Capture ability owned by the paddle's slot. The context
    /// carries tick 0 and a default input sample, not the current tick's values.
    /// </summary>
    private bool TryCaptureBall(ref DataBallState ball, DataPaddleState paddle)
    {
        if (abilities == null)
        {
            return false;
        }

        foreach (WardenAbilityRuntime ability in abilities)
        {
            if (ability is CaptureAbilityRuntime captureAbility && ability.OwnerSlot == paddle.slot)
            {
                WardenAbilityContext context = new WardenAbilityContext(this, rules, 0, default);
                // Returns the answer of the first matching ability; later abilities are not
                // checked.
                return captureAbility.TryCapture(context, ref ball);
            }
        }

        return false;
    }

    /// <summary>
    /// Places the ball on the owner's serve spot as an armed, stationary ball of the paddle's
    /// faction, held by the ability. The capture counts as a bounce for combo. Damage is at least
    /// 100, plus any Equaliser bonus, then clamped by BallDamageUtility.
    /// </summary>
    public void CaptureBall(NetworkPlayerSlot ownerSlot, ref DataBallState ball)
    {
        DataPaddleState paddle = GetPaddle(ownerSlot);
        // A capture ends the current wall-bounce streak, as a paddle hit does.
        ResetWallHitStreak(ref ball);
        ball.position = GetClampedServePosition(ownerSlot, paddle.position.x, ball.radius);
        ball.velocity = Vector2.zero;
        ball.faction = paddle.faction;
        ball.state = BallState.Armed;
        ball.heldByAbility = true;
        ball.abilityHolderSlot = ownerSlot;
        ball.heldForServe = false;
        // IncreaseComboStack also rescales speed, but the velocity was just zeroed, so only the
        // stack and damage change.
        IncreaseComboStack(ref ball);
        int equaliserBonus = GetEqualiserBonus(ownerSlot);
        int capturedDamage = Mathf.Max(100, GetArmedDamage(ball));
        ball.damage = BallDamageUtility.Clamp(capturedDamage + equaliserBonus);
    }

    /// <summary>
    /// Keeps a held ball pinned to the owner's serve spot while the paddle moves. An out-of-range
    /// ball id is ignored, and the ball's held flags are not checked here.
    /// </summary>
    public void HoldCapturedBall(NetworkPlayerSlot ownerSlot, byte ballId)
    {
        if (ballId >= state.balls.Length)
        {
            return;
        }

        DataBallState ball = state.balls[ballId];
        DataPaddleState paddle = GetPaddle(ownerSlot);
        ball.position = GetClampedServePosition(ownerSlot, paddle.position.x, ball.radius);
        ball.velocity = Vector2.zero;
        state.balls[ballId] = ball;
    }

    /// <summary>
    /// Releases a held ball along the given direction. A captured speed of 0 or less falls back to
    /// the rules' speed for this game type, where the flag passed says whether the mode is online
    /// PvP. A zero direction normalises to zero and leaves the ball stopped.
    /// </summary>
    public void ReleaseCapturedBall(byte ballId, Vector2 releaseDirection, float capturedSpeed)
    {
        if (ballId >= state.balls.Length)
        {
            return;
        }

        DataBallState ball = state.balls[ballId];
        float serveSpeed = capturedSpeed > 0f
            ? capturedSpeed
            : rules.GetBallSpeed(gameType, playerMode == PlayerMode.OnlinePvP);
        ball.heldByAbility = false;
        ball.abilityHolderSlot = NetworkPlayerSlot.None;
        ball.heldForServe = false;
        ball.servingPlayerSlot = NetworkPlayerSlot.None;
        ball.velocity = releaseDirection.normalized * serveSpeed;
        state.balls[ballId] = ball;
    }

    /// <summary>
    /// Only free balls qualify: active, and held neither for a serve nor by an ability. In
    /// single-ball mode any such ball qualifies for either slot.
    /// </summary>
    public bool IsCaptureEligibleBall(DataBallState ball, NetworkPlayerSlot playerSlot)
    {
        if (!ball.active || ball.heldForServe || ball.heldByAbility)
        {
            return false;
        }

        if (gameType == GameType.SingleBall)
        {
            return true;
        }

        // In dual-ball mode Bottom can capture ball 0 or any ball currently Blue, while Top can
        // capture ball 1 or any ball currently Red.
        return playerSlot == NetworkPlayerSlot.Bottom
            ? ball.ballId == 0 || ball.faction == BrickFaction.Blue
            : ball.ballId == 1 || ball.faction == BrickFaction.Red;
    }

    /// <summary>
    /// Lets abilities use the serve rule for directions: the direction must point away from the
    /// owner's end.
    /// </summary>
    public static bool TryGetLegalAbilityDirection(NetworkPlayerSlot playerSlot,
        Vector2 rawDirection,
        out Vector2 direction)
    {
        return TryGetLegalLaunchDirection(playerSlot, rawDirection, out direction);
    }

    /// <summary>
    /// Lets abilities use the default serve direction of the given slot.
    /// </summary>
    public Vector2 ResolveFallbackAbilityDirection(NetworkPlayerSlot playerSlot)
    {
        return ResolveFallbackLaunchDirection(playerSlot);
    }

    /// <summary>
    /// Fills the first inactive slot with a new projectile. When every slot is active it returns
    /// false, with id 0.
    /// </summary>
    public bool TrySpawnAbilityProjectile(NetworkPlayerSlot ownerSlot,
        BrickFaction ownerFaction,
        WardenAbilityProjectileKind definitionId,
        Vector2 spawnPosition,
        out ushort projectileId)
    {
        projectileId = 0;
        if (abilityProjectiles == null || abilityProjectiles.Length == 0)
        {
            return false;
        }

        for (int i = 0; i < abilityProjectiles.Length; i++)
        {
            if (abilityProjectiles[i].active)
            {
                continue;
            }

            projectileId = AllocateAbilityProjectileId();
            abilityProjectiles[i] = CreateAbilityProjectileState(projectileId,
                ownerSlot,
                ownerFaction,
                definitionId,
                spawnPosition);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Spawns two projectiles only if two free slots exist, so a pair is never half-spawned. Ids
    /// are allocated in sequence, and the first id goes to the lower slot index.
    /// </summary>
    public bool TrySpawnAbilityProjectilePair(NetworkPlayerSlot ownerSlot,
        BrickFaction ownerFaction,
        WardenAbilityProjectileKind definitionId,
        Vector2 firstPosition,
        Vector2 secondPosition,
        out ushort firstProjectileId,
        out ushort secondProjectileId)
    {
        firstProjectileId = 0;
        secondProjectileId = 0;
        if (abilityProjectiles == null || abilityProjectiles.Length < 2)
        {
            return false;
        }

        int firstSlotIndex = -1;
        int secondSlotIndex = -1;
        // Stops at the second free slot found. The first free index is kept in firstSlotIndex.
        for (int i = 0; i < abilityProjectiles.Length; i++)
        {
            if (abilityProjectiles[i].active)
            {
                continue;
            }

            if (firstSlotIndex < 0)
            {
                firstSlotIndex = i;
                continue;
            }

            secondSlotIndex = i;
            break;
        }

        if (secondSlotIndex < 0)
        {
            return false;
        }

        firstProjectileId = AllocateAbilityProjectileId();
        secondProjectileId = AllocateAbilityProjectileId();
        abilityProjectiles[firstSlotIndex] = CreateAbilityProjectileState(firstProjectileId,
            ownerSlot,
            ownerFaction,
            definitionId,
            firstPosition);
        abilityProjectiles[secondSlotIndex] = CreateAbilityProjectileState(secondProjectileId,
            ownerSlot,
            ownerFaction,
            definitionId,
            secondPosition);
        return true;
    }

    /// <summary>
    /// Empties every projectile slot, zeroes both slow timers and calls EndMatch on each ability.
    /// ResetAbilities, CompleteMatch, StartMatch and Dispose all call it.
    /// </summary>
    public void ClearAbilityProjectiles()
    {
        if (abilityProjectiles != null)
        {
            for (int i = 0; i < abilityProjectiles.Length; i++)
            {
                abilityProjectiles[i] = default;
            }
        }

        bottomDisruptSlowRemainingTicks = 0;
        topDisruptSlowRemainingTicks = 0;

        if (abilities == null)
        {
            return;
        }

        foreach (WardenAbilityRuntime ability in abilities)
        {
            ability.EndMatch();
        }
    }

    /// <summary>
    /// Projectiles travel straight away from their owner's end: upward for Bottom, downward for
    /// Top, at the definition's speed, with no sideways motion. The id stored is the one on the
    /// looked-up definition.
    /// </summary>
    private DataAbilityProjectileState CreateAbilityProjectileState(ushort projectileId,
        NetworkPlayerSlot ownerSlot,
        BrickFaction ownerFaction,
        WardenAbilityProjectileKind definitionId,
        Vector2 spawnPosition)
    {
        WardenProjectileDefinition definition = WardenAbilityBalance.GetProjectileDefinition(definitionId);
        float verticalDirection = ownerSlot == NetworkPlayerSlot.Top ? -1f : 1f;
        return new DataAbilityProjectileState
        {
            projectileId = projectileId,
            ownerSlot = ownerSlot,
            faction = ownerFaction,
            definitionId = definition.definitionId,
            position = spawnPosition,
            velocity = new Vector2(0f, verticalDirection * definition.speed),
            spawnTick = currentSimulationTick,
            active = true
        };
    }

    /// <summary>
    /// Hands out rising ids, wrapping from 65535 back to 1, and skips any id still held by an
    /// active projectile. Example: with the counter at 65535 it returns 65535 and moves the counter
    /// to 1. The pool holds far fewer active ids than there are values, so the loop ends.
    /// </summary>
    private ushort AllocateAbilityProjectileId()
    {
        ushort projectileId;
        do
        {
            projectileId = nextAbilityProjectileId;
            nextAbilityProjectileId++;
            if (nextAbilityProjectileId == 0)
            {
                nextAbilityProjectileId = 1;
            }
        }
        while (projectileId == 0 || HasActiveAbilityProjectileId(projectileId));

        return projectileId;
    }

    private bool HasActiveAbilityProjectileId(ushort projectileId)
    {
        foreach (DataAbilityProjectileState projectile in abilityProjectiles)
        {
            if (projectile.active && projectile.projectileId == projectileId)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves each active projectile one step, then runs its tests in this order: expiry, fallout,
    /// ball contact, contact with a later opposing projectile, warden hit, brick hit. The first
    /// test that returns true clears the slot and the rest are skipped, so a projectile touching a
    /// ball is removed before it can reach a brick.
    /// </summary>
    private void SimulateAbilityProjectiles()
    {
        if (abilityProjectiles == null)
        {
            return;
        }

        for (int i = 0; i < abilityProjectiles.Length; i++)
        {
            DataAbilityProjectileState projectile = abilityProjectiles[i];
            if (!projectile.active)
            {
                continue;
            }

            Vector2 previousPosition = projectile.position;
            // The position is advanced before the tests, so every test sees where the projectile
            // is at the end of this step.
            projectile.position += projectile.velocity * rules.deltaTime;

            if (HasAbilityProjectileExpired(projectile)
                || ResolveAbilityProjectileFallout(projectile)
                || ResolveAbilityProjectileBallCollision(projectile)
                || ResolveAbilityProjectileProjectileCollision(i, projectile)
                || ResolveAbilityProjectileWardenCollision(projectile)
                || ResolveAbilityProjectileBrickCollision(projectile, previousPosition))
            {
                // Writing the default value clears the slot, which makes it free for the next
                // spawn.
                abilityProjectiles[i] = default;
                continue;
            }

            abilityProjectiles[i] = projectile;
        }
    }

    /// <summary>
    /// Computes age in ushort arithmetic, so it stays correct when the tick counter wraps. Example:
    /// spawn tick 65530 and current tick 4 give (ushort)(4 - 65530) = 10.
    /// </summary>
    private bool HasAbilityProjectileExpired(DataAbilityProjectileState projectile)
    {
        ushort maximumLifetimeTicks = WardenAbilityBalance.SecondsToTicks(MaximumAbilityProjectileLifetimeSeconds,
            rules);
        return (ushort)(currentSimulationTick - projectile.spawnTick) >= maximumLifetimeTicks;
    }

    private bool ResolveAbilityProjectileFallout(DataAbilityProjectileState projectile)
    {
        // A projectile beyond either fallout line is removed without any effect.
        return projectile.position.y > rules.topFalloutY || projectile.position.y < rules.bottomFalloutY;
    }

    /// <summary>
    /// Treats the projectile as a circle whose radius is half its larger collider side, and removes
    /// it on overlap with any free ball; the ball is not changed. Example: a collider of 0.2 by 0.6
    /// gives radius 0.3, so a ball of radius 0.15 counts when its centre is within 0.45.
    /// </summary>
    private bool ResolveAbilityProjectileBallCollision(DataAbilityProjectileState projectile)
    {
        WardenProjectileDefinition projectileDefinition = WardenAbilityBalance.GetProjectileDefinition(projectile.definitionId);

        for (int index = 0; index < state.balls.Length; index++)
        {
            DataBallState ball = state.balls[index];
            if (!ball.active || ball.heldForServe || ball.heldByAbility)
            {
                continue;
            }

            float projectileRadius = Mathf.Max(projectileDefinition.colliderSize.x,
                projectileDefinition.colliderSize.y) * 0.5f;
            float roughCombinedRadius = projectileRadius + ball.radius;
            float sqrDistance = (ball.position - projectile.position).sqrMagnitude;
            if (sqrDistance <= roughCombinedRadius * roughCombinedRadius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks only projectiles at higher indices, so each pair is tested once per tick, by its
    /// lower-index member. Those projectiles have not moved yet this tick, so their position one
    /// step ahead is used. On contact both are removed: the other one here and this one by the
    /// caller. Projectiles of the same faction pass through each other.
    /// </summary>
    private bool ResolveAbilityProjectileProjectileCollision(int projectileIndex,
        DataAbilityProjectileState projectile)
    {
        WardenProjectileDefinition projectileDefinition = WardenAbilityBalance.GetProjectileDefinition(projectile.definitionId);
        for (int otherIndex = projectileIndex + 1; otherIndex < abilityProjectiles.Length; otherIndex++)
        {
            DataAbilityProjectileState other = abilityProjectiles[otherIndex];
            if (!other.active || other.faction == projectile.faction)
            {
                continue;
            }

            WardenProjectileDefinition otherDefinition = WardenAbilityBalance.GetProjectileDefinition(other.definitionId);
            float combinedRadius = GetProjectileApproximationRadius(projectileDefinition)
                + GetProjectileApproximationRadius(otherDefinition);
            Vector2 otherSegmentEnd = other.position + other.velocity * rules.deltaTime;
            if ((otherSegmentEnd - projectile.position).sqrMagnitude > combinedRadius * combinedRadius)
            {
                continue;
            }

            abilityProjectiles[otherIndex] = default;
            return true;
        }

        return false;
    }

    private static float GetProjectileApproximationRadius(WardenProjectileDefinition definition)
    {
        return Mathf.Max(definition.colliderSize.x, definition.colliderSize.y) * 0.5f;
    }

    /// <summary>
    /// Only Disrupt projectiles can hit a warden. The target is the opposing paddle's box, grown by
    /// half the projectile collider. A hit sets that paddle's slow timer to the full duration; it
    /// does not add to what remains.
    /// </summary>
    private bool ResolveAbilityProjectileWardenCollision(DataAbilityProjectileState projectile)
    {
        if (projectile.definitionId != WardenAbilityProjectileKind.Disrupt)
        {
            return false;
        }

        NetworkPlayerSlot targetSlot = GetOpposingSlot(projectile.ownerSlot);
        DataPaddleState paddle = GetPaddle(targetSlot);
        WardenProjectileDefinition projectileDefinition = WardenAbilityBalance.GetProjectileDefinition(projectile.definitionId);
        Vector2 expandedPaddleHalfSize = new Vector2(paddle.halfWidth, paddle.halfHeight)
            + projectileDefinition.colliderSize * 0.5f;
        if (!IsPointInsideExpandedBrick(projectile.position, paddle.position, expandedPaddleHalfSize))
        {
            return false;
        }

        ushort slowDurationTicks = DisruptAbilityRuntime.GetSlowDurationTicks(rules);
        if (targetSlot == NetworkPlayerSlot.Top)
        {
            topDisruptSlowRemainingTicks = slowDurationTicks;
        }
        else
        {
            bottomDisruptSlowRemainingTicks = slowDurationTicks;
        }

        return true;
    }

    /// <summary>
    /// Sweeps this step's travel against bricks of other factions and applies the definition's
    /// damage to the first brick entered. The projectile is used up by that hit. Disrupt
    /// projectiles skip bricks entirely.
    /// </summary>
    private bool ResolveAbilityProjectileBrickCollision(DataAbilityProjectileState projectile,
        Vector2 previousPosition)
    {
        if (projectile.definitionId == WardenAbilityProjectileKind.Disrupt)
        {
            return false;
        }

        Vector2 sweptMotion = projectile.position - previousPosition;
        float sweptDistance = sweptMotion.magnitude;
        // A projectile that did not move this step cannot enter a brick.
        if (sweptDistance <= 0f)
        {
            return false;
        }

        Vector2 sweepDirection = sweptMotion / sweptDistance;
        if (!TryFindEarliestAbilityBrickHit(projectile,
                previousPosition,
                sweepDirection,
                sweptDistance,
                out int brickIndex))
        {
            return false;
        }

        DataBrickState brick = state.bricks[brickIndex];
        WardenProjectileDefinition projectileDefinition = WardenAbilityBalance.GetProjectileDefinition(projectile.definitionId);
        ApplyAbilityDamage(projectile.faction, projectileDefinition.damage, ref brick);
        state.bricks[brickIndex] = brick;
        return true;
    }

    /// <summary>
    /// Bricks whose grown box already contains the segment start are skipped, so only entries from
    /// outside count. A later brick replaces the current best only when its entry distance is
    /// strictly smaller, so ties keep the lower index.
    /// </summary>
    private bool TryFindEarliestAbilityBrickHit(DataAbilityProjectileState projectile,
        Vector2 segmentStart,
        Vector2 direction,
        float maxDistance,
        out int brickIndex)
    {
        brickIndex = -1;
        float hitDistance = float.MaxValue;
        WardenProjectileDefinition projectileDefinition = WardenAbilityBalance.GetProjectileDefinition(projectile.definitionId);

        for (int i = 0; i < state.bricks.Length; i++)
        {
            DataBrickState brick = state.bricks[i];
            if (brick.faction == projectile.faction)
            {
                continue;
            }

            Vector2 expandedHalfSize = brick.size * 0.5f + projectileDefinition.colliderSize * 0.5f;
            if (IsPointInsideExpandedBrick(segmentStart, brick.center, expandedHalfSize)
                || !TryGetSegmentEntryDistance(segmentStart,
                    direction,
                    maxDistance,
                    brick.center,
                    expandedHalfSize,
                    out float entryDistance)
                || entryDistance >= hitDistance)
            {
                continue;
            }

            hitDistance = entryDistance;
            brickIndex = i;
        }

        return brickIndex >= 0;
    }

    /// <summary>
    /// Follows the same damage and capture rules as a ball hit, with no ball to drain. Damage below
    /// current health is subtracted. Otherwise the brick flips to the attacker at full tier health
    /// and the excess spills into neighbours, or the match ends when the brick is a crown. Example:
    /// 150 damage on a brick with 100 health flips it and sends 50 overflow.
    /// </summary>
    private void ApplyAbilityDamage(BrickFaction attackingFaction, int damage, ref DataBrickState brick)
    {
        if (damage <= 0 || brick.health <= 0 || brick.faction == attackingFaction)
        {
            return;
        }

        if (damage < brick.health)
        {
            brick.health -= damage;
            return;
        }

        int overflowDamage = damage - brick.health;
        brick.faction = attackingFaction;
        brick.health = rules.GetMaxHealth(brick.tier);

        if (brick.isCrown)
        {
            CompleteMatch(attackingFaction);
            return;
        }

        ResolveOverflow(brick.location, attackingFaction, overflowDamage);
    }

    /// <summary>
    /// Runs before abilities tick, so a slow set last tick is reduced by one before this tick's
    /// speed is applied.
    /// </summary>
    private void TickDisruptSlow()
    {
        if (bottomDisruptSlowRemainingTicks > 0)
        {
            bottomDisruptSlowRemainingTicks--;
        }

        if (topDisruptSlowRemainingTicks > 0)
        {
            topDisruptSlowRemainingTicks--;
        }
    }

    /// <summary>
    /// A slowed paddle moves at 65% of its normal speed, so a normal speed of 10 becomes 6.5. The
    /// speed goes back to normal on the tick the timer reaches 0.
    /// </summary>
    private void ApplyDisruptSlow()
    {
        for (int index = 0; index < state.paddles.Length; index++)
        {
            DataPaddleState paddle = state.paddles[index];
            bool isSlowed = GetDisruptSlowRemainingTicks(paddle.slot) > 0;
            paddle.moveSpeed = paddle.normalMoveSpeed * (isSlowed ? 0.65f : 1f);
            state.paddles[index] = paddle;
        }
    }

    /// <summary>
    /// Each wall bounce adds combo like any other bounce. On the fourth consecutive wall hit the
    /// streak resets and the ball is handled as stalled. Brick and paddle contacts reset the
    /// streak.
    /// </summary>
    private void HandleWallBounce(ref DataBallState ball, ushort currentTick)
    {
        IncreaseComboStack(ref ball);
        ball.consecutiveWallHits++;
        if (ball.consecutiveWallHits < ConsecutiveWallHitLimit)
        {
            return;
        }

        ResetWallHitStreak(ref ball);
        HandleBallStall(ref ball, currentTick);
    }

    private static void ResetWallHitStreak(ref DataBallState ball)
    {
        ball.consecutiveWallHits = 0;
    }

    /// <summary>
    /// Tracks the bounding box of recent positions. A ball that keeps moving yet stays within a
    /// 0.35 by 0.35 box for 12 ticks counts as stalled. A stopped ball, or one that leaves the box,
    /// restarts the count. It returns true only after handling a stall, and the caller then skips
    /// the fallout check.
    /// </summary>
    private bool UpdateSpatialStall(ref DataBallState ball, ushort currentTick)
    {
        // A squared speed of 0.0001 or less, which is a speed of 0.01 or less, counts as stopped.
        if (ball.velocity.sqrMagnitude <= SweepAdvanceEpsilon)
        {
            ball.stallMinPosition = ball.position;
            ball.stallMaxPosition = ball.position;
            ball.stallTicks = 0;
            return false;
        }

        if (ball.stallTicks == 0)
        {
            ball.stallMinPosition = ball.position;
            ball.stallMaxPosition = ball.position;
        }
        else
        {
            ball.stallMinPosition = Vector2.Min(ball.stallMinPosition, ball.position);
            ball.stallMaxPosition = Vector2.Max(ball.stallMaxPosition, ball.position);
        }

        Vector2 bounds = ball.stallMaxPosition - ball.stallMinPosition;
        // When the box grows past the limit on either axis, tracking restarts at the current
        // position.
        if (bounds.x > SpatialStallRegionSize || bounds.y > SpatialStallRegionSize)
        {
            ball.stallMinPosition = ball.position;
            ball.stallMaxPosition = ball.position;
            ball.stallTicks = 0;
            return false;
        }

        ball.stallTicks++;
        if (ball.stallTicks < SpatialStallTickLimit)
        {
            return false;
        }

        ball.stallMinPosition = ball.position;
        ball.stallMaxPosition = ball.position;
        ball.stallTicks = 0;
        HandleBallStall(ref ball, currentTick);
        return true;
    }

    /// <summary>
    /// In single-ball mode a neutral ball that stalls goes back to a central serve after the
    /// opening delay. Any other stall is handled as a fallout on the side of the ball's own
    /// faction.
    /// </summary>
    private void HandleBallStall(ref DataBallState ball, ushort currentTick)
    {
        if (gameType == GameType.SingleBall && ball.faction == BrickFaction.Neutral)
        {
            ResetBallForCentralServe((ushort)(currentTick + rules.openingLaunchDelayTicks));
            // Reads ball 0 back from the court, because the reset was written there and the caller
            // holds a copy.
            ball = state.balls[0];
            return;
        }

        // In single-ball mode this maps a stalled Red ball to a Bottom serve and any other faction
        // to a Top serve. In dual-ball mode the ball is simply re-served by its faction's owner.
        HandleBallFallout(ref ball, ball.faction, currentTick);
    }

    private static int GetArmedDamage(DataBallState ball)
    {
        return BallDamageUtility.ComboStackToDamage(ball.comboStack);
    }

    /// <summary>
    /// Adds 10 to the stack, capped at 300, then recomputes damage from the stack and rescales
    /// speed. Example: a stack of 295 becomes 300, and the ball then moves at ballSpeed times
    /// maxBallSpeedMultiplier.
    /// </summary>
    private void IncreaseComboStack(ref DataBallState ball)
    {
        ball.comboStack = Mathf.Clamp(ball.comboStack + ComboIncreasePerBounce, 0, MaxComboStack);
        ball.damage = GetArmedDamage(ball);
        ApplyCurrentBallSpeed(ref ball);
    }

    /// <summary>
    /// In dual-ball mode the same ball id is re-served, armed and keeping its faction, by that
    /// faction's owner. In single-ball mode ball 0 is re-served as neutral by the slot the fallout
    /// side maps to: a fallout past the top (Red) gives the serve to Bottom, and past the bottom
    /// (Blue) gives it to Top.
    /// </summary>
    private void HandleBallFallout(ref DataBallState ball, BrickFaction falloutSideFaction, ushort currentTick)
    {
        if (gameType == GameType.DualBall)
        {
            // A Neutral ball maps to a Bottom serve.
            NetworkPlayerSlot servingPlayerSlot = ball.faction == BrickFaction.Red
                ? NetworkPlayerSlot.Top
                : NetworkPlayerSlot.Bottom;
            ResetBallForServe(ball.ballId, servingPlayerSlot, ball.faction, BallState.Armed, currentTick);
            // Reads the re-served ball back into the caller's copy, so the caller's later write
            // does not undo the reset.
            ball = state.balls[ball.ballId];
            return;
        }

        NetworkPlayerSlot serveWinnerSlot = falloutSideFaction == BrickFaction.Red
            ? NetworkPlayerSlot.Bottom
            : NetworkPlayerSlot.Top;
        ResetBallForServe(serveWinnerSlot, currentTick);
        ball = state.balls[0];
    }

    /// <summary>
    /// When both free balls overlap, each loses the smaller of the two combo stacks, so the weaker
    /// ball drops to zero. Example: stacks 120 and 50 become 70 and 0. Since one stack is then
    /// zero, continued overlap on later ticks does nothing until both balls build combo again.
    /// </summary>
    private void ResolveDualBallClash()
    {
        if (state.balls.Length < 2)
        {
            return;
        }

        DataBallState first = state.balls[0];
        DataBallState second = state.balls[1];
        if (!first.active || !second.active || first.heldForServe || second.heldForServe)
        {
            return;
        }

        Vector2 delta = first.position - second.position;
        float combinedRadius = first.radius + second.radius;
        if (delta.sqrMagnitude > combinedRadius * combinedRadius)
        {
            return;
        }

        int sharedCombo = Mathf.Min(first.comboStack, second.comboStack);
        if (sharedCombo <= 0)
        {
            return;
        }

        // The drift uses each ball's multiplier before the combo is reduced. Speed is recomputed
        // afterwards from the reduced stack.
        ApplyNonWallCollisionDrift(ref first, GetCurrentBallSpeedMultiplier(first));
        ApplyNonWallCollisionDrift(ref second, GetCurrentBallSpeedMultiplier(second));

        first.comboStack = Mathf.Max(0, first.comboStack - sharedCombo);
        second.comboStack = Mathf.Max(0, second.comboStack - sharedCombo);
        first.damage = GetArmedDamage(first);
        second.damage = GetArmedDamage(second);
        ApplyCurrentBallSpeed(ref first);
        ApplyCurrentBallSpeed(ref second);
        state.balls[0] = first;
        state.balls[1] = second;
    }

    /// <summary>
    /// After a hostile hit, the brick ids in the ball's cached mask are ignored while the sweep
    /// start lies inside any of their grown boxes. This stops the ball from hitting the cluster
    /// again as it leaves it. Once the start is clear of all of them, the mask is cleared. Bit i
    /// stands for brick index i.
    /// </summary>
    private bool ShouldIgnoreHostileBrickCluster(ref DataBallState ball, Vector2 segmentStart)
    {
        if (ball.ignoredHostileBrickMask == 0)
        {
            return false;
        }

        for (int brickIndex = 0; brickIndex < state.bricks.Length; brickIndex++)
        {
            ulong brickBit = 1UL << brickIndex;
            if ((ball.ignoredHostileBrickMask & brickBit) == 0)
            {
                continue;
            }

            DataBrickState brick = state.bricks[brickIndex];
            Vector2 expandedHalfSize = brick.size * 0.5f + new Vector2(ball.radius, ball.radius);
            if (IsPointInsideExpandedBrick(segmentStart, brick.center, expandedHalfSize))
            {
                return true;
            }
        }

        ball.ignoredHostileBrickMask = 0;
        return false;
    }

    /// <summary>
    /// Returns a normal that opposes the main axis of motion, used when a sweep starts inside a box
    /// and has no entry face. Ties pick the horizontal axis. Example: direction (0.6, -0.8) gives
    /// (0, 1).
    /// </summary>
    private static Vector2 ResolveSweepFallbackNormal(Vector2 direction)
    {
        if (Mathf.Abs(direction.x) >= Mathf.Abs(direction.y))
        {
            return new Vector2(direction.x > 0f ? -1f : 1f, 0f);
        }

        return new Vector2(0f, direction.y > 0f ? -1f : 1f);
    }

    /// <summary>
    /// Collects every hostile brick entered at the chosen hit distance, within SweepAdvanceEpsilon,
    /// on the same face. A ball striking the seam between adjacent bricks then treats them as one
    /// flat surface for reflection and for the ignore cache.
    /// </summary>
    private ulong BuildHostileImpactMask(DataBallState ball,
        Vector2 segmentStart,
        Vector2 direction,
        float maxDistance,
        float hitDistance,
        Vector2 hitNormal)
    {
        ulong hostileImpactMask = 0;

        for (int brickIndex = 0; brickIndex < state.bricks.Length; brickIndex++)
        {
            DataBrickState brick = state.bricks[brickIndex];
            if (brick.faction == ball.faction)
            {
                continue;
            }

            Vector2 expandedHalfSize = brick.size * 0.5f + new Vector2(ball.radius, ball.radius);
            float entryDistance;
            Vector2 entryNormal;
            if (IsPointInsideExpandedBrick(segmentStart, brick.center, expandedHalfSize))
            {
                entryDistance = 0f;
                entryNormal = ResolveSweepFallbackNormal(direction);
            }
            else if (!TryGetSegmentEntryDistance(segmentStart,
                         direction,
                         maxDistance,
                         brick.center,
                         expandedHalfSize,
                         out entryDistance,
                         out entryNormal))
            {
                continue;
            }

            if (Mathf.Abs(entryDistance - hitDistance) > SweepAdvanceEpsilon
                || !AreImpactNormalsEquivalent(entryNormal, hitNormal))
            {
                continue;
            }

            hostileImpactMask |= 1UL << brickIndex;
        }

        return hostileImpactMask;
    }

    private void CacheIgnoredHostileBrickCluster(ref DataBallState ball, ulong hostileImpactMask)
    {
        ball.ignoredHostileBrickMask = hostileImpactMask;
        ball.hostileBrickIgnoreUntilTick = 0;
    }

    /// <summary>
    /// Reflects only when the ball is moving into the face. It then pushes the ball out along the
    /// normal to just past the outermost face in the struck group, plus the nudge. Example: normal
    /// (0, -1), bricks centred at y = 2 with half height 0.25, radius 0.1 and nudge 0.01 give y = 2
    /// - 0.36 = 1.64.
    /// </summary>
    private void ReflectBallFromHostileImpactMask(ref DataBallState ball,
        DataBrickState hitBrick,
        Vector2 collisionNormal,
        ulong hostileImpactMask)
    {
        if (collisionNormal == Vector2.zero || Vector2.Dot(ball.velocity, collisionNormal) >= 0f)
        {
            return;
        }

        ball.velocity = Vector2.Reflect(ball.velocity, collisionNormal);

        // With no grouped bricks, the ball is placed against the struck brick alone.
        if (hostileImpactMask == 0)
        {
            Vector2 brickHalfSize = hitBrick.size * 0.5f;
            if (collisionNormal.x != 0f)
            {
                ball.position.x = hitBrick.center.x
                    + collisionNormal.x * (brickHalfSize.x + ball.radius + rules.hostileBrickReflectNudge);
            }
            else if (collisionNormal.y != 0f)
            {
                ball.position.y = hitBrick.center.y
                    + collisionNormal.y * (brickHalfSize.y + ball.radius + rules.hostileBrickReflectNudge);
            }

            return;
        }

        if (collisionNormal.x != 0f)
        {
            // Starts from the far end of the range so the first candidate replaces it. Among the
            // group, the most extreme boundary along the normal wins, so the ball clears every
            // grouped brick.
            float horizontalBoundary = collisionNormal.x > 0f ? float.MinValue : float.MaxValue;
            for (int brickIndex = 0; brickIndex < state.bricks.Length; brickIndex++)
            {
                ulong brickBit = 1UL << brickIndex;
                if ((hostileImpactMask & brickBit) == 0)
                {
                    continue;
                }

                DataBrickState clusterBrick = state.bricks[brickIndex];
                Vector2 clusterHalfSize = clusterBrick.size * 0.5f;
                float candidate = clusterBrick.center.x
                    + collisionNormal.x * (clusterHalfSize.x + ball.radius + rules.hostileBrickReflectNudge);
                horizontalBoundary = collisionNormal.x > 0f
                    ? Mathf.Max(horizontalBoundary, candidate)
                    : Mathf.Min(horizontalBoundary, candidate);
            }

            ball.position.x = horizontalBoundary;
            return;
        }

        // A zero normal was already rejected at the top, so reaching here means a vertical normal.
        if (collisionNormal.y == 0f)
        {
            return;
        }

        float verticalBoundary = collisionNormal.y > 0f ? float.MinValue : float.MaxValue;
        for (int brickIndex = 0; brickIndex < state.bricks.Length; brickIndex++)
        {
            ulong brickBit = 1UL << brickIndex;
            if ((hostileImpactMask & brickBit) == 0)
            {
                continue;
            }

            DataBrickState clusterBrick = state.bricks[brickIndex];
            Vector2 clusterHalfSize = clusterBrick.size * 0.5f;
            float candidate = clusterBrick.center.y
                + collisionNormal.y * (clusterHalfSize.y + ball.radius + rules.hostileBrickReflectNudge);
            verticalBoundary = collisionNormal.y > 0f
                ? Mathf.Max(verticalBoundary, candidate)
                : Mathf.Min(verticalBoundary, candidate);
        }

        ball.position.y = verticalBoundary;
    }

    /// <summary>
    /// Compares each component with Unity's approximate float equality, so nearly equal axis
    /// normals group together.
    /// </summary>
    private static bool AreImpactNormalsEquivalent(Vector2 left, Vector2 right)
    {
        return Mathf.Approximately(left.x, right.x) && Mathf.Approximately(left.y, right.y);
    }

    /// <summary>
    /// Keeps the direction and sets the speed from the combo stack. A stationary ball, such as one
    /// held for a serve, is left at rest.
    /// </summary>
    private void ApplyCurrentBallSpeed(ref DataBallState ball)
    {
        if (ball.velocity.magnitude <= 0f)
        {
            return;
        }

        ball.velocity = ball.velocity.normalized * GetCurrentBallSpeed(ball);
    }

    /// <summary>
    /// Interpolates linearly from base speed at stack 0 to the maximum multiplier at stack 300.
    /// Example: stack 150 and a maximum multiplier of 1.5 give ballSpeed times 1.25.
    /// </summary>
    private float GetCurrentBallSpeed(DataBallState ball)
    {
        float comboRatio = ball.comboStack / (float)MaxComboStack;
        float speedMultiplier = Mathf.Lerp(1f, rules.maxBallSpeedMultiplier, comboRatio);
        return rules.ballSpeed * speedMultiplier;
    }

    /// <summary>
    /// Adds a sideways nudge to the direction: plus the drift value left of x = 0 and minus it
    /// elsewhere, scaled by the combo multiplier. The result is renormalised so the speed is kept.
    /// Example: direction (0, 1), drift 0.1, multiplier 1 at x = -2 gives (0.1, 1) normalised,
    /// about (0.0995, 0.995).
    /// </summary>
    private void ApplyNonWallCollisionDrift(ref DataBallState ball, float speedMultiplier)
    {
        float currentSpeed = ball.velocity.magnitude;
        if (currentSpeed <= 0f)
        {
            return;
        }

        float driftDirection = ball.position.x < 0f ? rules.nonWallCollisionDriftX : -rules.nonWallCollisionDriftX;
        driftDirection *= speedMultiplier;
        Vector2 currentDirection = ball.velocity / currentSpeed;
        Vector2 driftedDirection = new Vector2(currentDirection.x + driftDirection, currentDirection.y);
        if (driftedDirection.sqrMagnitude <= 0f)
        {
            return;
        }

        ball.velocity = driftedDirection.normalized * currentSpeed;
    }

    private float GetCurrentBallSpeedMultiplier(DataBallState ball)
    {
        float comboRatio = ball.comboStack / (float)MaxComboStack;
        return Mathf.Lerp(1f, rules.maxBallSpeedMultiplier, comboRatio);
    }

    /// <summary>
    /// Bots act only after the match has started. Each assigned bot replaces whatever input its
    /// slot received from queued samples this tick.
    /// </summary>
    private void ApplyBotInputs(ushort currentTick)
    {
        if (botConfigs == null || botConfigs.Length == 0 || state == null || !state.matchStarted)
        {
            return;
        }

        foreach (ServerBotConfig botConfig in botConfigs)
        {
            if (!botConfig.IsAssigned)
            {
                continue;
            }

            ApplyBotInput(botConfig, currentTick);
        }
    }

    /// <summary>
    /// Writes the bot's input into its slot's merged input by reference, then marks the slot's
    /// remote state fresh. SimulatePaddles then validates the bot's proposed paddle position as it
    /// would a remote player's.
    /// </summary>
    private void ApplyBotInput(ServerBotConfig botConfig, ushort currentTick)
    {
        ref BotRuntimeState botRuntimeState = ref ResolveBotRuntimeState(botConfig.playerSlot);
        ref NetworkInputSample botInput = ref ResolveBotInput(botConfig.playerSlot);
        ref RemoteInputState remoteInputState = ref ResolveRemoteInputState(botConfig.playerSlot);
        DataPaddleState paddle = GetPaddle(botConfig.playerSlot);
        ServerBotBehaviourSettings behaviour = ResolveBotBehaviour(botConfig.behaviour);
        if (ShouldUpdateBotDecision(botRuntimeState, behaviour, currentTick))
        {
            UpdateBotDecision(ref botRuntimeState, botConfig, behaviour, paddle, currentTick);
        }

        botInput = BuildBotInput(botConfig, behaviour, ref botRuntimeState, paddle, currentTick);
        UpdateRemoteInputState(botInput, ref remoteInputState);
    }

    /// <summary>
    /// A new target is chosen when none exists yet, when the decision tick has arrived, or on every
    /// tick when the interval is 0 or less.
    /// </summary>
    private static bool ShouldUpdateBotDecision(BotRuntimeState botRuntimeState,
        ServerBotBehaviourSettings behaviour,
        ushort currentTick)
    {
        return !botRuntimeState.hasTargetX
               || currentTick >= botRuntimeState.nextDecisionTick
               || behaviour.decisionIntervalSeconds <= 0f;
    }

    private void UpdateBotDecision(ref BotRuntimeState botRuntimeState,
        ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        DataPaddleState paddle,
        ushort currentTick)
    {
        botRuntimeState.targetX = ResolveBotTargetX(botConfig, behaviour, paddle, currentTick);
        botRuntimeState.hasTargetX = true;
        // SecondsToTicks returns at least 1, so the next decision is at least one tick away.
        botRuntimeState.nextDecisionTick = (ushort)(currentTick + SecondsToTicks(behaviour.decisionIntervalSeconds));
    }

    /// <summary>
    /// Moves at the bot's full speed toward the target and uses only the sign of the offset, so it
    /// stops once within MoveInputEpsilon. Example: paddle speed 8 and multiplier 0.5 give 4 units
    /// per second toward the target.
    /// </summary>
    private NetworkInputSample BuildBotInput(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        ref BotRuntimeState botRuntimeState,
        DataPaddleState paddle,
        ushort currentTick)
    {
        float deltaToTarget = botRuntimeState.targetX - paddle.position.x;
        float moveInput = Mathf.Abs(deltaToTarget) > MoveInputEpsilon ? Mathf.Sign(deltaToTarget) : 0f;
        // The bot's speed multiplier is clamped to the range 0.1 to 1, so a bot never moves faster
        // than a human paddle.
        float appliedSpeed = paddle.moveSpeed * Mathf.Clamp(behaviour.moveSpeedMultiplier, 0.1f, 1f);
        float paddleVelocityX = moveInput * appliedSpeed;
        // Proposes the position after one step at the applied speed, clamped inside the walls.
        // That stays within one step's travel of the current position, so the proposal passes the
        // travel check in TryApplyAuthoritativePaddleProposal.
        float paddlePositionX = Mathf.Clamp(paddle.position.x + paddleVelocityX * rules.deltaTime,
            rules.leftWallX + paddle.halfWidth,
            rules.rightWallX - paddle.halfWidth);
        Vector2 aimInput = ResolveBotServeAim(botConfig, behaviour, ref botRuntimeState, paddle, currentTick);
        // The serve-aim and serve-plan calls can update the bot state through the reference before
        // the launch decision reads it in the initializer below.
        bool abilityPressed = ShouldBotPressAbility(botConfig, behaviour, ref botRuntimeState, paddle, currentTick);
        return new NetworkInputSample
        {
            tick = currentTick,
            sourceTick = currentTick,
            playerSlot = botConfig.playerSlot,
            moveInput = moveInput,
            aimInput = aimInput,
            launchPressed = ShouldBotLaunchServe(botConfig, behaviour, ref botRuntimeState, paddle, currentTick),
            abilityPressed = abilityPressed,
            pointerPosition = Vector2.zero,
            swipeVector = Vector2.zero,
            paddlePositionX = paddlePositionX,
            paddleVelocityX = paddleVelocityX
        };
    }

    /// <summary>
    /// Chooses the target in order of priority: the serve plan's setup position while this bot
    /// holds a serve, then the predicted crossing point of the nearest inbound ball inside the
    /// engage zone, and otherwise a step toward centre. Example of the last case: paddle at 2 with
    /// recoveryBias 0.25 targets 1.5.
    /// </summary>
    private float ResolveBotTargetX(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        DataPaddleState paddle,
        ushort currentTick)
    {
        ref BotRuntimeState botRuntimeState = ref ResolveBotRuntimeState(botConfig.playerSlot);
        if (HasPendingServe(botConfig.playerSlot)
            && TryResolveBotServePlan(botConfig, behaviour, ref botRuntimeState, paddle, currentTick))
        {
            return botRuntimeState.targetX;
        }

        if (TryGetClosestInboundBall(paddle, out DataBallState inboundBall, out float timeToIntercept)
            && ShouldBotEngageBall(botConfig.playerSlot, behaviour, inboundBall))
        {
            // Straight-line prediction that ignores walls. Folding below maps it back into the
            // paddle's reachable range as if it bounced off the walls.
            float predictedX = inboundBall.position.x + inboundBall.velocity.x * timeToIntercept;
            float predictionError = ResolveBotPredictionError(botConfig, behaviour, currentTick);
            float foldedX = FoldXThroughWallBounds(predictedX,
                rules.leftWallX + paddle.halfWidth,
                rules.rightWallX - paddle.halfWidth);
            return Mathf.Clamp(foldedX + predictionError,
                rules.leftWallX + paddle.halfWidth,
                rules.rightWallX - paddle.halfWidth);
        }

        return Mathf.Lerp(paddle.position.x, 0f, Mathf.Clamp01(behaviour.recoveryBias));
    }

    /// <summary>
    /// The engage zone reaches from the paddle's y toward centre by the clamped multiplier times
    /// the paddle's distance from y = 0. Example: bottomPaddleY -4 and multiplier 0.5 give a line
    /// at -2, so a ball at or below -2 is engaged.
    /// </summary>
    private bool ShouldBotEngageBall(NetworkPlayerSlot playerSlot,
        ServerBotBehaviourSettings behaviour,
        DataBallState ball)
    {
        float threshold = Mathf.Clamp(behaviour.engageThresholdMultiplier, 0.25f, 2f);
        float maxEngageY = playerSlot == NetworkPlayerSlot.Top
            ? rules.topPaddleY - Mathf.Abs(rules.topPaddleY) * threshold
            : rules.bottomPaddleY + Mathf.Abs(rules.bottomPaddleY) * threshold;
        return playerSlot == NetworkPlayerSlot.Top ? ball.position.y >= maxEngageY : ball.position.y <= maxEngageY;
    }

    /// <summary>
    /// Three phases while this bot holds a serve. The first call only schedules the reaction delay
    /// and setup deadline, and returns false. After the delay it launches at once when there is no
    /// plan. With a plan it launches once the paddle is within tolerance of the setup x, or when
    /// the deadline passes. With no held serve, the timers and the plan are cleared.
    /// </summary>
    private bool ShouldBotLaunchServe(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        ref BotRuntimeState botRuntimeState,
        DataPaddleState paddle,
        ushort currentTick)
    {
        if (!HasPendingServe(botConfig.playerSlot))
        {
            botRuntimeState.launchTickSet = false;
            botRuntimeState.hasServePlan = false;
            return false;
        }

        if (!botRuntimeState.launchTickSet)
        {
            botRuntimeState.launchAfterTick = (ushort)(currentTick + SecondsToTicks(behaviour.reactionDelaySeconds));
            botRuntimeState.serveSetupDeadlineTick = (ushort)(currentTick
                + SecondsToTicks(behaviour.serveSetupPatienceSeconds));
            botRuntimeState.launchTickSet = true;
            return false;
        }

        if (currentTick < botRuntimeState.launchAfterTick)
        {
            return false;
        }

        if (!botRuntimeState.hasServePlan)
        {
            return true;
        }

        // The tolerance never drops below 0.05 world units, even when the behaviour sets a smaller
        // value.
        float setupTolerance = Mathf.Max(0.05f, behaviour.serveSetupToleranceWorldUnits);
        return Mathf.Abs(paddle.position.x - botRuntimeState.targetX) <= setupTolerance
               || currentTick >= botRuntimeState.serveSetupDeadlineTick;
    }

    /// <summary>
    /// Aims along the serve plan when one exists, otherwise along the default serve direction. It
    /// then rotates that direction about z by the noise times serveAimErrorDegrees. If the rotated
    /// aim is no longer legal, TryLaunchHeldBallFromInput falls back to the default direction.
    /// </summary>
    private Vector2 ResolveBotServeAim(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        ref BotRuntimeState botRuntimeState,
        DataPaddleState paddle,
        ushort currentTick)
    {
        Vector2 baseDirection;
        if (HasPendingServe(botConfig.playerSlot)
            && TryResolveBotServePlan(botConfig, behaviour, ref botRuntimeState, paddle, currentTick))
        {
            baseDirection = botRuntimeState.serveAimDirection;
        }
        else
        {
            baseDirection = ResolveFallbackLaunchDirection(botConfig.playerSlot);
        }

        float aimNoise = ResolveSignedBotNoise(botConfig, currentTick, 0.5f) * behaviour.serveAimErrorDegrees;
        Quaternion aimOffset = Quaternion.Euler(0f, 0f, aimNoise);
        Vector2 jitteredDirection = aimOffset * new Vector3(baseDirection.x, baseDirection.y, 0f);
        return jitteredDirection.normalized;
    }

    /// <summary>
    /// Limited by a cooldown of decision interval plus reaction delay. Then a random gate is passed
    /// when the noise does not exceed the use chance, and then a test suited to the ability kind
    /// decides. The Equaliser and no-ability cases never press.
    /// </summary>
    private bool ShouldBotPressAbility(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        ref BotRuntimeState botRuntimeState,
        DataPaddleState paddle,
        ushort currentTick)
    {
        WardenAbilityKind wardenAbilityKind = ResolveBotAbilityKind(botConfig);
        if (wardenAbilityKind == WardenAbilityKind.None || wardenAbilityKind == WardenAbilityKind.Equaliser)
        {
            return false;
        }

        if (currentTick < botRuntimeState.nextAbilityDecisionTick)
        {
            return false;
        }

        float decisionInterval = Mathf.Max(0.05f, behaviour.abilityDecisionIntervalSeconds);
        float reactionDelay = Mathf.Max(0f, behaviour.abilityReactionDelaySeconds);
        // The cooldown is set before the chance roll, so a failed roll still waits a full interval
        // before the next attempt.
        botRuntimeState.nextAbilityDecisionTick = (ushort)(currentTick
            + SecondsToTicks(decisionInterval + reactionDelay));

        float abilityUseChance = Mathf.Clamp01(behaviour.abilityUseChance);
        if (ResolveBotNoise01(botConfig, currentTick, 0.85f) > abilityUseChance)
        {
            return false;
        }

        return wardenAbilityKind switch
        {
            WardenAbilityKind.Capture => ShouldBotUseCapture(botConfig.playerSlot),
            WardenAbilityKind.Disrupt => ShouldBotUseDisrupt(botConfig.playerSlot, behaviour, paddle),
            WardenAbilityKind.Missile => ShouldBotUseProjectileLane(botConfig, behaviour, paddle, currentTick),
            WardenAbilityKind.Barrage => ShouldBotUseProjectileLane(botConfig, behaviour, paddle, currentTick),
            _ => false
        };
    }

    /// <summary>
    /// A recognised warden id takes priority over the side's configured ability kind.
    /// </summary>
    private WardenAbilityKind ResolveBotAbilityKind(ServerBotConfig botConfig)
    {
        if (TryResolveWardenAbilityKind(botConfig.wardenId, out WardenAbilityKind configuredAbilityKind))
        {
            return configuredAbilityKind;
        }

        return botConfig.playerSlot == NetworkPlayerSlot.Top
            ? topManualAbilityKind
            : bottomManualAbilityKind;
    }

    /// <summary>
    /// Maps known warden ids to ability kinds; any other id, including null, gives None and false.
    /// </summary>
    private static bool TryResolveWardenAbilityKind(string wardenId, out WardenAbilityKind abilityKind)
    {
        abilityKind = wardenId switch
        {
            "equalizer" => WardenAbilityKind.Equaliser,
            "missile" => WardenAbilityKind.Missile,
            "barrage" => WardenAbilityKind.Barrage,
            "capture" => WardenAbilityKind.Capture,
            "disruptor" => WardenAbilityKind.Disrupt,
            _ => WardenAbilityKind.None
        };
        return abilityKind != WardenAbilityKind.None;
    }

    /// <summary>
    /// Presses Capture when any ball this slot may capture is heading toward this slot's end.
    /// </summary>
    private bool ShouldBotUseCapture(NetworkPlayerSlot playerSlot)
    {
        foreach (DataBallState ball in state.balls)
        {
            if (IsCaptureEligibleBall(ball, playerSlot) && IsBallInboundForSlot(ball, playerSlot))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Presses Disrupt only when the opponent is not already slowed and the two paddles are lined
    /// up within tolerance. A Disrupt projectile travels straight along its column, so alignment
    /// means it can reach the opposing paddle.
    /// </summary>
    private bool ShouldBotUseDisrupt(NetworkPlayerSlot playerSlot,
        ServerBotBehaviourSettings behaviour,
        DataPaddleState paddle)
    {
        NetworkPlayerSlot opponentSlot = GetOpposingSlot(playerSlot);
        if (GetDisruptSlowRemainingTicks(opponentSlot) > 0)
        {
            return false;
        }

        DataPaddleState opponentPaddle = GetPaddle(opponentSlot);
        float tolerance = Mathf.Max(0.05f, behaviour.abilityAlignmentTolerance);
        return Mathf.Abs(opponentPaddle.position.x - paddle.position.x) <= tolerance;
    }

    /// <summary>
    /// Presses offensively when a living brick of another faction lies in the paddle's column,
    /// within tolerance. It presses defensively, past a second random gate, when an opposing
    /// projectile heading toward this slot is lined up with the paddle.
    /// </summary>
    private bool ShouldBotUseProjectileLane(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        DataPaddleState paddle,
        ushort currentTick)
    {
        float tolerance = Mathf.Max(0.05f, behaviour.abilityAlignmentTolerance);
        foreach (DataBrickState brick in state.bricks)
        {
            if (brick.health > 0
                && brick.faction != paddle.faction
                && Mathf.Abs(brick.center.x - paddle.position.x) <= tolerance)
            {
                return true;
            }
        }

        foreach (DataAbilityProjectileState projectile in abilityProjectiles)
        {
            if (!projectile.active
                || projectile.faction == paddle.faction
                || !IsProjectileInboundForSlot(projectile, botConfig.playerSlot)
                || Mathf.Abs(projectile.position.x - paddle.position.x) > tolerance)
            {
                continue;
            }

            if (ResolveBotNoise01(botConfig, currentTick, 0.25f)
                <= Mathf.Clamp01(behaviour.defensiveProjectileUseChance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Heading toward a slot means positive y velocity for Top and negative for Bottom.
    /// </summary>
    private static bool IsBallInboundForSlot(DataBallState ball, NetworkPlayerSlot playerSlot)
    {
        if (!ball.active || ball.velocity.y == 0f)
        {
            return false;
        }

        return playerSlot == NetworkPlayerSlot.Top
            ? ball.velocity.y > 0f
            : ball.velocity.y < 0f;
    }

    private static bool IsProjectileInboundForSlot(DataAbilityProjectileState projectile,
        NetworkPlayerSlot playerSlot)
    {
        if (projectile.velocity.y == 0f)
        {
            return false;
        }

        return playerSlot == NetworkPlayerSlot.Top
            ? projectile.velocity.y > 0f
            : projectile.velocity.y < 0f;
    }

    /// <summary>
    /// Keeps an existing plan while it is still legal. Otherwise it plans again from the ball this
    /// slot holds and stores the setup x, target brick location and aim direction in the bot state.
    /// </summary>
    private bool TryResolveBotServePlan(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        ref BotRuntimeState botRuntimeState,
        DataPaddleState paddle,
        ushort currentTick)
    {
        if (botRuntimeState.hasServePlan && IsServePlanStillLegal(botRuntimeState, botConfig.playerSlot, paddle))
        {
            return true;
        }

        if (!TryGetHeldServeBall(botConfig.playerSlot, out DataBallState serveBall))
        {
            botRuntimeState.hasServePlan = false;
            return false;
        }

        if (!TryFindBotServeTarget(botConfig,
                behaviour,
                serveBall,
                paddle,
                currentTick,
                out float targetX,
                out Vector2 aimDirection,
                out BrickLocation serveTargetLocation))
        {
            botRuntimeState.hasServePlan = false;
            return false;
        }

        botRuntimeState.hasServePlan = true;
        botRuntimeState.targetX = targetX;
        botRuntimeState.serveTargetLocation = serveTargetLocation;
        botRuntimeState.serveAimDirection = aimDirection;
        return true;
    }

    /// <summary>
    /// Re-checks the stored plan against current bricks: the held serve still exists, the target
    /// brick is still hostile, the aim is still legal, the path is still clear and the setup x is
    /// within the paddle's range.
    /// </summary>
    private bool IsServePlanStillLegal(BotRuntimeState botRuntimeState,
        NetworkPlayerSlot playerSlot,
        DataPaddleState paddle)
    {
        if (!TryGetHeldServeBall(playerSlot, out DataBallState serveBall))
        {
            return false;
        }

        if (!TryGetBrick(botRuntimeState.serveTargetLocation, out DataBrickState targetBrick))
        {
            return false;
        }

        if (!IsValidBotServeTarget(playerSlot, targetBrick))
        {
            return false;
        }

        Vector2 servePosition = GetClampedServePosition(playerSlot, botRuntimeState.targetX, serveBall.radius);
        Vector2 toTarget = targetBrick.center - servePosition;
        float targetDistance = toTarget.magnitude;
        if (!TryGetLegalLaunchDirection(playerSlot, botRuntimeState.serveAimDirection, out _))
        {
            return false;
        }

        if (!IsServePathClearToTarget(playerSlot,
                serveBall,
                servePosition,
                botRuntimeState.serveAimDirection,
                targetDistance,
                targetBrick))
        {
            return false;
        }

        return botRuntimeState.targetX >= rules.leftWallX + paddle.halfWidth
               && botRuntimeState.targetX <= rules.rightWallX - paddle.halfWidth;
    }

    /// <summary>
    /// Scores every hostile brick that has a clear, legal shot. The lowest score wins, and ties go
    /// to the target needing the shortest paddle move. When nothing qualifies, the out values keep
    /// the current x and the default direction.
    /// </summary>
    private bool TryFindBotServeTarget(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        DataBallState serveBall,
        DataPaddleState paddle,
        ushort currentTick,
        out float setupX,
        out Vector2 aimDirection,
        out BrickLocation targetLocation)
    {
        setupX = paddle.position.x;
        aimDirection = ResolveFallbackLaunchDirection(botConfig.playerSlot);
        targetLocation = default;
        int bestScore = int.MaxValue;
        float bestMoveDistance = float.MaxValue;
        bool foundTarget = false;

        foreach (DataBrickState brick in state.bricks)
        {
            if (!IsValidBotServeTarget(botConfig.playerSlot, brick))
            {
                continue;
            }

            if (!TryBuildServeShot(botConfig,
                    behaviour,
                    serveBall,
                    paddle,
                    brick,
                    currentTick,
                    out float candidateSetupX,
                    out Vector2 candidateAimDirection))
            {
                continue;
            }

            int candidateScore = GetBotServeTargetScore(botConfig.playerSlot, brick);
            float candidateMoveDistance = Mathf.Abs(candidateSetupX - paddle.position.x);
            // A candidate must either score strictly lower or tie on score with a strictly shorter
            // move. An exact tie keeps the earlier brick.
            if (candidateScore > bestScore
                || (candidateScore == bestScore && candidateMoveDistance >= bestMoveDistance))
            {
                continue;
            }

            bestScore = candidateScore;
            bestMoveDistance = candidateMoveDistance;
            setupX = candidateSetupX;
            aimDirection = candidateAimDirection;
            targetLocation = brick.location;
            foundTarget = true;
        }

        return foundTarget;
    }

    /// <summary>
    /// Offsets the setup x from the brick centre by noise scaled by (1 - skill) and the brick
    /// width. It then aims at a point 20% to 40% of the brick width to one side of centre, moving
    /// toward 40% as skill rises. Example: skill 1 gives no setup offset and an aim point 0.4
    /// widths from centre.
    /// </summary>
    private bool TryBuildServeShot(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        DataBallState serveBall,
        DataPaddleState paddle,
        DataBrickState targetBrick,
        ushort currentTick,
        out float setupX,
        out Vector2 aimDirection)
    {
        float targetSkill = Mathf.Clamp01(behaviour.serveTargetingSkill);
        float aimNoise = ResolveSignedBotNoise(botConfig, currentTick, 0.31f);
        float setupOffset = aimNoise * (1f - targetSkill) * targetBrick.size.x;
        float minSetupX = rules.leftWallX + paddle.halfWidth;
        float maxSetupX = rules.rightWallX - paddle.halfWidth;
        setupX = Mathf.Clamp(targetBrick.center.x + setupOffset, minSetupX, maxSetupX);
        Vector2 servePosition = GetClampedServePosition(botConfig.playerSlot, setupX, serveBall.radius);
        Vector2 impactTarget = targetBrick.center;
        float impactSide = ResolveBotTargetImpactSide(botConfig.playerSlot, targetBrick.location);
        impactTarget.x += impactSide * targetBrick.size.x * Mathf.Lerp(0.2f, 0.4f, targetSkill);
        Vector2 toTarget = impactTarget - servePosition;
        if (!TryGetLegalLaunchDirection(botConfig.playerSlot, toTarget, out aimDirection))
        {
            return false;
        }

        float targetDistance = toTarget.magnitude;
        return IsServePathClearToTarget(botConfig.playerSlot,
            serveBall,
            servePosition,
            aimDirection,
            targetDistance,
            targetBrick);
    }

    /// <summary>
    /// Picks the side from the parity of seed plus a row and column hash plus the slot. For a given
    /// match the choice is fixed per brick and slot. Example: row 3, column 2 gives 21 + 6 = 27;
    /// with seed 10 and Bottom the sum 37 is odd, so the side is +1.
    /// </summary>
    private float ResolveBotTargetImpactSide(NetworkPlayerSlot playerSlot, BrickLocation targetLocation)
    {
        uint locationHash = (byte)targetLocation.Row * 7u + (byte)targetLocation.Column * 3u;
        uint slotHash = playerSlot == NetworkPlayerSlot.Top ? 1u : 0u;
        return ((matchSeed + locationHash + slotHash) & 1u) == 0u ? -1f : 1f;
    }

    /// <summary>
    /// The path is blocked only by a non-target brick not owned by the server, entered before the
    /// target distance less a small margin. Bricks whose grown box already contains the serve
    /// position are ignored.
    /// </summary>
    private bool IsServePathClearToTarget(NetworkPlayerSlot playerSlot,
        DataBallState serveBall,
        Vector2 servePosition,
        Vector2 aimDirection,
        float targetDistance,
        DataBrickState targetBrick)
    {
        BrickFaction playerFaction = playerSlot == NetworkPlayerSlot.Top ? BrickFaction.Red : BrickFaction.Blue;

        for (int brickIndex = 0; brickIndex < state.bricks.Length; brickIndex++)
        {
            DataBrickState brick = state.bricks[brickIndex];
            if (brick.location == targetBrick.location || brick.faction == playerFaction)
            {
                continue;
            }

            Vector2 expandedHalfSize = brick.size * 0.5f + new Vector2(serveBall.radius, serveBall.radius);
            if (IsPointInsideExpandedBrick(servePosition, brick.center, expandedHalfSize)
                || !TryGetSegmentEntryDistance(servePosition,
                    aimDirection,
                    targetDistance,
                    brick.center,
                    expandedHalfSize,
                    out float entryDistance)
                || entryDistance >= targetDistance - SweepAdvanceEpsilon)
            {
                continue;
            }

            return false;
        }

        return true;
    }

    private bool TryGetHeldServeBall(NetworkPlayerSlot playerSlot, out DataBallState serveBall)
    {
        foreach (DataBallState ball in state.balls)
        {
            if (!ball.active || !ball.heldForServe || ball.servingPlayerSlot != playerSlot)
            {
                continue;
            }

            serveBall = ball;
            return true;
        }

        serveBall = default;
        return false;
    }

    private bool TryGetBrick(BrickLocation location, out DataBrickState targetBrick)
    {
        foreach (DataBrickState brick in state.bricks)
        {
            if (brick.location != location)
            {
                continue;
            }

            targetBrick = brick;
            return true;
        }

        targetBrick = default;
        return false;
    }

    private static bool IsValidBotServeTarget(NetworkPlayerSlot playerSlot, DataBrickState brick)
    {
        BrickFaction playerFaction = playerSlot == NetworkPlayerSlot.Top ? BrickFaction.Red : BrickFaction.Blue;
        return brick.faction != playerFaction;
    }

    /// <summary>
    /// Lower is better. Row distance from the row this slot favours counts ten times column
    /// distance from the middle column 2, and a crown subtracts 10. Example: Bottom, row 2, column
    /// 4, not a crown: 20 + 2 = 22.
    /// </summary>
    private static int GetBotServeTargetScore(NetworkPlayerSlot playerSlot, DataBrickState brick)
    {
        int aggressionRow = playerSlot == NetworkPlayerSlot.Top ? 8 : 0;
        int rowDistance = Mathf.Abs((byte)brick.location.Row - aggressionRow);
        int centerDistance = Mathf.Abs((byte)brick.location.Column - 2);
        int crownPenalty = brick.isCrown ? -10 : 0;
        return rowDistance * 10 + centerDistance + crownPenalty;
    }

    /// <summary>
    /// Signed error in world units, scaled by a non-negative predictionErrorWorldUnits. A bot with
    /// 0 predicts exactly.
    /// </summary>
    private float ResolveBotPredictionError(ServerBotConfig botConfig,
        ServerBotBehaviourSettings behaviour,
        ushort currentTick)
    {
        float signedNoise = ResolveSignedBotNoise(botConfig, currentTick, 0.17f);
        return signedNoise * Mathf.Max(0f, behaviour.predictionErrorWorldUnits);
    }

    /// <summary>
    /// Samples Unity Perlin noise along a path that moves with the tick. The match seed, slot and
    /// fixed rating shift the path, and the offset separates independent noise streams. The result
    /// is remapped to about -1 to 1, so it changes smoothly from tick to tick.
    /// </summary>
    private float ResolveSignedBotNoise(ServerBotConfig botConfig,
        ushort currentTick,
        float offset)
    {
        float x = (matchSeed % 997u) * 0.001f
            + currentTick * 0.017f
            + (byte)botConfig.playerSlot * 3.11f;
        float y = botConfig.fixedElo * 0.001f + offset;
        return (Mathf.PerlinNoise(x, y) * 2f) - 1f;
    }

    private float ResolveBotNoise01(ServerBotConfig botConfig,
        ushort currentTick,
        float offset)
    {
        return (ResolveSignedBotNoise(botConfig, currentTick, offset) + 1f) * 0.5f;
    }

    /// <summary>
    /// Mirrors a predicted x back into the range with PingPong, the same way wall bounces would.
    /// Example: bounds -3 and 3 with predicted x 5 give width 6 and PingPong(8, 6) = 4, so the
    /// result is 1.
    /// </summary>
    private static float FoldXThroughWallBounds(float projectedX, float leftBoundX, float rightBoundX)
    {
        float playableWidth = rightBoundX - leftBoundX;
        if (playableWidth <= Mathf.Epsilon)
        {
            return projectedX;
        }

        return leftBoundX + Mathf.PingPong(projectedX - leftBoundX, playableWidth);
    }

    /// <summary>
    /// Rounds to the nearest tick with a minimum of 1, and returns 1 for non-positive input or
    /// timestep. Example: 0.25 seconds at a timestep of 1/60 gives 15.
    /// </summary>
    private ushort SecondsToTicks(float seconds)
    {
        if (seconds <= 0f || rules.deltaTime <= 0f)
        {
            return 1;
        }

        return (ushort)Mathf.Max(1, Mathf.RoundToInt(seconds / rules.deltaTime));
    }

    /// <summary>
    /// A move-speed multiplier of 0 or less replaces the whole behaviour with defaults. Otherwise
    /// only the three serve settings are filled from the defaults when they are 0 or less.
    /// </summary>
    private static ServerBotBehaviourSettings ResolveBotBehaviour(ServerBotBehaviourSettings behaviour)
    {
        if (behaviour.moveSpeedMultiplier <= 0f)
        {
            return ServerBotBehaviourSettings.CreateDefault();
        }

        ServerBotBehaviourSettings defaultBehaviour = ServerBotBehaviourSettings.CreateDefault();
        if (behaviour.serveTargetingSkill <= 0f)
        {
            behaviour.serveTargetingSkill = defaultBehaviour.serveTargetingSkill;
        }

        if (behaviour.serveSetupToleranceWorldUnits <= 0f)
        {
            behaviour.serveSetupToleranceWorldUnits = defaultBehaviour.serveSetupToleranceWorldUnits;
        }

        if (behaviour.serveSetupPatienceSeconds <= 0f)
        {
            behaviour.serveSetupPatienceSeconds = defaultBehaviour.serveSetupPatienceSeconds;
        }

        return behaviour;
    }

    private ref NetworkInputSample ResolveBotInput(NetworkPlayerSlot playerSlot)
    {
        // Any slot other than Top resolves to the bottom field.
        return ref playerSlot == NetworkPlayerSlot.Top ? ref topInput : ref bottomInput;
    }

    private ref BotRuntimeState ResolveBotRuntimeState(NetworkPlayerSlot playerSlot)
    {
        return ref playerSlot == NetworkPlayerSlot.Top ? ref topBotRuntimeState : ref bottomBotRuntimeState;
    }

    /// <summary>
    /// A friendly brick heals by the smallest of the heal amount, its missing health and the ball's
    /// damage, and the ball spends that much damage. Example: heal 50, missing 30 and damage 100
    /// give the brick +30 and leave the ball at 70. A full-health friendly brick is unaffected.
    /// </summary>
    private void ResolveBrickImpact(ref DataBallState ball, ref DataBrickState brick)
    {
        if (ball.faction == brick.faction)
        {
            int missingHealth = rules.GetMaxHealth(brick.tier) - brick.health;
            if (missingHealth <= 0)
            {
                return;
            }

            int healedAmount = Mathf.Min(rules.friendlyHealAmount, missingHealth, ball.damage);
            brick.health += healedAmount;
            ball.damage = BallDamageUtility.Clamp(ball.damage - healedAmount);
            return;
        }

        ApplyHostileDamage(ref ball, ref brick, ball.damage);
    }

    /// <summary>
    /// Damage below health is subtracted from both brick and ball. Otherwise the brick flips to the
    /// ball's faction at full tier health, the ball loses only the health it broke through, and the
    /// rest spills over. Example: 250 against 100 health leaves the ball at 150 and sends 150
    /// overflow.
    /// </summary>
    private void ApplyHostileDamage(ref DataBallState ball, ref DataBrickState brick, int incomingDamage)
    {
        if (incomingDamage <= 0 || brick.health <= 0)
        {
            return;
        }

        if (incomingDamage < brick.health)
        {
            brick.health -= incomingDamage;
            ball.damage = BallDamageUtility.Clamp(ball.damage - incomingDamage);
            return;
        }

        int absorbed = brick.health;
        int overflow = incomingDamage - brick.health;
        brick.faction = ball.faction;
        brick.health = rules.GetMaxHealth(brick.tier);
        ball.damage = BallDamageUtility.Clamp(ball.damage - absorbed);

        if (brick.isCrown)
        {
            CompleteMatch(ball.faction);
            return;
        }

        ResolveOverflow(brick.location, ball.faction, overflow);
    }

    /// <summary>
    /// Spreads overflow breadth-first. Each brick it captures passes its own excess on to its valid
    /// neighbours. It stops when the queue empties or the match completes. Captured bricks join the
    /// attacker's faction and are skipped after that, so each brick is captured at most once and
    /// the spread ends.
    /// </summary>
    private void ResolveOverflow(BrickLocation sourceLocation, BrickFaction attackingFaction, int overflowDamage)
    {
        if (overflowDamage <= 0)
        {
            return;
        }

        Queue<OverflowImpact> overflowQueue = new Queue<OverflowImpact>();
        EnqueueOverflow(sourceLocation, attackingFaction, overflowDamage, overflowQueue);

        while (overflowQueue.Count > 0 && !state.matchCompleted)
        {
            OverflowImpact impact = overflowQueue.Dequeue();
            if (!state.brickIndicesByLocation.TryGetValue(impact.targetLocation, out int brickIndex))
            {
                continue;
            }

            DataBrickState targetBrick = state.bricks[brickIndex];
            // An earlier item in the queue may already have captured this brick.
            if (targetBrick.faction == attackingFaction)
            {
                continue;
            }

            if (impact.damage < targetBrick.health)
            {
                targetBrick.health -= impact.damage;
                state.bricks[brickIndex] = targetBrick;
                continue;
            }

            int secondaryOverflow = impact.damage - targetBrick.health;
            targetBrick.faction = attackingFaction;
            targetBrick.health = rules.GetMaxHealth(targetBrick.tier);
            state.bricks[brickIndex] = targetBrick;

            if (targetBrick.isCrown)
            {
                CompleteMatch(attackingFaction);
                return;
            }

            EnqueueOverflow(targetBrick.location, attackingFaction, secondaryOverflow, overflowQueue);
        }
    }

    /// <summary>
    /// Splits overflow evenly across non-attacker neighbours and gives the remainder, one point
    /// each, to the first neighbours in the order up row, down row, left column, right column.
    /// Example: 10 among 3 gives 4, 3, 3. A share of 0, such as with 2 among 3, is dropped.
    /// </summary>
    private void EnqueueOverflow(BrickLocation sourceLocation,
        BrickFaction attackingFaction,
        int overflowDamage,
        Queue<OverflowImpact> overflowQueue)
    {
        if (overflowDamage <= 0)
        {
            return;
        }

        List<BrickLocation> neighbours = GetValidOverflowNeighbours(sourceLocation, attackingFaction);
        if (neighbours.Count == 0)
        {
            return;
        }

        int baseDamagePerNeighbour = overflowDamage / neighbours.Count;
        int remainder = overflowDamage % neighbours.Count;

        foreach (BrickLocation neighbour in neighbours)
        {
            int damageShare = baseDamagePerNeighbour;
            if (remainder > 0)
            {
                damageShare += 1;
                remainder -= 1;
            }

            if (damageShare <= 0)
            {
                continue;
            }

            overflowQueue.Enqueue(new OverflowImpact(neighbour, damageShare));
        }
    }

    private List<BrickLocation> GetValidOverflowNeighbours(BrickLocation sourceLocation, BrickFaction attackingFaction)
    {
        List<BrickLocation> neighbours = new List<BrickLocation>(4);
        TryAddOverflowNeighbour(neighbours, sourceLocation, -1, 0, attackingFaction);
        TryAddOverflowNeighbour(neighbours, sourceLocation, 1, 0, attackingFaction);
        TryAddOverflowNeighbour(neighbours, sourceLocation, 0, -1, attackingFaction);
        TryAddOverflowNeighbour(neighbours, sourceLocation, 0, 1, attackingFaction);
        return neighbours;
    }

    private void TryAddOverflowNeighbour(List<BrickLocation> neighbours,
        BrickLocation sourceLocation,
        int rowStep,
        int columnStep,
        BrickFaction attackingFaction)
    {
        int candidateRow = (byte)sourceLocation.Row + rowStep;
        int candidateColumn = (byte)sourceLocation.Column + columnStep;
        // The brick grid is 9 rows by 5 columns, and positions outside it have no neighbour.
        if (candidateRow < 0 || candidateRow >= 9 ||
            candidateColumn < 0 || candidateColumn >= 5)
        {
            return;
        }

        BrickLocation candidateLocation = new BrickLocation((BrickRow)candidateRow, (BrickColumn)candidateColumn);
        if (!state.brickIndicesByLocation.TryGetValue(candidateLocation, out int brickIndex))
        {
            return;
        }

        DataBrickState brick = state.bricks[brickIndex];
        if (brick.faction == attackingFaction)
        {
            return;
        }

        neighbours.Add(candidateLocation);
    }

    /// <summary>
    /// In single-ball mode the ball passes through bricks without reflecting. It applies its impact
    /// to each brick entered along the step, up to 8, until its damage is spent or the match ends.
    /// The ball then ends at endPosition whatever it hit.
    /// </summary>
    private void ResolveSingleBallBrickCollisions(ref DataBallState ball, Vector2 startPosition, Vector2 endPosition)
    {
        Vector2 segmentDelta = endPosition - startPosition;
        float remainingDistance = segmentDelta.magnitude;
        if (remainingDistance <= 0f)
        {
            return;
        }

        Vector2 direction = segmentDelta / remainingDistance;
        Vector2 segmentStart = startPosition;

        for (int bounce = 0; bounce < 8 && remainingDistance > 0f && ball.damage > 0 && !state.matchCompleted; bounce++)
        {
            if (!TryFindEarliestBrickEntry(ball, segmentStart, direction, remainingDistance, out int hitIndex, out float hitDistance))
            {
                break;
            }

            DataBrickState brick = state.bricks[hitIndex];
            ResetWallHitStreak(ref ball);
            ResolveBrickImpact(ref ball, ref brick);
            state.bricks[hitIndex] = brick;

            // Moves just past the entry point so the next search does not find the same brick
            // again at distance 0.
            float advanceDistance = Mathf.Min(remainingDistance, hitDistance + SweepAdvanceEpsilon);
            segmentStart += direction * advanceDistance;
            remainingDistance -= advanceDistance;
        }

        ball.position = endPosition;
    }

    /// <summary>
    /// In dual-ball mode friendly bricks heal and the ball passes through them. The first hostile
    /// brick reflects the ball, caches the struck group for ignoring, and ends the step at the
    /// reflected position instead of endPosition.
    /// </summary>
    private void ResolveDualBallBrickCollisions(ref DataBallState ball, Vector2 startPosition, Vector2 endPosition)
    {
        Vector2 segmentDelta = endPosition - startPosition;
        float remainingDistance = segmentDelta.magnitude;
        if (remainingDistance <= 0f)
        {
            return;
        }

        Vector2 direction = segmentDelta / remainingDistance;
        Vector2 segmentStart = startPosition;

        for (int bounce = 0; bounce < 8 && remainingDistance > 0f && !state.matchCompleted; bounce++)
        {
            if (!TryFindEarliestDualBallBrickImpact(ref ball,
                    segmentStart,
                    direction,
                    remainingDistance,
                    out int hitIndex,
                    out float hitDistance,
                    out Vector2 hitNormal,
                    out ulong hostileImpactMask))
            {
                break;
            }

            DataBrickState brick = state.bricks[hitIndex];
            bool isHostileImpact = ball.faction != brick.faction;
            // Places the ball at the contact point before any reflection, so reflection and
            // push-out start from the surface.
            ball.position = segmentStart + direction * hitDistance;
            ResetWallHitStreak(ref ball);
            ResolveBrickImpact(ref ball, ref brick);
            state.bricks[hitIndex] = brick;

            if (isHostileImpact)
            {
                ReflectBallFromHostileImpactMask(ref ball, brick, hitNormal, hostileImpactMask);
                CacheIgnoredHostileBrickCluster(ref ball, hostileImpactMask);
                return;
            }

            float advanceDistance = Mathf.Min(remainingDistance, hitDistance + SweepAdvanceEpsilon);
            segmentStart += direction * advanceDistance;
            remainingDistance -= advanceDistance;
        }

        ball.position = endPosition;
    }

    /// <summary>
    /// Chooses the earliest entry. Within ImpactDistanceEpsilon a hostile brick beats a friendly
    /// one, and among equals the brick whose centre lies closest to the path beats the others.
    /// Friendly bricks count only while they can be healed. For a hostile hit it also builds the
    /// group of bricks struck on the same face.
    /// </summary>
    private bool TryFindEarliestDualBallBrickImpact(ref DataBallState ball,
        Vector2 segmentStart,
        Vector2 direction,
        float maxDistance,
        out int hitIndex,
        out float hitDistance,
        out Vector2 hitNormal,
        out ulong hostileImpactMask)
    {
        hitIndex = -1;
        hitDistance = float.MaxValue;
        hitNormal = Vector2.zero;
        hostileImpactMask = 0;
        float bestDepth = float.MaxValue;
        bool bestIsHostile = false;
        // May clear the ball's cached ignore mask, which is why the ball is passed by reference.
        bool ignoreCachedHostileCluster = ShouldIgnoreHostileBrickCluster(ref ball, segmentStart);

        for (int brickIndex = 0; brickIndex < state.bricks.Length; brickIndex++)
        {
            DataBrickState brick = state.bricks[brickIndex];
            Vector2 expandedHalfSize = brick.size * 0.5f + new Vector2(ball.radius, ball.radius);
            bool isHostileImpact = brick.faction != ball.faction;
            bool canInteract = isHostileImpact || CanFriendlyBrickAffectBall(ball, brick);
            if (!canInteract)
            {
                continue;
            }

            if (isHostileImpact
                && ignoreCachedHostileCluster
                && (ball.ignoredHostileBrickMask & (1UL << brickIndex)) != 0)
            {
                continue;
            }

            float entryDistance;
            Vector2 hitEntryNormal;
            if (IsPointInsideExpandedBrick(segmentStart, brick.center, expandedHalfSize))
            {
                entryDistance = 0f;
                hitEntryNormal = ResolveSweepFallbackNormal(direction);
            }
            else if (!TryGetSegmentEntryDistance(segmentStart,
                         direction,
                         maxDistance,
                         brick.center,
                         expandedHalfSize,
                         out entryDistance,
                         out hitEntryNormal))
            {
                continue;
            }

            // Offset across the main axis of motion from the segment start to the brick centre: y
            // for mostly horizontal motion, x otherwise. It favours the brick most directly in the
            // ball's path.
            float depth = Mathf.Abs(direction.x) >= Mathf.Abs(direction.y)
                ? Mathf.Abs(segmentStart.y - brick.center.y)
                : Mathf.Abs(segmentStart.x - brick.center.x);

            if (entryDistance > hitDistance + ImpactDistanceEpsilon)
            {
                continue;
            }

            if (entryDistance < hitDistance - ImpactDistanceEpsilon)
            {
                hitIndex = brickIndex;
                hitDistance = entryDistance;
                hitNormal = hitEntryNormal;
                bestDepth = depth;
                bestIsHostile = isHostileImpact;
                continue;
            }

            // On a distance tie between a hostile and a friendly brick, the hostile one is kept.
            if (isHostileImpact != bestIsHostile)
            {
                if (isHostileImpact)
                {
                    hitIndex = brickIndex;
                    hitDistance = entryDistance;
                    hitNormal = hitEntryNormal;
                    bestDepth = depth;
                    bestIsHostile = true;
                }

                continue;
            }

            if (depth >= bestDepth)
            {
                continue;
            }

            hitIndex = brickIndex;
            hitDistance = entryDistance;
            hitNormal = hitEntryNormal;
            bestDepth = depth;
        }

        if (hitIndex >= 0 && bestIsHostile)
        {
            hostileImpactMask = BuildHostileImpactMask(ball,
                segmentStart,
                direction,
                maxDistance,
                hitDistance,
                hitNormal);
            // Guarantees the struck brick is in the mask even when the grouping search finds
            // nothing at the exact same distance and face.
            if (hostileImpactMask == 0)
            {
                hostileImpactMask = 1UL << hitIndex;
            }
        }

        return hitIndex >= 0;
    }

    /// <summary>
    /// Finds the earliest brick of any faction entered along the segment, skipping bricks whose
    /// grown box already contains the start. Ties keep the lower index.
    /// </summary>
    private bool TryFindEarliestBrickEntry(DataBallState ball,
        Vector2 segmentStart,
        Vector2 direction,
        float maxDistance,
        out int hitIndex,
        out float hitDistance)
    {
        hitIndex = -1;
        hitDistance = float.MaxValue;

        for (int brickIndex = 0; brickIndex < state.bricks.Length; brickIndex++)
        {
            DataBrickState brick = state.bricks[brickIndex];
            Vector2 expandedHalfSize = brick.size * 0.5f + new Vector2(ball.radius, ball.radius);
            if (IsPointInsideExpandedBrick(segmentStart, brick.center, expandedHalfSize))
            {
                continue;
            }

            if (!TryGetSegmentEntryDistance(segmentStart,
                    direction,
                    maxDistance,
                    brick.center,
                    expandedHalfSize,
                    out float entryDistance))
            {
                continue;
            }

            if (entryDistance >= hitDistance)
            {
                continue;
            }

            hitIndex = brickIndex;
            hitDistance = entryDistance;
        }

        return hitIndex >= 0;
    }

    /// <summary>
    /// Inclusive box test, so a point exactly on the grown edge counts as inside.
    /// </summary>
    private static bool IsPointInsideExpandedBrick(Vector2 point, Vector2 brickCenter, Vector2 expandedHalfSize)
    {
        Vector2 delta = point - brickCenter;
        return Mathf.Abs(delta.x) <= expandedHalfSize.x && Mathf.Abs(delta.y) <= expandedHalfSize.y;
    }

    /// <summary>
    /// A friendly brick interacts only while the ball still carries damage and the brick is below
    /// its tier's maximum health.
    /// </summary>
    private bool CanFriendlyBrickAffectBall(DataBallState ball, DataBrickState brick)
    {
        if (ball.damage <= 0)
        {
            return false;
        }

        return brick.health < rules.GetMaxHealth(brick.tier);
    }

    private static bool TryGetSegmentEntryDistance(Vector2 start,
        Vector2 direction,
        float maxDistance,
        Vector2 brickCenter,
        Vector2 expandedHalfSize,
        out float entryDistance)
    {
        return TryGetSegmentEntryDistance(start,
            direction,
            maxDistance,
            brickCenter,
            expandedHalfSize,
            out entryDistance,
            out _);
    }

    /// <summary>
    /// Slab test on the box grown by the ball radius. Each axis narrows the interval in which the
    /// ray is inside, and the face of the axis that enters last gives the normal. Example: start
    /// (0, 0), direction (1, 0), max 5, box x 2 to 4 and y -1 to 1 gives entry 2 with normal (-1,
    /// 0).
    /// </summary>
    private static bool TryGetSegmentEntryDistance(Vector2 start,
        Vector2 direction,
        float maxDistance,
        Vector2 brickCenter,
        Vector2 expandedHalfSize,
        out float entryDistance,
        out Vector2 entryNormal)
    {
        entryDistance = 0f;
        entryNormal = Vector2.zero;

        Vector2 min = brickCenter - expandedHalfSize;
        Vector2 max = brickCenter + expandedHalfSize;
        float minDistance = 0f;
        float maxDistanceLimit = maxDistance;
        Vector2 candidateNormal = Vector2.zero;

        if (!TryClipAxis(start.x,
                direction.x,
                min.x,
                max.x,
                ref minDistance,
                ref maxDistanceLimit,
                new Vector2(direction.x > 0f ? -1f : 1f, 0f),
                ref candidateNormal))
        {
            return false;
        }

        if (!TryClipAxis(start.y,
                direction.y,
                min.y,
                max.y,
                ref minDistance,
                ref maxDistanceLimit,
                new Vector2(0f, direction.y > 0f ? -1f : 1f),
                ref candidateNormal))
        {
            return false;
        }

        // A negative exit means the box lies behind the start. An entry beyond the maximum means
        // the box is out of reach this step.
        if (maxDistanceLimit < 0f || minDistance > maxDistance)
        {
            return false;
        }

        entryDistance = Mathf.Max(0f, minDistance);
        entryNormal = candidateNormal;
        return true;
    }

    /// <summary>
    /// Clips one axis into the running interval and keeps the near-face normal when that axis sets
    /// a later entry. It returns false once the interval is empty.
    /// </summary>
    private static bool TryClipAxis(float start,
        float direction,
        float min,
        float max,
        ref float minDistance,
        ref float maxDistance,
        Vector2 nearNormal,
        ref Vector2 candidateNormal)
    {
        // Motion parallel to this axis only passes when the start already lies between the slabs.
        if (Mathf.Abs(direction) <= Mathf.Epsilon)
        {
            return start >= min && start <= max;
        }

        float inverseDirection = 1f / direction;
        float t0 = (min - start) * inverseDirection;
        float t1 = (max - start) * inverseDirection;

        if (t0 > t1)
        {
            float swap = t0;
            t0 = t1;
            t1 = swap;
        }

        if (t0 > minDistance)
        {
            minDistance = t0;
            candidateNormal = nearNormal;
        }

        maxDistance = Mathf.Min(maxDistance, t1);
        return minDistance <= maxDistance;
    }

    /// <summary>
    /// Reflects the overshoot back into the court. Example: left wall -3 and radius 0.1 give a
    /// boundary of -2.9, so a ball at -3.0 ends at -2.8 moving right. At most one wall is handled
    /// per step.
    /// </summary>
    private void ResolveWallCollision(ref DataBallState ball, ushort currentTick)
    {
        float leftBoundary = rules.leftWallX + ball.radius;
        float rightBoundary = rules.rightWallX - ball.radius;

        if (ball.position.x < leftBoundary)
        {
            float overflow = leftBoundary - ball.position.x;
            ball.position.x = leftBoundary + overflow;
            ball.velocity.x = Mathf.Abs(ball.velocity.x);
            HandleWallBounce(ref ball, currentTick);
            return;
        }

        if (ball.position.x > rightBoundary)
        {
            float overflow = ball.position.x - rightBoundary;
            ball.position.x = rightBoundary - overflow;
            ball.velocity.x = -Mathf.Abs(ball.velocity.x);
            HandleWallBounce(ref ball, currentTick);
        }
    }

    /// <summary>
    /// verticalSign is +1 for the bottom paddle, which only hits balls moving down, and -1 for the
    /// top paddle. Capture is tried first. Otherwise the bounce angle follows the hit offset, speed
    /// resets to the game's base speed before drift and combo rescale it, and damage is at least
    /// 100 plus any Equaliser bonus.
    /// </summary>
    private void ResolvePaddleCollision(ref DataBallState ball, DataPaddleState paddle, float verticalSign)
    {
        if (!paddle.active)
        {
            return;
        }

        if (verticalSign > 0f && ball.velocity.y >= 0f)
        {
            return;
        }

        if (verticalSign < 0f && ball.velocity.y <= 0f)
        {
            return;
        }

        float deltaX = ball.position.x - paddle.position.x;
        float deltaY = ball.position.y - paddle.position.y;
        float overlapX = paddle.halfWidth + ball.radius - Mathf.Abs(deltaX);
        float overlapY = paddle.halfHeight + ball.radius - Mathf.Abs(deltaY);
        // Box overlap between the paddle and the ball's bounding square.
        if (overlapX <= 0f || overlapY <= 0f)
        {
            return;
        }

        if (TryCaptureBall(ref ball, paddle))
        {
            return;
        }

        ResetWallHitStreak(ref ball);

        // Places the ball on the paddle face so the next step starts clear of it.
        ball.position.y = paddle.position.y + (paddle.halfHeight + ball.radius) * verticalSign;
        // The hit offset runs from -1 at the left edge to 1 at the right edge. Example: a hit at
        // the right edge gives direction (0.75, 1), normalised to (0.6, 0.8).
        float normalized = Mathf.Clamp(deltaX / Mathf.Max(paddle.halfWidth, 0.001f), -1f, 1f);
        Vector2 newDirection = new Vector2(normalized * 0.75f, verticalSign);
        if (newDirection.sqrMagnitude <= 0f)
        {
            newDirection = new Vector2(0f, verticalSign);
        }

        ball.velocity = newDirection.normalized * rules.GetBallSpeed(gameType, playerMode == PlayerMode.OnlinePvP);
        ApplyNonWallCollisionDrift(ref ball, GetCurrentBallSpeedMultiplier(ball));
        ball.faction = paddle.faction;
        ball.state = BallState.Armed;
        IncreaseComboStack(ref ball);
        int equaliserBonus = GetEqualiserBonus(paddle.slot);
        int bounceDamage = Mathf.Max(100, GetArmedDamage(ball));
        ball.damage = BallDamageUtility.Clamp(bounceDamage + equaliserBonus);
    }

    /// <summary>
    /// In single-ball mode a neutral ball, or one with no damage left, does not touch bricks.
    /// Dual-ball balls always run the sweep, since a zero-damage ball can still hit a hostile brick
    /// and reflect.
    /// </summary>
    private void ResolveBrickCollision(ref DataBallState ball, Vector2 previousPosition)
    {
        if (gameType == GameType.SingleBall)
        {
            if (ball.state == BallState.Neutral || ball.faction == BrickFaction.Neutral || ball.damage <= 0)
            {
                return;
            }

            ResolveSingleBallBrickCollisions(ref ball, previousPosition, ball.position);
            return;
        }

        ResolveDualBallBrickCollisions(ref ball, previousPosition, ball.position);
    }

    /// <summary>
    /// A ball past the top line counts as a fallout on the Red side, and past the bottom line on
    /// the Blue side.
    /// </summary>
    private void ResolveFallout(ref DataBallState ball, ushort currentTick)
    {
        if (ball.position.y > rules.topFalloutY)
        {
            HandleBallFallout(ref ball, BrickFaction.Red, currentTick);
            return;
        }

        if (ball.position.y < rules.bottomFalloutY)
        {
            HandleBallFallout(ref ball, BrickFaction.Blue, currentTick);
        }
    }

    private static NetworkInputSample CreateDefaultInput(NetworkPlayerSlot slot)
    {
        return new NetworkInputSample
        {
            playerSlot = slot,
            moveInput = 0f,
            aimInput = Vector2.zero,
            pointerPosition = Vector2.zero,
            swipeVector = Vector2.zero
        };
    }

    /// <summary>
    /// A launch press found only in the earlier sample is kept along with its aim, a completed
    /// swipe with its vector, and the ability press is ORed in. Movement and paddle proposal fields
    /// come from the later sample.
    /// </summary>
    private static NetworkInputSample KeepEarlierPresses(NetworkInputSample earlier, NetworkInputSample later)
    {
        if (earlier.launchPressed && !later.launchPressed)
        {
            later.launchPressed = true;
            later.aimInput = earlier.aimInput;
        }

        if (earlier.swipeCompleted && !later.swipeCompleted)
        {
            later.swipeCompleted = true;
            later.swipeVector = earlier.swipeVector;
        }

        later.abilityPressed |= earlier.abilityPressed;
        return later;
    }

    /// <summary>
    /// Marks the slot fresh so SimulatePaddles tries the sample's paddle proposal once, and records
    /// the move input for ticks that bring no sample.
    /// </summary>
    private static void UpdateRemoteInputState(NetworkInputSample input, ref RemoteInputState remoteInputState)
    {
        remoteInputState.latestMoveInput = input.moveInput;
        remoteInputState.hasFreshSample = true;
    }

    /// <summary>
    /// Repeats the last received move input on ticks with no sample. Presses are not repeated.
    /// </summary>
    private static void ApplySustainedMoveInput(ref NetworkInputSample input, RemoteInputState remoteInputState)
    {
        input.moveInput = remoteInputState.latestMoveInput;
    }

    private ref RemoteInputState ResolveRemoteInputState(NetworkPlayerSlot playerSlot)
    {
        return ref playerSlot == NetworkPlayerSlot.Top ? ref topRemoteInputState : ref bottomRemoteInputState;
    }

    /// <summary>
    /// Accepts a proposed paddle x and velocity once per fresh sample. Velocity is clamped to move
    /// speed plus 0.25 and position to the walls. After the first acceptance, the source tick must
    /// move forward and the new x must lie within move speed times elapsed ticks times timestep,
    /// plus 0.1, of the last accepted x. Example: speed 6, timestep 1/60 and 2 ticks allow 0.3.
    /// </summary>
    private bool TryApplyAuthoritativePaddleProposal(
        ref DataPaddleState paddle,
        NetworkInputSample input,
        ref RemoteInputState remoteInputState)
    {
        if (!remoteInputState.hasFreshSample)
        {
            return false;
        }

        // The fresh flag is cleared before validation, so a rejected proposal falls through to
        // continued motion this tick.
        remoteInputState.hasFreshSample = false;

        float minX = rules.leftWallX + paddle.halfWidth;
        float maxX = rules.rightWallX - paddle.halfWidth;
        float proposedVelocityX = Mathf.Clamp(
            input.paddleVelocityX,
            -paddle.moveSpeed - VelocityTolerance,
            paddle.moveSpeed + VelocityTolerance);
        float proposedPositionX = Mathf.Clamp(input.paddlePositionX, minX, maxX);
        if (remoteInputState.hasAcceptedSample)
        {
            // The difference taken as a signed 16-bit value handles wrap. Example: last 65534 and
            // source 1 give +3, which is accepted; a source of 65530 gives -4, which is rejected
            // as stale or repeated.
            if (unchecked((short)(input.sourceTick - remoteInputState.lastAcceptedSourceTick)) <= 0)
            {
                return false;
            }

            ushort elapsedTicks = (ushort)(input.sourceTick - remoteInputState.lastAcceptedSourceTick);
            if (elapsedTicks == 0)
            {
                return false;
            }

            float maximumTravelDistance = paddle.moveSpeed * elapsedTicks * rules.deltaTime + PositionTolerance;
            if (Mathf.Abs(proposedPositionX - remoteInputState.latestAcceptedPositionX) > maximumTravelDistance)
            {
                return false;
            }
        }

        paddle.moveInput = input.moveInput;
        paddle.position.x = proposedPositionX;
        paddle.velocity = new Vector2(proposedVelocityX, 0f);
        remoteInputState.hasAcceptedSample = true;
        remoteInputState.lastAcceptedSourceTick = input.sourceTick;
        remoteInputState.latestAcceptedPositionX = proposedPositionX;
        remoteInputState.latestAcceptedVelocityX = proposedVelocityX;
        remoteInputState.ticksSinceFreshSample = 0;
        // Direction tracking counts only accepted samples.
        UpdateStableDirection(input.moveInput, ref remoteInputState);
        return true;
    }

    /// <summary>
    /// With no fresh proposal, the paddle keeps moving at its last accepted velocity for up to 3
    /// ticks. This happens only while the held direction is steady and points toward where the
    /// nearest inbound ball will cross; otherwise the paddle stops in place. Reaching a wall zeroes
    /// the stored velocity.
    /// </summary>
    private void ContinueAuthoritativePaddleMotion(ref DataPaddleState paddle, ref RemoteInputState remoteInputState)
    {
        paddle.moveInput = remoteInputState.latestMoveInput;
        if (remoteInputState.ticksSinceFreshSample >= MaximumProposalContinuationTicks
            || !CanContinueAuthoritativePaddleMotion(paddle, remoteInputState))
        {
            remoteInputState.latestAcceptedVelocityX = 0f;
            paddle.velocity = Vector2.zero;
            return;
        }

        remoteInputState.ticksSinceFreshSample++;
        float minX = rules.leftWallX + paddle.halfWidth;
        float maxX = rules.rightWallX - paddle.halfWidth;
        float projectedPositionX = remoteInputState.latestAcceptedPositionX
            + remoteInputState.latestAcceptedVelocityX * rules.deltaTime;
        projectedPositionX = Mathf.Clamp(projectedPositionX, minX, maxX);
        if (Mathf.Approximately(projectedPositionX, minX) || Mathf.Approximately(projectedPositionX, maxX))
        {
            remoteInputState.latestAcceptedVelocityX = 0f;
        }

        remoteInputState.latestAcceptedPositionX = projectedPositionX;
        paddle.position.x = projectedPositionX;
        paddle.velocity = new Vector2(remoteInputState.latestAcceptedVelocityX, 0f);
    }

    /// <summary>
    /// Counts consecutive accepted samples in the same direction, up to 3. A still sample resets
    /// the count and a reversal restarts it at 1.
    /// </summary>
    private static void UpdateStableDirection(float moveInput, ref RemoteInputState remoteInputState)
    {
        float directionSign = Mathf.Abs(moveInput) > MoveInputEpsilon ? Mathf.Sign(moveInput) : 0f;
        if (Mathf.Approximately(directionSign, 0f))
        {
            remoteInputState.stableDirectionSign = 0f;
            remoteInputState.stableDirectionSamples = 0;
            return;
        }

        if (Mathf.Approximately(directionSign, remoteInputState.stableDirectionSign))
        {
            remoteInputState.stableDirectionSamples = (byte)Mathf.Min(
                remoteInputState.stableDirectionSamples + 1,
                MinimumStableDirectionSamples + 1);
            return;
        }

        remoteInputState.stableDirectionSign = directionSign;
        remoteInputState.stableDirectionSamples = 1;
    }

    /// <summary>
    /// Continuation needs a non-zero held input, at least two steady samples, no pending serve for
    /// this paddle, and an inbound ball whose predicted crossing lies on the side the input points
    /// to.
    /// </summary>
    private bool CanContinueAuthoritativePaddleMotion(DataPaddleState paddle, RemoteInputState remoteInputState)
    {
        if (Mathf.Abs(remoteInputState.latestMoveInput) <= MoveInputEpsilon
            || remoteInputState.stableDirectionSamples < MinimumStableDirectionSamples
            || HasPendingServe(paddle.slot))
        {
            return false;
        }

        if (!TryGetClosestInboundBall(paddle, out DataBallState inboundBall, out float timeToIntercept))
        {
            return false;
        }

        float predictedX = inboundBall.position.x + inboundBall.velocity.x * timeToIntercept;
        float orthogonalOffset = predictedX - paddle.position.x;
        return !Mathf.Approximately(orthogonalOffset, 0f)
            && Mathf.Approximately(Mathf.Sign(orthogonalOffset), Mathf.Sign(remoteInputState.latestMoveInput));
    }

    private bool HasPendingServe(NetworkPlayerSlot playerSlot)
    {
        foreach (DataBallState ball in state.balls)
        {
            if (ball.active && ball.heldForServe && ball.servingPlayerSlot == playerSlot)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Picks the ball that will reach the paddle's y soonest while moving toward it. Example:
    /// paddle at y -4, ball at y 0 with vy -2 gives a time of 2 seconds.
    /// </summary>
    private bool TryGetClosestInboundBall(DataPaddleState targetPaddle,
        out DataBallState inboundBall,
        out float timeToIntercept)
    {
        inboundBall = default;
        timeToIntercept = 0f;
        bool foundBall = false;
        float bestTimeToIntercept = float.PositiveInfinity;

        foreach (DataBallState candidateBall in state.balls)
        {
            TryRegisterInboundBallCandidate(candidateBall,
                targetPaddle,
                ref foundBall,
                ref inboundBall,
                ref bestTimeToIntercept);
        }

        if (!foundBall)
        {
            return false;
        }

        timeToIntercept = bestTimeToIntercept;
        return true;
    }

    private static void TryRegisterInboundBallCandidate(DataBallState candidateBall,
        DataPaddleState targetPaddle,
        ref bool foundBall,
        ref DataBallState bestBall,
        ref float bestTimeToIntercept)
    {
        if (!candidateBall.active
            || candidateBall.heldForServe
            || Mathf.Abs(candidateBall.velocity.y) <= Mathf.Epsilon)
        {
            return;
        }

        float verticalDistance = targetPaddle.position.y - candidateBall.position.y;
        // The ball must be on the far side of the paddle's y and moving toward it; a ball level
        // with the paddle is skipped.
        if (Mathf.Approximately(verticalDistance, 0f)
            || !Mathf.Approximately(Mathf.Sign(verticalDistance), Mathf.Sign(candidateBall.velocity.y)))
        {
            return;
        }

        float candidateTimeToIntercept = verticalDistance / candidateBall.velocity.y;
        if (candidateTimeToIntercept <= 0f || candidateTimeToIntercept >= bestTimeToIntercept)
        {
            return;
        }

        bestTimeToIntercept = candidateTimeToIntercept;
        bestBall = candidateBall;
        foundBall = true;
    }

    private DataPaddleState GetPaddle(NetworkPlayerSlot slot)
    {
        // Index 1 holds the top paddle and index 0 the bottom. BuildPaddleStates uses the same
        // order.
        return slot == NetworkPlayerSlot.Top ? state.paddles[1] : state.paddles[0];
    }

    /// <summary>
    /// Checks launch sources in order. First comes a completed swipe of at least 80 pixels in a
    /// legal direction. Then a launch press with a legal aim. Then a launch press with the default
    /// direction. A swipe that is too short or illegal, without a press, leaves the ball held.
    /// </summary>
    private void TryLaunchHeldBallFromInput(ref DataBallState ball, NetworkInputSample input)
    {
        float swipeThreshold = TouchSwipeLaunchThresholdPixels * TouchSwipeLaunchThresholdPixels;
        if (input.swipeCompleted
            && input.swipeVector.sqrMagnitude >= swipeThreshold
            && TryGetLegalLaunchDirection(ball.servingPlayerSlot, input.swipeVector, out Vector2 swipeDirection))
        {
            LaunchHeldBall(ref ball, ball.servingPlayerSlot, swipeDirection);
            return;
        }

        if (!input.launchPressed)
        {
            return;
        }

        if (input.aimInput.sqrMagnitude > 0f
            && TryGetLegalLaunchDirection(ball.servingPlayerSlot, input.aimInput, out Vector2 aimDirection))
        {
            LaunchHeldBall(ref ball, ball.servingPlayerSlot, aimDirection);
            return;
        }

        LaunchHeldBall(ref ball, ball.servingPlayerSlot, ResolveFallbackLaunchDirection(ball.servingPlayerSlot));
    }

    /// <summary>
    /// A launch must head away from the server's end, so a direction that is flat or points
    /// backward is rejected.
    /// </summary>
    private static bool TryGetLegalLaunchDirection(NetworkPlayerSlot servingPlayerSlot,
        Vector2 rawDirection,
        out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;
        if (rawDirection.sqrMagnitude <= 0f)
        {
            return false;
        }

        Vector2 normalizedDirection = rawDirection.normalized;
        float requiredVerticalSign = servingPlayerSlot == NetworkPlayerSlot.Top ? -1f : 1f;
        if (normalizedDirection.y * requiredVerticalSign <= 0f)
        {
            return false;
        }

        launchDirection = normalizedDirection;
        return true;
    }

    /// <summary>
    /// About 19 degrees off vertical, normalised to about (0.33, 0.94): up and right for Bottom,
    /// down and left for Top.
    /// </summary>
    private static Vector2 ResolveFallbackLaunchDirection(NetworkPlayerSlot servingPlayerSlot)
    {
        return servingPlayerSlot == NetworkPlayerSlot.Top
            ? new Vector2(-0.35f, -1f).normalized
            : new Vector2(0.35f, 1f).normalized;
    }

    /// <summary>
    /// Starts a new rally: the ball takes the server's faction, combo, stall, streak and ignore
    /// data reset, damage is 100, and it moves at base ball speed. The position is clamped inside
    /// the walls.
    /// </summary>
    private void LaunchHeldBall(ref DataBallState ball, NetworkPlayerSlot servingPlayerSlot, Vector2 launchDirection)
    {
        ball.heldForServe = false;
        ball.heldByAbility = false;
        ball.abilityHolderSlot = NetworkPlayerSlot.None;
        ball.servingPlayerSlot = NetworkPlayerSlot.None;
        ball.faction = servingPlayerSlot == NetworkPlayerSlot.Top ? BrickFaction.Red : BrickFaction.Blue;
        ball.state = BallState.Armed;
        ball.comboStack = 0;
        ball.consecutiveWallHits = 0;
        ball.stallMinPosition = ball.position;
        ball.stallMaxPosition = ball.position;
        ball.stallTicks = 0;
        ball.ignoredHostileBrickMask = 0;
        ball.hostileBrickIgnoreUntilTick = 0;
        ball.damage = 100;
        ball.velocity = launchDirection * rules.ballSpeed;
        ClampBallWithinWalls(ref ball);
    }

    /// <summary>
    /// Same reset as a player launch, but the ball stays neutral in both faction and state. In
    /// single-ball mode it then cannot touch bricks until a paddle arms it.
    /// </summary>
    private void LaunchNeutralBall(ref DataBallState ball, Vector2 launchDirection)
    {
        ball.heldForServe = false;
        ball.heldByAbility = false;
        ball.abilityHolderSlot = NetworkPlayerSlot.None;
        ball.servingPlayerSlot = NetworkPlayerSlot.None;
        ball.faction = BrickFaction.Neutral;
        ball.state = BallState.Neutral;
        ball.comboStack = 0;
        ball.consecutiveWallHits = 0;
        ball.stallMinPosition = ball.position;
        ball.stallMaxPosition = ball.position;
        ball.stallTicks = 0;
        ball.ignoredHostileBrickMask = 0;
        ball.hostileBrickIgnoreUntilTick = 0;
        ball.damage = 100;
        ball.velocity = launchDirection * rules.ballSpeed;
        ClampBallWithinWalls(ref ball);
    }

    /// <summary>
    /// The two lowest seed bits choose the horizontal and vertical signs. Example: seed 6 has bit 0
    /// clear and bit 1 set, which gives (-0.35, 1) normalised, about (-0.33, 0.94).
    /// </summary>
    private Vector2 ResolveOpeningLaunchDirection()
    {
        uint seed = matchSeed == 0 ? 1u : matchSeed;
        float horizontalSign = (seed & 1u) == 0u ? -1f : 1f;
        float verticalSign = (seed & 2u) == 0u ? -1f : 1f;
        return new Vector2(0.35f * horizontalSign, verticalSign).normalized;
    }

    /// <summary>
    /// Single-ball re-serve of ball 0 by the given slot as a neutral ball. It also records an
    /// auto-launch tick after the opening delay.
    /// </summary>
    private void ResetBallForServe(NetworkPlayerSlot servingPlayerSlot, ushort currentTick)
    {
        ResetBallForServe(0, servingPlayerSlot, BrickFaction.Neutral, BallState.Neutral, currentTick, trackOpeningDelay: true);
    }

    /// <summary>
    /// Places the ball on the server's serve spot, held and stationary, with combo 0, damage 100
    /// and the given faction and state. The auto-launch tick is updated only when trackOpeningDelay
    /// is set.
    /// </summary>
    private void ResetBallForServe(int ballIndex,
        NetworkPlayerSlot servingPlayerSlot,
        BrickFaction faction,
        BallState stateValue,
        ushort currentTick,
        bool trackOpeningDelay = false)
    {
        DataPaddleState paddle = GetPaddle(servingPlayerSlot);
        DataBallState ball = state.balls[ballIndex];
        ball.comboStack = 0;
        ball.consecutiveWallHits = 0;
        ball.faction = BrickFaction.Neutral;
        ball.state = stateValue;
        ball.position = GetClampedServePosition(servingPlayerSlot, paddle.position.x, ball.radius);
        ball.velocity = Vector2.zero;
        ball.stallMinPosition = ball.position;
        ball.stallMaxPosition = ball.position;
        ball.stallTicks = 0;
        ball.damage = 100;
        ball.active = true;
        ball.heldForServe = true;
        ball.heldByAbility = false;
        ball.abilityHolderSlot = NetworkPlayerSlot.None;
        ball.servingPlayerSlot = servingPlayerSlot;
        ball.faction = faction;
        ball.ignoredHostileBrickMask = 0;
        ball.hostileBrickIgnoreUntilTick = 0;
        state.balls[ballIndex] = ball;

        if (trackOpeningDelay)
        {
            state.serveAutoLaunchTick = (ushort)(currentTick + rules.openingLaunchDelayTicks);
        }
    }

    /// <summary>
    /// Parks ball 0 at the origin, neutral and held with no server, until SimulateServes launches
    /// it at autoLaunchTick. It also deactivates any second ball.
    /// </summary>
    private void ResetBallForCentralServe(ushort autoLaunchTick)
    {
        DataBallState ball = state.balls[0];
        ball.faction = BrickFaction.Neutral;
        ball.state = BallState.Neutral;
        ball.position = Vector2.zero;
        ball.velocity = Vector2.zero;
        ball.damage = 100;
        ball.active = true;
        ball.heldForServe = true;
        ball.heldByAbility = false;
        ball.abilityHolderSlot = NetworkPlayerSlot.None;
        ball.servingPlayerSlot = NetworkPlayerSlot.None;
        ball.comboStack = 0;
        ball.consecutiveWallHits = 0;
        ball.stallMinPosition = ball.position;
        ball.stallMaxPosition = ball.position;
        ball.stallTicks = 0;
        ball.ignoredHostileBrickMask = 0;
        ball.hostileBrickIgnoreUntilTick = 0;
        state.balls[0] = ball;

        if (state.balls.Length > 1)
        {
            DataBallState secondBall = state.balls[1];
            secondBall.active = false;
            secondBall.velocity = Vector2.zero;
            secondBall.heldForServe = false;
            secondBall.heldByAbility = false;
            secondBall.abilityHolderSlot = NetworkPlayerSlot.None;
            secondBall.stallMinPosition = secondBall.position;
            secondBall.stallMaxPosition = secondBall.position;
            secondBall.stallTicks = 0;
            secondBall.ignoredHostileBrickMask = 0;
            secondBall.hostileBrickIgnoreUntilTick = 0;
            state.balls[1] = secondBall;
        }

        state.serveAutoLaunchTick = autoLaunchTick;
    }

    /// <summary>
    /// Dual-ball opening: ball 0 is held by Bottom as an armed Blue ball and ball 1 by Top as an
    /// armed Red ball. Both wait for their player's launch input.
    /// </summary>
    private void ResetDualBallServes()
    {
        if (state.balls.Length < 2)
        {
            return;
        }

        ResetBallForServe(0, NetworkPlayerSlot.Bottom, BrickFaction.Blue, BallState.Armed, state.matchStartTick);
        ResetBallForServe(1, NetworkPlayerSlot.Top, BrickFaction.Red, BallState.Armed, state.matchStartTick);
    }

    /// <summary>
    /// Takes effect once; later calls, and calls with a neutral winner, are ignored. It records the
    /// result for one read through TryConsumeMatchResult and clears projectiles. Tick stops
    /// simulating once matchCompleted is set.
    /// </summary>
    private void CompleteMatch(BrickFaction winningFaction)
    {
        if (state.matchCompleted || winningFaction == BrickFaction.Neutral)
        {
            return;
        }

        state.matchCompleted = true;
        state.winningFaction = winningFaction;
        matchResultPending = true;
        pendingWinningFaction = winningFaction;
        ClearAbilityProjectiles();
    }

    /// <summary>
    /// Keeps the serve spot far enough from the walls for the ball's radius, even when the paddle
    /// sits against a wall.
    /// </summary>
    private Vector2 GetClampedServePosition(NetworkPlayerSlot servingPlayerSlot, float paddleX, float ballRadius)
    {
        Vector2 position = rules.GetServePosition(servingPlayerSlot, paddleX);
        position.x = Mathf.Clamp(position.x, rules.leftWallX + ballRadius, rules.rightWallX - ballRadius);
        return position;
    }

    private void ClampBallWithinWalls(ref DataBallState ball)
    {
        float minX = rules.leftWallX + ball.radius;
        float maxX = rules.rightWallX - ball.radius;
        ball.position.x = Mathf.Clamp(ball.position.x, minX, maxX);
    }

    /// <summary>
    /// Single-ball mode sends only ball 0, even if the court holds a second ball.
    /// </summary>
    private NetworkBallState[] BuildBallStates()
    {
        int ballCount = gameType == GameType.DualBall ? 2 : 1;
        NetworkBallState[] snapshot = new NetworkBallState[ballCount];

        for (int index = 0; index < ballCount; index++)
        {
            DataBallState ball = state.balls[index];
            snapshot[index] = new NetworkBallState
            {
                ballId = ball.ballId,
                positionX = NetworkPacker.PackPosition(ball.position.x),
                positionY = NetworkPacker.PackPosition(ball.position.y),
                velocityX = NetworkPacker.PackVelocity(ball.velocity.x),
                velocityY = NetworkPacker.PackVelocity(ball.velocity.y),
                damage = NetworkPacker.PackDamage(ball.damage),
                flags = NetworkPacker.PackBallFlags(ball.faction, ball.state, ball.heldForServe, ball.servingPlayerSlot)
            };
        }

        return snapshot;
    }

    /// <summary>
    /// Writes each paddle at the index of its slot, Top at 1 and others at 0, so array order does
    /// not matter.
    /// </summary>
    private NetworkPaddleState[] BuildPaddleStates()
    {
        NetworkPaddleState[] snapshot = new NetworkPaddleState[state.paddles.Length];
        foreach (DataPaddleState paddle in state.paddles)
        {
            int paddleIndex = paddle.slot == NetworkPlayerSlot.Top ? 1 : 0;
            snapshot[paddleIndex] = new NetworkPaddleState
            {
                positionX = NetworkPacker.PackPosition(paddle.position.x),
                positionY = NetworkPacker.PackPosition(paddle.position.y),
                velocityX = NetworkPacker.PackVelocity(paddle.velocity.x),
                velocityY = NetworkPacker.PackVelocity(paddle.velocity.y),
                moveInput = NetworkPacker.PackNormalizedInput(paddle.moveInput),
                flags = NetworkPacker.PackPaddleFlags(paddle.slot, paddle.faction, paddle.active)
            };
        }

        return snapshot;
    }

    private NetworkBrickState[] BuildBrickStates()
    {
        NetworkBrickState[] snapshot = new NetworkBrickState[state.bricks.Length];
        for (int index = 0; index < state.bricks.Length; index++)
        {
            DataBrickState brick = state.bricks[index];
            snapshot[index] = new NetworkBrickState
            {
                brickId = NetworkPacker.PackBrickLocation(brick.location),
                flags = NetworkPacker.PackBrickFlags(brick.faction, brick.tier, brick.isCrown),
                health = NetworkPacker.PackHealth(brick.health)
            };
        }

        return snapshot;
    }

    private NetworkWardenAbilityState[] BuildAbilityStates()
    {
        if (abilities == null)
        {
            return Array.Empty<NetworkWardenAbilityState>();
        }

        NetworkWardenAbilityState[] snapshot = new NetworkWardenAbilityState[abilities.Length];
        for (int index = 0; index < abilities.Length; index++)
        {
            snapshot[index] = abilities[index].BuildSnapshot();
        }

        return snapshot;
    }

    /// <summary>
    /// Counts first so the snapshot holds only active projectiles, with no gaps, in pool order.
    /// </summary>
    private NetworkAbilityProjectileState[] BuildAbilityProjectileStates()
    {
        if (abilityProjectiles == null)
        {
            return Array.Empty<NetworkAbilityProjectileState>();
        }

        int activeCount = 0;
        foreach (DataAbilityProjectileState projectile in abilityProjectiles)
        {
            if (projectile.active)
            {
                activeCount++;
            }
        }

        NetworkAbilityProjectileState[] snapshot = new NetworkAbilityProjectileState[activeCount];
        int writeIndex = 0;
        foreach (DataAbilityProjectileState projectile in abilityProjectiles)
        {
            if (!projectile.active)
            {
                continue;
            }

            snapshot[writeIndex++] = new NetworkAbilityProjectileState
            {
                projectileId = projectile.projectileId,
                ownerSlot = (byte)projectile.ownerSlot,
                projectileDefinitionId = (byte)projectile.definitionId,
                positionX = NetworkPacker.PackPosition(projectile.position.x),
                positionY = NetworkPacker.PackPosition(projectile.position.y),
                velocityX = NetworkPacker.PackVelocity(projectile.velocity.x),
                velocityY = NetworkPacker.PackVelocity(projectile.velocity.y)
            };
        }

        return snapshot;
    }

    /// <summary>
    /// Resets both inputs to defaults, then merges this tick's queued samples per slot. A slot with
    /// no sample keeps only its last move input, with no presses or paddle proposal. The consumed
    /// list is removed.
    /// </summary>
    private void ApplyInputs(ushort tick)
    {
        bottomInput = CreateDefaultInput(NetworkPlayerSlot.Bottom);
        topInput = CreateDefaultInput(NetworkPlayerSlot.Top);
        bool bottomHasFreshSample = false;
        bool topHasFreshSample = false;

        if (!inputsByTick.TryGetValue(tick, out List<NetworkInputSample> samples))
        {
            ApplySustainedMoveInput(ref bottomInput, bottomRemoteInputState);
            ApplySustainedMoveInput(ref topInput, topRemoteInputState);
            return;
        }

        // When several samples share a tick for a slot, the last one queued wins, keeping a press
        // that only an earlier one carries: frames outnumber ticks, and remote samples arrive
        // several together, so a launch or ability frame is often not the tick's last.
        foreach (NetworkInputSample sample in samples)
        {
            switch (sample.playerSlot)
            {
                case NetworkPlayerSlot.Bottom:
                    bottomInput = bottomHasFreshSample ? KeepEarlierPresses(bottomInput, sample) : sample;
                    bottomHasFreshSample = true;
                    break;
                case NetworkPlayerSlot.Top:
                    topInput = topHasFreshSample ? KeepEarlierPresses(topInput, sample) : sample;
                    topHasFreshSample = true;
                    break;
            }
        }

        if (bottomHasFreshSample)
        {
            UpdateRemoteInputState(bottomInput, ref bottomRemoteInputState);
        }
        else
        {
            ApplySustainedMoveInput(ref bottomInput, bottomRemoteInputState);
        }

        if (topHasFreshSample)
        {
            UpdateRemoteInputState(topInput, ref topRemoteInputState);
        }
        else
        {
            ApplySustainedMoveInput(ref topInput, topRemoteInputState);
        }

        inputsByTick.Remove(tick);
    }

    /// <summary>
    /// Each paddle either takes its slot's fresh, valid proposal or continues from its previous
    /// accepted motion.
    /// </summary>
    private void SimulatePaddles()
    {
        for (int index = 0; index < state.paddles.Length; index++)
        {
            DataPaddleState paddle = state.paddles[index];
            NetworkInputSample input = paddle.slot == NetworkPlayerSlot.Bottom ? bottomInput : topInput;
            ref RemoteInputState remoteInputState = ref ResolveRemoteInputState(paddle.slot);

            if (TryApplyAuthoritativePaddleProposal(ref paddle, input, ref remoteInputState))
            {
                state.paddles[index] = paddle;
                continue;
            }

            ContinueAuthoritativePaddleMotion(ref paddle, ref remoteInputState);
            state.paddles[index] = paddle;
        }
    }

    /// <summary>
    /// A held ball with no server stays at the origin until serveAutoLaunchTick and then launches
    /// neutral. A ball held by a player follows that paddle's serve spot and launches on that
    /// player's input.
    /// </summary>
    private void SimulateServes(ushort currentTick)
    {
        for (int index = 0; index < state.balls.Length; index++)
        {
            DataBallState ball = state.balls[index];
            if (!ball.active || !ball.heldForServe)
            {
                continue;
            }

            if (ball.servingPlayerSlot == NetworkPlayerSlot.None)
            {
                ball.position = Vector2.zero;
                if (currentTick >= state.serveAutoLaunchTick)
                {
                    LaunchNeutralBall(ref ball, ResolveOpeningLaunchDirection());
                }
                state.balls[index] = ball;
                continue;
            }

            DataPaddleState paddle = GetPaddle(ball.servingPlayerSlot);
            ball.position = GetClampedServePosition(ball.servingPlayerSlot, paddle.position.x, ball.radius);
            NetworkInputSample input = ball.servingPlayerSlot == NetworkPlayerSlot.Bottom ? bottomInput : topInput;
            TryLaunchHeldBallFromInput(ref ball, input);
            state.balls[index] = ball;
        }
    }

    /// <summary>
    /// For each free ball the order is: move, reflect off walls, check the bottom then top paddle,
    /// sweep bricks, test for a stall, test for fallout. The dual-ball clash runs once after all
    /// balls have moved.
    /// </summary>
    private void SimulateBall(ushort currentTick)
    {
        for (int index = 0; index < state.balls.Length; index++)
        {
            DataBallState ball = state.balls[index];
            if (!ball.active || ball.heldForServe || ball.heldByAbility)
            {
                continue;
            }

            Vector2 previousPosition = ball.position;
            ball.position += ball.velocity * rules.deltaTime;
            ResolveWallCollision(ref ball, currentTick);
            ResolvePaddleCollision(ref ball, state.paddles[0], verticalSign: 1f);
            ResolvePaddleCollision(ref ball, state.paddles[1], verticalSign: -1f);
            // The brick sweep runs from the position before the move to the position after wall
            // and paddle corrections.
            ResolveBrickCollision(ref ball, previousPosition);

            if (UpdateSpatialStall(ref ball, currentTick))
            {
                state.balls[index] = ball;
                continue;
            }

            ResolveFallout(ref ball, currentTick);
            state.balls[index] = ball;
        }

        if (gameType == GameType.DualBall)
        {
            ResolveDualBallClash();
        }
    }

    private void ResetPaddlesToCenter()
    {
        for (int index = 0; index < state.paddles.Length; index++)
        {
            DataPaddleState paddle = state.paddles[index];
            paddle.position.x = 0f;
            paddle.velocity = Vector2.zero;
            paddle.moveInput = 0f;
            state.paddles[index] = paddle;
        }
    }

    /// <summary>
    /// Builds rules and court, takes mode, seed, bots and ability kinds from the config, clears
    /// queued input and runtime state, and creates the abilities. It must run before any other call
    /// has an effect.
    /// </summary>
    public void Initialize(ServerSessionConfig config)
    {
        rules = DataSessionRules.Create(config);
        gameType = config.gameType;
        playerMode = config.playerMode;
        matchSeed = config.matchSeed;
        state = DataCourtLayoutFactory.Create(rules);
        bottomInput = CreateDefaultInput(NetworkPlayerSlot.Bottom);
        topInput = CreateDefaultInput(NetworkPlayerSlot.Top);
        bottomRemoteInputState = default;
        topRemoteInputState = default;
        botConfigs = config.botConfigs ?? Array.Empty<ServerBotConfig>();
        bottomManualAbilityKind = config.bottomManualAbilityKind;
        topManualAbilityKind = config.topManualAbilityKind;
        bottomBotRuntimeState = default;
        topBotRuntimeState = default;
        inputsByTick.Clear();
        InitializeAbilities(config);
        matchResultPending = false;
        pendingWinningFaction = BrickFaction.Neutral;
        initialized = true;
    }

    /// <summary>
    /// Rebuilds the court and resets paddles, abilities, input tracking and bot state. The match
    /// starts on the first Tick at or after startTick. Single-ball mode auto-launches the central
    /// ball at startTick, and dual-ball mode gives each side a held serve.
    /// </summary>
    public void StartMatch(ushort startTick)
    {
        if (!initialized)
        {
            return;
        }

        // Runs before the court is rebuilt, and ResetAbilities clears projectiles again, so no
        // projectile survives into the new match.
        ClearAbilityProjectiles();
        state = DataCourtLayoutFactory.Create(rules);
        state.matchStartTick = startTick;
        state.matchStarted = false;
        state.matchCompleted = false;
        state.winningFaction = BrickFaction.Neutral;
        ResetPaddlesToCenter();
        ResetAbilities();
        bottomRemoteInputState = default;
        topRemoteInputState = default;
        bottomBotRuntimeState = default;
        topBotRuntimeState = default;
        matchResultPending = false;
        pendingWinningFaction = BrickFaction.Neutral;

        if (gameType == GameType.SingleBall)
        {
            ResetBallForCentralServe(startTick);
            return;
        }

        ResetDualBallServes();
    }

    /// <summary>
    /// Files the sample under its own tick and overwrites its slot with the one given. Samples for
    /// a tick are merged later in the order they were queued.
    /// </summary>
    public void QueueInput(NetworkPlayerSlot slot, NetworkInputSample input)
    {
        if (!initialized)
        {
            return;
        }

        input.playerSlot = slot;
        if (!inputsByTick.TryGetValue(input.tick, out List<NetworkInputSample> samples))
        {
            samples = new List<NetworkInputSample>(2);
            inputsByTick.Add(input.tick, samples);
        }

        samples.Add(input);
    }

    /// <summary>
    /// Clamps the tick into ushort range: negative values become 0 and values above 65535 become
    /// 65535. Inputs and paddles are processed before the start tick, so players can position
    /// early, while abilities, serves and balls wait for the match to start.
    /// </summary>
    public void Tick(int tick)
    {
        if (!initialized || state == null || state.matchCompleted)
        {
            return;
        }

        ushort currentTick = (ushort)Mathf.Clamp(tick, 0, ushort.MaxValue);
        currentSimulationTick = currentTick;
        ApplyInputs(currentTick);
        ApplyBotInputs(currentTick);
        SimulatePaddles();

        if (!state.matchStarted)
        {
            if (currentTick < state.matchStartTick)
            {
                return;
            }

            state.matchStarted = true;
        }

        SimulateAbilities(currentTick);
        SimulateServes(currentTick);
        SimulateBall(currentTick);
    }

    /// <summary>
    /// Returns a default snapshot before Initialize or after Dispose. The tick is clamped as in
    /// Tick.
    /// </summary>
    public NetworkSnapshot BuildSnapshot(int tick)
    {
        if (!initialized || state == null)
        {
            return default;
        }

        ushort networkTick = (ushort)Mathf.Clamp(tick, 0, ushort.MaxValue);
        return new NetworkSnapshot
        {
            tick = networkTick,
            balls = BuildBallStates(),
            paddles = BuildPaddleStates(),
            bricks = BuildBrickStates(),
            abilities = BuildAbilityStates(),
            abilityProjectiles = BuildAbilityProjectileStates()
        };
    }

    /// <summary>
    /// Returns the winner once per completed match, then false until another match completes.
    /// </summary>
    public bool TryConsumeMatchResult(out BrickFaction winningFaction)
    {
        winningFaction = BrickFaction.Neutral;
        if (!matchResultPending)
        {
            return false;
        }

        matchResultPending = false;
        winningFaction = pendingWinningFaction;
        pendingWinningFaction = BrickFaction.Neutral;
        return true;
    }

    /// <summary>
    /// Clears projectiles and queued input and drops the court. Initialize must run again before
    /// the simulation does anything.
    /// </summary>
    public void Dispose()
    {
        ClearAbilityProjectiles();
        inputsByTick.Clear();
        state = null;
        initialized = false;
        matchResultPending = false;
        pendingWinningFaction = BrickFaction.Neutral;
    }

    /// <summary>
    /// One pending spill of overflow damage onto a brick location, queued by EnqueueOverflow.
    /// </summary>
    private readonly struct OverflowImpact
    {
        public readonly BrickLocation targetLocation;
        public readonly int damage;

        public OverflowImpact(BrickLocation targetLocation, int damage)
        {
            this.targetLocation = targetLocation;
            this.damage = damage;
        }
    }

    /// <summary>
    /// Per-bot memory across ticks: the current target and when to refresh it, the serve launch
    /// timers and stored serve plan, and the ability cooldown.
    /// </summary>
    private struct BotRuntimeState
    {
        public bool hasTargetX;
        public float targetX;
        public ushort nextDecisionTick;
        public ushort launchAfterTick;
        public ushort serveSetupDeadlineTick;
        public BrickLocation serveTargetLocation;
        public Vector2 serveAimDirection;
        public bool hasServePlan;
        public bool launchTickSet;
        public ushort nextAbilityDecisionTick;
    }

    /// <summary>
    /// Per-slot paddle tracking: the last accepted source tick, position and velocity, the
    /// sustained move input, whether an unconsumed sample exists, the steady-direction count and
    /// ticks since the last fresh sample.
    /// </summary>
    private struct RemoteInputState
    {
        public bool hasAcceptedSample;
        public ushort lastAcceptedSourceTick;
        public float latestMoveInput;
        public bool hasFreshSample;
        public float stableDirectionSign;
        public byte stableDirectionSamples;
        public float latestAcceptedPositionX;
        public float latestAcceptedVelocityX;
        public byte ticksSinceFreshSample;
    }
}
