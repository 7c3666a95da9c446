using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>
/// Data-only local matches on the Small board, started as IxleTorManager starts them off the
/// Standard board: the session controller's config goes through NetworkLocalBootstrap into
/// NetworkLocalLoop, whose DataSessionSimulation the clock ticks each frame. The computer plays
/// the top slot; in the ability tests it plays both, so balls rally and abilities find targets
/// (in Capture's the test plays the bottom, as the local input sampler would).
/// </summary>
public sealed class GameplayTests : IDisposable
{
    private const int MaximumTicks = 4000;

    private readonly List<NetworkSnapshot> snapshots = new List<NetworkSnapshot>();
    private int checkedCount;
    private NetworkSimulationClock clock;
    private NetworkLocalLoop loop;
    private DataSessionRules rules;

    public GameplayTests()
    {
        EngineLoop.Reset();
        EngineLoop.Attach();
    }

    public void Dispose()
    {
        EngineLoop.Reset();
    }

    [Fact]
    public void ComputerPaddleReturnsTheOpeningBall()
    {
        // Seed 2 sends the neutral opening ball up, toward the computer; the bottom has no input.
        StartMatch(WardenAbilityKind.Equaliser, WardenAbilityKind.Equaliser, 2u, false);
        bool wentUp = false;

        Assert.True(RunUntil(snapshot =>
        {
            NetworkBallState ball = snapshot.balls[0];
            float velocityY = NetworkPacker.UnpackVelocity(ball.velocityY);
            wentUp |= velocityY > 0f;
            return wentUp && velocityY < 0f;
        }));

        NetworkBallState returned = Last.balls[0];
        Assert.False(NetworkPacker.UnpackBallHeldForServe(returned.flags));
        Assert.Equal(BrickFaction.Red, NetworkPacker.UnpackBallFaction(returned.flags));
        Assert.True(NetworkPacker.UnpackPosition(returned.positionY) > 4f);
    }

    [Fact]
    public void MissileHitsTheFirstHostileBrickInItsLaneForItsDamage()
    {
        StartMatch(WardenAbilityKind.Missile, WardenAbilityKind.Equaliser, 0u, true);
        Assert.True(RunUntil(snapshot => CountProjectiles(snapshot, WardenAbilityProjectileKind.Missile) == 1));
        float laneX = NetworkPacker.UnpackPosition(FindProjectiles(Last, WardenAbilityProjectileKind.Missile)[0].positionX);

        Assert.True(RunUntil(snapshot => CountProjectiles(snapshot, WardenAbilityProjectileKind.Missile) == 0));

        // The tick the missile is spent in is compared with the tick before it. Damage that reaches
        // the brick's health captures it for the owner at full health.
        NetworkBrickState before = FindFirstHostileBrickAbove(Previous, laneX);
        NetworkBrickState after = Array.Find(Last.bricks, brick => brick.brickId == before.brickId);
        int damage = WardenAbilityBalance.GetProjectileDefinition(WardenAbilityProjectileKind.Missile).damage;
        int healthBefore = NetworkPacker.UnpackHealth(before.health);
        bool captured = damage >= healthBefore;
        Assert.Equal(
            captured ? BrickFaction.Blue : NetworkPacker.UnpackBrickFaction(before.flags),
            NetworkPacker.UnpackBrickFaction(after.flags));
        Assert.Equal(
            captured ? rules.GetMaxHealth(NetworkPacker.UnpackBrickTier(before.flags)) : healthBefore - damage,
            NetworkPacker.UnpackHealth(after.health));
    }

