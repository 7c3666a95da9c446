using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// A match against the computer on the Standard board, which runs on Unity physics: started from the client scene as a
/// player would, with the contacts Unity's physics would report sent by the test, so that the game's own rules run.
/// </summary>
public sealed class StandardBoardTests : ClientStartTest
{
    private const float FrameSeconds = 1f / 60f;

    [Fact]
    public void BlueBallConvertingTheRedCrownEndsTheMatchWithThePlayerWinning()
    {
        IxleTorManager manager = StartMatch();
        Ball ball = manager.PrimaryBall;
        BrickGrid grid = manager.BrickGrid;
        Wall[] walls = UnityEngine.Object.FindObjectsByType<Wall>();

        // A long neutral rally across the field: each side-wall bounce adds 10 to the combo, and the neutral ball
        // passes through the bricks between them (which also breaks a wall-stall streak).
        for (int bounce = 0; bounce < 29; bounce++)
        {
            Enter(ball, Brick(grid, BrickRow.Centre, (BrickColumn)(bounce % 5)).BrickCollider);
            Collide(ball, walls[bounce % 2].WallCollider);
        }

        // The player's paddle returns it: Blue, carrying its combo's damage, up the left column.
        Collide(ball, manager.BottomPlayerPaddle.PaddleCollider);
        Assert.Equal((BrickFaction.Blue, 400), (ball.faction, ball.TotalDamage));
        Enter(ball, Brick(grid, BrickRow.CentreBottom, BrickColumn.Left).BrickCollider);
        Enter(ball, Brick(grid, BrickRow.Centre, BrickColumn.Left).BrickCollider);

        // The neutral brick is taken; its overflow splits between its hostile neighbours and takes the Red one above.
        Assert.Equal(BrickFaction.Blue, Brick(grid, BrickRow.Centre, BrickColumn.Left).Faction);
        Assert.Equal(BrickFaction.Blue, Brick(grid, BrickRow.CentreTop, BrickColumn.Left).Faction);
        Assert.Equal(200, Brick(grid, BrickRow.Centre, BrickColumn.CentreLeft).CurrentHealth);
        Enter(ball, Brick(grid, BrickRow.CentreTop, BrickColumn.Left).BrickCollider);
        Enter(ball, Brick(grid, BrickRow.TopInner, BrickColumn.Left).BrickCollider);

        Assert.Equal(GameState.GameOver, manager.CurrentState);
        Assert.Equal(BrickFaction.Blue, manager.WinningFaction);
        Assert.Contains("You Win!", HostConsole.Execute("screen"));
    }

    [Fact]
    public void ComputerPaddleMeetsTheBallItFollowsThenServes()
    {
        IxleTorManager manager = StartMatch();
        Ball ball = manager.PrimaryBall;
        AIPaddle computer = manager.AiPaddle;
        ServeCoordinator serve = UnityEngine.Object.FindAnyObjectByType<ServeCoordinator>();
        BallFalloutTrigger[] edges = UnityEngine.Object.FindObjectsByType<BallFalloutTrigger>();

        // The opening ball gets past the computer; against it the whole screen is the player's, so a finger dragged up
        // from the top half serves. Past the computer again, the player serves up and to the right with the launch key.
        Enter(ball, edges.Single(e => e.Faction == BrickFaction.Red).GetComponent<Collider2D>());
        HostConsole.Execute("swipe 540 1200 100 400");
        Assert.True(EngineLoop.RunUntil(() => ball.Body.linearVelocity.y > 0f, 5f, FrameSeconds));
        Enter(ball, edges.Single(e => e.Faction == BrickFaction.Red).GetComponent<Collider2D>());
        HostConsole.Execute("launch");
        Assert.True(EngineLoop.RunUntil(() => ball.Body.linearVelocity.y > 0f, 5f, FrameSeconds));

        // Unity's step moves both bodies by the velocities the game sets; the computer's paddle, chasing where the
        // ball will cross its line, is under it when it gets there.
        float paddleLine = computer.transform.position.y - computer.PaddleCollider.bounds.extents.y - ball.BallCollider.bounds.extents.y;
        bool Move(Func<bool> done)
        {
            ball.Body.position += ball.Body.linearVelocity * FrameSeconds;
            computer.Body.position += computer.Body.linearVelocity * FrameSeconds;
            return done();
        }

        Assert.True(EngineLoop.RunUntil(() => Move(() => ball.transform.position.y >= paddleLine), 10f, FrameSeconds));
        Assert.InRange(ball.transform.position.x - computer.transform.position.x, -computer.PaddleCollider.bounds.extents.x, computer.PaddleCollider.bounds.extents.x);

        // It returns the ball and the player misses it: the computer holds the serve, comes back toward the centre
        // (its aim is the player's centre crown brick) and sends the ball down.
        Collide(ball, computer.PaddleCollider);
        Enter(ball, edges.Single(e => e.Faction == BrickFaction.Blue).GetComponent<Collider2D>());
        Assert.True(serve.TryGetHeldBallForPaddle(computer, out _));
        Assert.True(EngineLoop.RunUntil(() => Move(() => !serve.TryGetHeldBallForPaddle(computer, out _)), 20f, FrameSeconds));
        Assert.InRange(computer.transform.position.x, -1f, 1f);
        Assert.True(ball.Body.linearVelocity.y < 0f);
    }

    /// <summary>The client start to a Standard-board single-ball match against the computer, played once the ball is launched.</summary>
    private static IxleTorManager StartMatch()
    {
        IxleTorManager manager = SignInToHome().GetComponentInChildren<IxleTorManager>();
        foreach (string choice in new[] { "SelectVsAI", "SelectNormalAI", "SelectStandardBoard", "SelectSingleBall" })
        {
            HostConsole.Execute("MatchFlowCoordinator." + choice);
        }

        // The opening serve waits 15 seconds of game time.
        Assert.True(EngineLoop.RunUntil(() => manager.CurrentState == GameState.Playing, 10f, 0.05f));
        return manager;
    }

    private static Brick Brick(BrickGrid grid, BrickRow row, BrickColumn column)
    {
        Assert.True(grid.TryGetBrick(new BrickLocation(row, column), out Brick brick));
        return brick;
    }

    /// <summary>A contact as Unity reports it: OnCollisionEnter2D to the scripts on both objects, each given the other's collider.</summary>
    internal static void Collide(Ball ball, Collider2D other)
    {
        Vector2 point = other.ClosestPoint(ball.transform.position);
        Send(ball.gameObject, "OnCollisionEnter2D", new Collision2D(other, point));
        Send(other.gameObject, "OnCollisionEnter2D", new Collision2D(ball.BallCollider, point));
    }

    /// <summary>The ball entering a trigger: OnTriggerEnter2D to both objects, each given the other's collider.</summary>
    internal static void Enter(Ball ball, Collider2D trigger)
    {
        Send(ball.gameObject, "OnTriggerEnter2D", trigger);
        Send(trigger.gameObject, "OnTriggerEnter2D", ball.BallCollider);
    }

    /// <summary>A message to every script on the object, to the method whichever class of the script declares it.</summary>
    private static void Send(GameObject target, string message, object argument)
    {
        foreach (MonoBehaviour script in target.GetComponents<MonoBehaviour>())
        {
            MethodInfo method = null;
            for (Type type = script.GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            }

            method?.Invoke(script, new[] { argument });
        }
    }
}
