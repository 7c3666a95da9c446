/*
 * Places, serves and relaunches the match balls at match start, after a fallout and after a wall
 * stall, working through the injected manager and serve coordinator. The opening launch and the AI
 * serve each run as a delayed coroutine. Each handle is kept in a field so StopPendingLaunches can
 * cancel it and HasPendingLaunchCountdown can report it, and each coroutine clears its own handle
 * once its wait ends. Local start may arm a delayed launch, while remote start only positions the
 * balls and stops their motion. A fallout raises BallFellOut before the ball is reset onto a
 * serving paddle, and a stalled ball either restarts the opening or is handled as a fallout.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class BallLifecycleCoordinator : MonoBehaviour
{
    /// <summary>
    /// Set in the inspector or replaced through SetServices; most public methods return early when
    /// either reference is missing.
    /// </summary>
    [SerializeField] IxleTorManager ixleTorManager;
    [SerializeField] ServeCoordinator serveCoordinator;

    /// <summary>
    /// Handle of the waiting opening launch; nulled by LaunchAfterDelay when its wait ends or by
    /// StopPendingLaunches.
    /// </summary>
    Coroutine openingLaunchCoroutine;
    /// <summary>
    /// Only one AI serve handle is tracked; a new serve started with restartExisting stops the one
    /// held here before taking its place.
    /// </summary>
    Coroutine aiServeCoroutine;

    /// <summary>
    /// Raised with the ball and the side it left, before the ball is reset or reattached.
    /// </summary>
    public event Action<Ball, BrickFaction> BallFellOut;

    /// <summary>
    /// Only covers the delay itself: both coroutines null their handle after the wait, so this is
    /// false while an AI paddle is still aiming its serve.
    /// </summary>
    public bool HasPendingLaunchCountdown => openingLaunchCoroutine != null || aiServeCoroutine != null;

    public void SetServices(IxleTorManager manager, ServeCoordinator serveService)
    {
        ixleTorManager = manager;
        serveCoordinator = serveService;
    }

    /// <summary>
    /// Every reconfiguration path calls this first so an old countdown cannot launch a ball after
    /// the balls have been placed again.
    /// </summary>
    public void StopPendingLaunches()
    {
        if (openingLaunchCoroutine != null)
        {
            StopCoroutine(openingLaunchCoroutine);
            openingLaunchCoroutine = null;
        }

        if (aiServeCoroutine != null)
        {
            StopCoroutine(aiServeCoroutine);
            aiServeCoroutine = null;
        }
    }

    public void RequestAIServeLaunch(Ball ball)
    {
        if (!ixleTorManager || !serveCoordinator || !ball)
        {
            return;
        }

        // The result is ignored; a missing paddle or a human-controlled one leaves the ball held
        // for a player serve.
        serveCoordinator.TryGetServingPaddle(ball, out var servingPaddle);
        if (!servingPaddle || ixleTorManager.IsHumanControlledPaddleRuntime(servingPaddle))
        {
            return;
        }

        // StartCoroutine runs the body up to its first yield before this assignment, so the
        // restartExisting check inside still sees and stops the previous handle.
        aiServeCoroutine = StartCoroutine(AILaunchAfterDelay(ball, true));
    }

    public void ConfigureLocalMatchStart()
    {
        if (!ixleTorManager || !serveCoordinator)
        {
            return;
        }

        StopPendingLaunches();

        // In dual-ball mode each faction serves its own ball: blue from the bottom paddle, red
        // from the red paddle.
        if (ixleTorManager.GameType == GameType.DualBall)
        {
            var bottomBall = ixleTorManager.PrimaryBall;
            var topBall = ixleTorManager.SecondaryBall;
            var bottomPaddle = ixleTorManager.BottomPlayerPaddle;
            // Missing pieces abort before anything is changed.
            if (!bottomBall || !topBall || !bottomPaddle)
            {
                return;
            }

            topBall.gameObject.SetActive(true);
            bottomBall.faction = BrickFaction.Blue;
            bottomBall.ResetBall(bottomPaddle.BallResetTransform.position);
            serveCoordinator.AttachBallToServePaddle(bottomBall, bottomPaddle);

            var topPaddle = ixleTorManager.GetPaddleForFactionRuntime(BrickFaction.Red);
            if (!topPaddle)
            {
                return;
            }

            topBall.faction = BrickFaction.Red;
            topBall.ResetBall(topPaddle.BallResetTransform.position);
            serveCoordinator.AttachBallToServePaddle(topBall, topPaddle);

            // Only PvAI schedules a serve for the red ball; otherwise both balls stay held until a
            // player serves them.
            if (ixleTorManager.PlayerMode == PlayerMode.PvAI)
            {
                aiServeCoroutine = StartCoroutine(AILaunchAfterDelay(topBall));
            }
        }
        else
        {
            // Single-ball mode hides the secondary ball and always starts the opening countdown,
            // even when the primary ball could not be reset.
            serveCoordinator.ClearPendingServeBalls();

            var secondaryBall = ixleTorManager.SecondaryBall;
            if (secondaryBall)
            {
                secondaryBall.StopMovement();
                secondaryBall.gameObject.SetActive(false);
            }

            var primaryBall = ixleTorManager.PrimaryBall;
            // The spawn point falls back to the bottom paddle's reset transform, and is null when
            // neither exists.
            var spawn = ixleTorManager.BallSpawnPoint != null
                ? ixleTorManager.BallSpawnPoint
                : (ixleTorManager.BottomPlayerPaddle ? ixleTorManager.BottomPlayerPaddle.BallResetTransform : null);
            if (primaryBall && spawn)
            {
                primaryBall.ResetBall(spawn.position);
            }

            openingLaunchCoroutine = StartCoroutine(LaunchAfterDelay());
        }
    }

    /// <summary>
    /// Positions the balls like the local start, but arms no launch and stops both balls at the
    /// end.
    /// </summary>
    public void ConfigureRemoteMatchStart()
    {
        if (!ixleTorManager || !serveCoordinator)
        {
            return;
        }

        StopPendingLaunches();
        serveCoordinator.ClearPendingServeBalls();

        if (ixleTorManager.GameType == GameType.DualBall)
        {
            var bottomBall = ixleTorManager.PrimaryBall;
            var topBall = ixleTorManager.SecondaryBall;
            var bottomPaddle = ixleTorManager.BottomPlayerPaddle;

            if (topBall)
            {
                topBall.gameObject.SetActive(true);
            }

            if (bottomBall && bottomPaddle)
            {
                bottomBall.faction = BrickFaction.Blue;
                bottomBall.ResetBall(bottomPaddle.BallResetTransform.position);
                serveCoordinator.AttachBallToServePaddle(bottomBall, bottomPaddle);
            }

            var topPaddle = ixleTorManager.GetPaddleForFactionRuntime(BrickFaction.Red);
            if (topBall && topPaddle)
            {
                topBall.faction = BrickFaction.Red;
                topBall.ResetBall(topPaddle.BallResetTransform.position);
                serveCoordinator.AttachBallToServePaddle(topBall, topPaddle);
            }
        }
        else
        {
            var secondaryBall = ixleTorManager.SecondaryBall;
            if (secondaryBall)
            {
                secondaryBall.StopMovement();
                secondaryBall.gameObject.SetActive(false);
            }

            var spawn = ixleTorManager.BallSpawnPoint != null
                ? ixleTorManager.BallSpawnPoint
                : (ixleTorManager.BottomPlayerPaddle ? ixleTorManager.BottomPlayerPaddle.BallResetTransform : null);
            if (ixleTorManager.PrimaryBall && spawn)
            {
                ixleTorManager.PrimaryBall.ResetBall(spawn.position);
            }
        }

        // Runs after the balls are attached, so both balls end up at rest whichever branch ran.
        ixleTorManager.PrimaryBall?.StopMovement();
        ixleTorManager.SecondaryBall?.StopMovement();
    }

    /// <summary>
    /// Puts the primary ball visible at the spawn point and parks the secondary ball as red on the
    /// red paddle, hidden, even when that paddle is missing.
    /// </summary>
    public void ReturnBallsToHome()
    {
        if (!ixleTorManager)
        {
            return;
        }

        StopPendingLaunches();
        serveCoordinator?.ClearPendingServeBalls();

        var spawn = ixleTorManager.BallSpawnPoint != null
            ? ixleTorManager.BallSpawnPoint
            : (ixleTorManager.BottomPlayerPaddle ? ixleTorManager.BottomPlayerPaddle.BallResetTransform : null);

        var primaryBall = ixleTorManager.PrimaryBall;
        if (primaryBall && spawn)
        {
            primaryBall.gameObject.SetActive(true);
            primaryBall.ResetBall(spawn.position);
        }

        var secondaryBall = ixleTorManager.SecondaryBall;
        if (!secondaryBall)
        {
            return;
        }

        secondaryBall.faction = BrickFaction.Red;
        var topPaddle = ixleTorManager.GetPaddleForFactionRuntime(BrickFaction.Red);
        if (topPaddle)
        {
            secondaryBall.ResetBall(topPaddle.BallResetTransform.position);
        }
        secondaryBall.gameObject.SetActive(false);
    }

    /// <summary>
    /// Reattaches a fallen ball to a serving paddle and schedules an AI serve when that paddle is
    /// not human-controlled.
    /// </summary>
    public void HandleBallFallout(Ball ball, BrickFaction falloutSideFaction)
    {
        if (!ixleTorManager || !serveCoordinator || ball == null)
        {
            return;
        }

        BallFellOut?.Invoke(ball, falloutSideFaction);

        if (ixleTorManager.GameType == GameType.DualBall)
        {
            // In dual-ball mode the ball returns to its own faction's paddle, whichever side it
            // fell out of.
            var servingPaddle = ixleTorManager.GetPaddleForFactionRuntime(ball.faction);
            var spawnTransform = servingPaddle != null ? servingPaddle.BallResetTransform : null;
            if (spawnTransform == null)
            {
                return;
            }

            ball.ResetBall(spawnTransform.position);
            serveCoordinator.AttachBallToServePaddle(ball, servingPaddle);
            if (!ixleTorManager.IsHumanControlledPaddleRuntime(servingPaddle))
            {
                aiServeCoroutine = StartCoroutine(AILaunchAfterDelay(ball, true));
            }

            ixleTorManager.RefreshPresentationState();
            return;
        }

        // In single-ball mode the serve goes to the other side: a ball lost on the red side goes
        // to the blue paddle, and any other side leaves no paddle and falls back to the spawn
        // point.
        var receivingPaddle = falloutSideFaction == BrickFaction.Red
            ? ixleTorManager.GetPaddleForFactionRuntime(BrickFaction.Blue)
            : falloutSideFaction == BrickFaction.Blue
                ? ixleTorManager.GetPaddleForFactionRuntime(BrickFaction.Red)
                : null;

        var homeTransform = receivingPaddle != null ? receivingPaddle.BallResetTransform : ixleTorManager.BallSpawnPoint;
        if (homeTransform == null)
        {
            return;
        }

        ball.ResetBall(homeTransform.position);
        serveCoordinator.AttachBallToServePaddle(ball, receivingPaddle);
        if (!ixleTorManager.IsHumanControlledPaddleRuntime(receivingPaddle))
        {
            aiServeCoroutine = StartCoroutine(AILaunchAfterDelay(ball, true));
        }
        ixleTorManager.RefreshPresentationState();
    }

    /// <summary>
    /// Handles a ball reported as stalled against a wall.
    /// </summary>
    public void HandleBallWallStall(Ball ball)
    {
        if (!ixleTorManager || ball == null)
        {
            return;
        }

        // A neutral ball stuck in single-ball mode restarts the opening instead of counting as a
        // fallout.
        if (ixleTorManager.GameType == GameType.SingleBall && ball.faction == BrickFaction.Neutral)
        {
            StopPendingLaunches();
            var homeTransform = ixleTorManager.BallSpawnPoint != null
                ? ixleTorManager.BallSpawnPoint
                : (ixleTorManager.BottomPlayerPaddle != null ? ixleTorManager.BottomPlayerPaddle.BallResetTransform : null);
            if (homeTransform == null)
            {
                return;
            }

            // The state goes back to Starting so LaunchAfterDelay can move it to Playing after the
            // delay.
            ixleTorManager.SetMatchState(GameState.Starting);
            ball.ResetBall(homeTransform.position);
            serveCoordinator?.ClearPendingServeBalls();
            openingLaunchCoroutine = StartCoroutine(LaunchAfterDelay());
            ixleTorManager.RefreshPresentationState();
            return;
        }

        // Otherwise the ball counts as falling out on its own side; in single-ball mode a red ball
        // is then served by the blue paddle.
        HandleBallFallout(ball, ball.faction);
    }

    /// <summary>
    /// Waits the opening delay, then switches to Playing and launches the primary ball unless the
    /// board is a tutorial.
    /// </summary>
    IEnumerator LaunchAfterDelay()
    {
        yield return new WaitForSeconds(ixleTorManager.OpeningLaunchDelaySeconds);
        openingLaunchCoroutine = null;

        var ball = ixleTorManager.PrimaryBall;
        // The match may have ended or the ball may have been destroyed during the wait.
        if (!ixleTorManager.IsMatchActive || !ball)
        {
            yield break;
        }

        ixleTorManager.SetMatchState(GameState.Playing);
        // Tutorial boards enter Playing but leave the ball resting, or held for the player's serve
        // when the tutorial has already sent it out of play.
        if (ixleTorManager.BoardType != BoardType.Tutorial)
        {
            serveCoordinator?.ClearPendingServeBalls();
            ball.Launch();
            serveCoordinator?.NotifyBallLaunched(ball);
        }
        ixleTorManager.RefreshPresentationState();
    }

    /// <summary>
    /// Waits the AI delay, lets an AI paddle aim and serve, then falls back to a straight held
    /// serve, and last to a direct launch.
    /// </summary>
    IEnumerator AILaunchAfterDelay(Ball ball, bool restartExisting = false)
    {
        // This runs synchronously inside StartCoroutine, before the caller stores the new handle,
        // so the handle still belongs to the previous serve.
        if (restartExisting && aiServeCoroutine != null)
        {
            StopCoroutine(aiServeCoroutine);
            aiServeCoroutine = null;
        }

        yield return new WaitForSeconds(ixleTorManager.AiServeDelaySeconds);
        aiServeCoroutine = null;

        if (!ixleTorManager.IsMatchActive || !ball)
        {
            yield break;
        }
        Paddle servingPaddle = null;
        serveCoordinator?.TryGetServingPaddle(ball, out servingPaddle);
        var aiPaddle = servingPaddle as AIPaddle;
        if (aiPaddle != null && serveCoordinator)
        {
            // The AI gets 1.25 seconds to aim; started at Time.time 10, it keeps trying each
            // physics step until 11.25.
            var setupDeadline = Time.time + 1.25f;
            while (ixleTorManager.IsMatchActive && ball && Time.time <= setupDeadline)
            {
                if (aiPaddle.TryResolveServeLaunchDirection(ball, out var serveDirection)
                    && serveCoordinator.TryLaunchHeldBallForPaddle(servingPaddle, serveDirection))
                {
                    yield break;
                }

                yield return new WaitForFixedUpdate();
            }
        }

        // A red serving paddle launches downward (-1); any other paddle, or none, launches upward.
        var launchDirection = servingPaddle != null && servingPaddle.Faction == BrickFaction.Red ? -1f : 1f;
        if (serveCoordinator && servingPaddle != null && serveCoordinator.TryLaunchHeldBallForPaddle(servingPaddle, Vector2.up * launchDirection))
        {
            yield break;
        }

        // When serve input is blocked the ball stays held rather than being launched directly.
        if (serveCoordinator && serveCoordinator.ShouldBlockServeInput)
        {
            yield break;
        }

        // Direct launch path: the ball is released from any pending serve before being sent
        // vertically.
        serveCoordinator?.ClearPendingServeBall(ball);
        ixleTorManager.SetMatchState(GameState.Playing);
        ball.LaunchWithVerticalDirection(launchDirection < 0f ? -1 : 1);
        serveCoordinator?.NotifyBallLaunched(ball);
        ixleTorManager.RefreshPresentationState();
    }
}