    [Fact]
    public void BarrageFiresAllItsVolleysInPairsFromBothEndsOfThePaddleOverItsActiveTime()
    {
        StartMatch(WardenAbilityKind.Barrage, WardenAbilityKind.Equaliser, 0u, true, BoardType.Crown);
        // Payload byte 2 counts the volleys fired; the ability starts cooling down.
        var activeTicks = new HashSet<ushort>();
        byte volleys = 0;
        bool Track(NetworkSnapshot snapshot)
        {
            NetworkWardenAbilityState barrage = BottomAbility(snapshot);
            if ((WardenAbilityState)barrage.state == WardenAbilityState.Active)
            {
                activeTicks.Add(snapshot.tick);
                volleys = barrage.payload[2];
            }

            return activeTicks.Count > 0 && (WardenAbilityState)barrage.state == WardenAbilityState.Cooldown;
        }

        Assert.True(RunUntil(snapshot => Track(snapshot) | CountProjectiles(snapshot, WardenAbilityProjectileKind.Barrage) == 2));

        NetworkAbilityProjectileState[] pair = FindProjectiles(Last, WardenAbilityProjectileKind.Barrage);
        float paddleX = NetworkPacker.UnpackPosition(Last.paddles[0].positionX);
        float leftX = Mathf.Min(NetworkPacker.UnpackPosition(pair[0].positionX), NetworkPacker.UnpackPosition(pair[1].positionX));
        float rightX = Mathf.Max(NetworkPacker.UnpackPosition(pair[0].positionX), NetworkPacker.UnpackPosition(pair[1].positionX));
        Assert.Equal(paddleX - rules.paddleHalfWidth, leftX, 2);
        Assert.Equal(paddleX + rules.paddleHalfWidth, rightX, 2);
        Assert.Equal(WardenAbilityState.Active, (WardenAbilityState)BottomAbility(Last).state);

        // One simulation step a tick: the ten volleys all come within its active time (on the Crown board the rally
        // outlasts it).
        Assert.True(RunUntil(Track));
        Assert.Equal(10, volleys);
        Assert.Equal(BarrageAbilityRuntime.GetActiveDurationTicks(rules), activeTicks.Count);
    }

    [Fact]
    public void CaptureHoldsTheBallOnTheOwnersPaddleThenSendsItOff()
    {
        // The bottom is the player: its paddle follows the ball and it presses the ability on every
        // tick, so presses come while the window is open and while the ball is held. On the Crown
        // board the rally outlasts the ability's first cooldown.
        StartMatch(WardenAbilityKind.Capture, WardenAbilityKind.Equaliser, 0u, false, BoardType.Crown);
        loop.SnapshotStored += snapshot => loop.SubmitInputSample(new NetworkInputSample
        {
            tick = (ushort)(snapshot.tick + 1),
            sourceTick = (ushort)(snapshot.tick + 1),
            playerSlot = NetworkPlayerSlot.Bottom,
            abilityPressed = true,
            paddlePositionX = Mathf.MoveTowards(
                NetworkPacker.UnpackPosition(snapshot.paddles[0].positionX),
                NetworkPacker.UnpackPosition(snapshot.balls[0].positionX),
                rules.paddleMoveSpeed * rules.deltaTime)
        });

        // Payload byte 0 names the captured ball; 255 means none.
        Assert.True(RunUntil(snapshot => BottomAbility(snapshot).payload[0] != byte.MaxValue));

        NetworkBallState ball = Last.balls[BottomAbility(Last).payload[0]];
        Assert.Equal(BrickFaction.Blue, NetworkPacker.UnpackBallFaction(ball.flags));
        Assert.Equal(0f, NetworkPacker.UnpackVelocity(ball.velocityY));
        Assert.Equal(
            NetworkPacker.UnpackPosition(Last.paddles[0].positionX),
            NetworkPacker.UnpackPosition(ball.positionX),
            2);

        // Once the hold grace runs out the ball leaves again and the ability cools down; a press
        // while it was held neither restarted the window nor left the ball frozen on the paddle.
        byte ballId = BottomAbility(Last).payload[0];
        Assert.True(RunUntil(snapshot => (WardenAbilityState)BottomAbility(snapshot).state == WardenAbilityState.Cooldown));
        Assert.NotEqual(0f, NetworkPacker.UnpackVelocity(Last.balls[ballId].velocityY));
    }

    [Fact]
    public void InDualBallEitherSideCanCaptureTheOtherBallWhileItCarriesItsColour()
    {
        var simulation = new DataSessionSimulation();
        simulation.Initialize(new ServerSessionConfig { gameType = GameType.DualBall, boardType = BoardType.Small, tickRate = 60 });

        bool Eligible(byte ballId, BrickFaction faction, NetworkPlayerSlot slot) =>
            simulation.IsCaptureEligibleBall(new DataBallState { active = true, ballId = ballId, faction = faction }, slot);

        Assert.True(Eligible(1, BrickFaction.Blue, NetworkPlayerSlot.Bottom));
        Assert.True(Eligible(0, BrickFaction.Red, NetworkPlayerSlot.Top));
        Assert.False(Eligible(1, BrickFaction.Red, NetworkPlayerSlot.Bottom));
    }

    [Fact]
    public void ASingleBallThatCrossesBricksBetweenWallBouncesIsNotTakenForStalled()
    {
        // Seed 2 sends the opening ball up past the top paddle, kept aside, so the bottom serves.
        // Its shallow serve bounces off the walls twice, crosses the bricks, then bounces twice
        // more: it must fall out at the top, so the bottom serves again.
        var simulation = new DataSessionSimulation();
        simulation.Initialize(new ServerSessionConfig { gameType = GameType.SingleBall, boardType = BoardType.Small, tickRate = 60, matchSeed = 2 });
        simulation.StartMatch(0);
        int bottomServes = 0;
        for (int tick = 0; tick < 1000 && bottomServes < 2; tick++)
        {
            NetworkBallState ball = simulation.BuildSnapshot(tick).balls[0];
            if (NetworkPacker.UnpackBallHeldForServe(ball.flags) && NetworkPacker.UnpackPosition(ball.positionY) < 0f && bottomServes++ == 0)
            {
                simulation.QueueInput(NetworkPlayerSlot.Bottom, new NetworkInputSample { tick = (ushort)tick, swipeCompleted = true, swipeVector = new Vector2(300f, 150f) });
            }

            simulation.QueueInput(NetworkPlayerSlot.Top, new NetworkInputSample { tick = (ushort)tick, paddlePositionX = bottomServes == 0 ? 2f : -2f });
            simulation.Tick(tick);
        }

        Assert.Equal(2, bottomServes);
    }

    [Fact]
    public void DisruptOrbSlowsTheOpposingPaddle()
    {
        StartMatch(WardenAbilityKind.Disrupt, WardenAbilityKind.Equaliser, 0u, true);
        bool orbSeen = false;

        Assert.True(RunUntil(snapshot =>
        {
            orbSeen |= CountProjectiles(snapshot, WardenAbilityProjectileKind.Disrupt) > 0;
            return (WardenAbilityState)BottomAbility(snapshot).state == WardenAbilityState.Active;
        }));
        Assert.True(orbSeen);

        // While the slow lasts, the top paddle still moves, but at no more than 65% of its speed.
        float fastest = 0f;
        RunUntil(snapshot =>
        {
            fastest = Mathf.Max(fastest, Mathf.Abs(NetworkPacker.UnpackVelocity(snapshot.paddles[1].velocityX)));
            return (WardenAbilityState)BottomAbility(snapshot).state != WardenAbilityState.Active;
        });
        Assert.InRange(fastest, 0.01f, rules.paddleMoveSpeed * 0.65f + 0.01f);
    }

    [Fact]
    public void EqualiserTurnsActiveForTheSideHoldingLessBrickValue()
    {
        StartMatch(WardenAbilityKind.Equaliser, WardenAbilityKind.Equaliser, 0u, true);

        Assert.True(RunUntil(snapshot => Array.Exists(snapshot.abilities, IsActive)));

        NetworkWardenAbilityState active = Array.Find(Last.abilities, IsActive);
        BrickFaction own = active.playerSlot == (byte)NetworkPlayerSlot.Top ? BrickFaction.Red : BrickFaction.Blue;
        BrickFaction opponent = own == BrickFaction.Red ? BrickFaction.Blue : BrickFaction.Red;
        Assert.True(BrickValue(Last, own) < BrickValue(Last, opponent));
        Assert.InRange(active.payload[0], 5, 125);
    }

    /// <summary>
    /// The snapshot that ended the last RunUntil.
    /// </summary>
    private NetworkSnapshot Last => snapshots[checkedCount - 1];

    private NetworkSnapshot Previous => snapshots[checkedCount - 2];

    /// <summary>
    /// Builds the network services of the scene, woken as the scene wakes them (the bootstrap, which wires the loop,
    /// before the loop), sets the session as the local match flow does, and lets the bootstrap start the data simulation.
    /// </summary>
    private void StartMatch(WardenAbilityKind bottomAbility, WardenAbilityKind topAbility, uint matchSeed, bool computerOnBothSides, BoardType boardType = BoardType.Small)
    {
        GameObject network = new GameObject("LocalNetwork");
        network.SetActive(false);
        NetworkSessionController session = network.AddComponent<NetworkSessionController>();
        clock = network.AddComponent<NetworkSimulationClock>();
        NetworkSnapshotService snapshotService = network.AddComponent<NetworkSnapshotService>();
        NetworkLocalBootstrap bootstrap = network.AddComponent<NetworkLocalBootstrap>();
        loop = network.AddComponent<NetworkLocalLoop>();
        SceneWiring.SetField(bootstrap, "sessionController", session);
        SceneWiring.SetField(bootstrap, "simulationClock", clock);
        SceneWiring.SetField(bootstrap, "snapshotService", snapshotService);
        SceneWiring.SetField(bootstrap, "localLoop", loop);
        network.SetActive(true);

        NetworkSessionConfig config = session.SessionConfig;
        config.matchSeed = matchSeed;
        if (computerOnBothSides)
        {
            config.botConfigs = new[]
            {
                CreateBot(NetworkPlayerSlot.Bottom, bottomAbility),
                CreateBot(NetworkPlayerSlot.Top, topAbility)
            };
        }

        SceneWiring.SetField(session, "sessionConfig", config);
        session.UpdateMatchConfig(PlayerMode.PvAI, GameType.SingleBall, boardType, 1);
        session.UpdateLocalAbilityKinds(bottomAbility, topAbility);
        rules = WardenAbilityPresentationUtility.CreateRules(session.SessionConfig);

        loop.SnapshotStored += snapshots.Add;
        Assert.True(bootstrap.ConfigureAuthoritativeSimulation());
        clock.SetAutomaticRun(true);
    }

    private static ServerBotConfig CreateBot(NetworkPlayerSlot slot, WardenAbilityKind abilityKind)
    {
        return new ServerBotConfig
        {
            playerSlot = slot,
            playerId = "bot-" + slot,
            fixedElo = 1000,
            wardenId = abilityKind switch
            {
                WardenAbilityKind.Missile => "missile",
                WardenAbilityKind.Barrage => "barrage",
                WardenAbilityKind.Capture => "capture",
                WardenAbilityKind.Disrupt => "disruptor",
                _ => "equalizer"
            },
            behaviour = ServerBotBehaviourSettings.CreateDefault()
        };
    }

    /// <summary>
    /// Steps frames until a snapshot not yet checked satisfies done, or the tick budget runs out.
    /// </summary>
    private bool RunUntil(Func<NetworkSnapshot, bool> done)
    {
        int endTick = clock.CurrentTick + MaximumTicks;
        while (true)
        {
            for (; checkedCount < snapshots.Count; checkedCount++)
            {
                if (done(snapshots[checkedCount]))
                {
                    checkedCount++;
                    return true;
                }
            }

            if (clock.CurrentTick >= endTick)
            {
                return false;
            }

            EngineLoop.Step(1f / 60f);
        }
    }

    private static NetworkWardenAbilityState BottomAbility(NetworkSnapshot snapshot)
    {
        return Array.Find(snapshot.abilities, ability => ability.playerSlot == (byte)NetworkPlayerSlot.Bottom);
    }

    private static bool IsActive(NetworkWardenAbilityState ability)
    {
        return (WardenAbilityState)ability.state == WardenAbilityState.Active;
    }

    private static NetworkAbilityProjectileState[] FindProjectiles(NetworkSnapshot snapshot, WardenAbilityProjectileKind kind)
    {
        return Array.FindAll(snapshot.abilityProjectiles, projectile =>
            projectile.projectileDefinitionId == (byte)kind && projectile.ownerSlot == (byte)NetworkPlayerSlot.Bottom);
    }

    private static int CountProjectiles(NetworkSnapshot snapshot, WardenAbilityProjectileKind kind)
    {
        return FindProjectiles(snapshot, kind).Length;
    }

    /// <summary>
    /// The lowest non-Blue brick whose column holds the lane; bricks sit on one-unit columns.
    /// </summary>
    private NetworkBrickState FindFirstHostileBrickAbove(NetworkSnapshot snapshot, float laneX)
    {
        NetworkBrickState first = default;
        int firstRow = -1;
        foreach (NetworkBrickState brick in snapshot.bricks)
        {
            BrickLocation location = NetworkPacker.UnpackBrickLocation(brick.brickId);
            bool inLane = Mathf.Abs(rules.columnCenters[(byte)location.Column] - laneX) < rules.brickWidth * 0.5f;
            if (inLane && NetworkPacker.UnpackBrickFaction(brick.flags) != BrickFaction.Blue && (byte)location.Row > firstRow)
            {
                first = brick;
                firstRow = (byte)location.Row;
            }
        }

        return first;
    }

    private int BrickValue(NetworkSnapshot snapshot, BrickFaction faction)
    {
        int value = 0;
        foreach (NetworkBrickState brick in snapshot.bricks)
        {
            if (NetworkPacker.UnpackBrickFaction(brick.flags) == faction)
            {
                value += rules.GetMaxHealth(NetworkPacker.UnpackBrickTier(brick.flags));
            }
        }

        return value;
    }
}
