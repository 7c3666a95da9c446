/*
 * Keeps track of balls held on a paddle before a serve and turns local or networked input into
 * launches. Holding a ball parents it to its paddle's reset transform, turns off its physics and
 * collider, and records it in a ball-to-paddle map. Clearing it parents it back under this
 * component and turns both on again. Input-driven launches all pass through TryLaunchHeldBall,
 * which checks match state, tutorial blocking and direction before it releases and launches the
 * ball. For predicted online play, a held ball can be frozen at its world position until the
 * network hold state releases it. Per-side gamepad flags make a held stick launch only once per
 * crossing of the aim threshold.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ServeCoordinator : MonoBehaviour
{
    [SerializeField] private IxleTorManager ixleTorManager;
    [SerializeField] private TutorialFlowController tutorialController;
    /// <summary>
    /// Maps each held ball to the paddle serving it. Lookups by paddle scan this map in order, so
    /// if two balls were held by one paddle, whichever entry the scan reaches first is used.
    /// </summary>
    private readonly Dictionary<Ball, Paddle> pendingServeBalls = new Dictionary<Ball, Paddle>();
    /// <summary>
    /// World positions saved by FreezeHeldServeBall. They survive the clear that
    /// AttachBallToServePaddle does first, and every other clear of a pending ball drops them.
    /// </summary>
    private readonly Dictionary<Ball, Vector3> frozenServeBallPositions = new Dictionary<Ball, Vector3>();
    /// <summary>
    /// True while the last processed stick aim for this side was at or above the launch threshold.
    /// A launch fires only when the aim goes from below the threshold to above it.
    /// </summary>
    private bool wasBottomGamepadAimAboveThreshold;
    private bool wasTopGamepadAimAboveThreshold;

    public event Action<Ball, Paddle> BallServed;
    public event Action<Ball> BallLaunched;
    /// <summary>
    /// Returns false when no tutorial controller is assigned.
    /// </summary>
    public bool ShouldBlockServeInput => tutorialController && tutorialController.ShouldBlockServeInput;

    public void SetManager(IxleTorManager manager)
    {
        ixleTorManager = manager;
    }

    /// <summary>
    /// Does a linear scan of the held-ball map. It returns false with a null ball when the paddle
    /// serves nothing.
    /// </summary>
    public bool TryGetHeldBallForPaddle(Paddle paddle, out Ball heldBall)
    {
        foreach (KeyValuePair<Ball, Paddle> pendingServeBall in pendingServeBalls)
        {
            Ball ball = pendingServeBall.Key;
            Paddle servingPaddle = pendingServeBall.Value;
            if (servingPaddle != paddle)
            {
                continue;
            }

            heldBall = ball;
            return true;
        }

        heldBall = null;
        return false;
    }

    /// <summary>
    /// Picks, between the primary and secondary balls, the one that reaches the slot's paddle
    /// height soonest. It returns false with a zero time when there is no paddle or neither ball
    /// qualifies.
    /// </summary>
    private bool TryGetClosestInboundBall(NetworkPlayerSlot playerSlot, out Ball inboundBall, out float timeToIntercept)
    {
        inboundBall = null;
        timeToIntercept = 0f;

        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        if (!paddle)
        {
            return false;
        }

        // Starts at infinity so that any finite positive time beats it.
        float bestTime = float.PositiveInfinity;
        TryRegisterInboundBallCandidate(ixleTorManager.PrimaryBall, paddle, playerSlot, ref inboundBall, ref bestTime);
        TryRegisterInboundBallCandidate(ixleTorManager.SecondaryBall, paddle, playerSlot, ref inboundBall, ref bestTime);
        if (!inboundBall)
        {
            return false;
        }

        timeToIntercept = bestTime;
        return true;
    }

    private void TryRegisterInboundBallCandidate(
        Ball candidateBall,
        Paddle targetPaddle,
        NetworkPlayerSlot playerSlot,
        ref Ball bestBall,
        ref float bestTimeToIntercept)
    {
        // Held balls are skipped, and so are balls that are inactive or have no body.
        if (!candidateBall
            || !candidateBall.gameObject.activeInHierarchy
            || !candidateBall.Body
            || pendingServeBalls.ContainsKey(candidateBall))
        {
            return;
        }

        Vector2 velocity = candidateBall.Body.linearVelocity;
        if (velocity.sqrMagnitude <= 0f)
        {
            return;
        }

        // The ball counts only when it moves toward the paddle. Example for the bottom slot: the
        // paddle is at y=-4 and the ball at y=2 moving at vy=-3, so deltaY=-6 and the time is
        // -6/-3=2.
        float deltaY = targetPaddle.transform.position.y - candidateBall.transform.position.y;
        switch (playerSlot)
        {
            case NetworkPlayerSlot.Bottom:
                if (velocity.y >= 0f || deltaY >= 0f)
                {
                    return;
                }
                break;
            case NetworkPlayerSlot.Top:
                if (velocity.y <= 0f || deltaY <= 0f)
                {
                    return;
                }
                break;
            // Any slot other than Bottom or Top never yields a candidate.
            default:
                return;
        }

        // The sign checks make both operands share a sign, so the time is positive. A tie keeps
        // the earlier candidate, which is the primary ball.
        float timeToIntercept = deltaY / velocity.y;
        if (timeToIntercept <= 0f || timeToIntercept >= bestTimeToIntercept)
        {
            return;
        }

        bestBall = candidateBall;
        bestTimeToIntercept = timeToIntercept;
    }

    private Paddle GetPaddleForPlayerSlot(NetworkPlayerSlot playerSlot)
    {
        if (!ixleTorManager)
        {
            return null;
        }

        // Top means the top human paddle only when the manager reports it is in use at runtime;
        // otherwise it means the AI paddle.
        return playerSlot switch
        {
            NetworkPlayerSlot.Bottom => ixleTorManager.BottomPlayerPaddle,
            NetworkPlayerSlot.Top => ixleTorManager.UsesTopPlayerPaddleRuntime ? ixleTorManager.TopPlayerPaddle : ixleTorManager.AiPaddle,
            _ => null
        };
    }

    /// <summary>
    /// A direction is legal only when it has a component toward the opponent. A purely sideways or
    /// zero vector fails. Example: for Red, (1,-1) normalizes to (0.707,-0.707), and -0.707 * -1
    /// &gt; 0, so it is legal.
    /// </summary>
    private static bool TryGetLegalLaunchDirection(Vector2 rawDirection, BrickFaction launchingFaction, out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;
        if (rawDirection.sqrMagnitude <= 0f)
        {
            return false;
        }

        Vector2 normalizedDirection = rawDirection.normalized;
        float forwardSign = GetForwardSign(launchingFaction);
        if (normalizedDirection.y * forwardSign <= 0f)
        {
            return false;
        }

        launchDirection = normalizedDirection;
        return true;
    }

    private static float GetForwardSign(BrickFaction faction)
    {
        // Red serves toward negative y and every other faction toward positive y.
        return faction == BrickFaction.Red ? -1f : 1f;
    }

    private bool HasPendingServe(NetworkPlayerSlot playerSlot)
    {
        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        return paddle && TryGetHeldBallForPaddle(paddle, out _);
    }

    /// <summary>
    /// Leaves servingPaddle null when the ball is null or not held.
    /// </summary>
    public void TryGetServingPaddle(Ball ball, out Paddle servingPaddle)
    {
        if (!ball)
        {
            servingPaddle = null;
            return;
        }

        pendingServeBalls.TryGetValue(ball, out servingPaddle);
    }

    /// <summary>
    /// True when the player is moving toward the point where the nearest inbound ball will cross
    /// the paddle's height. It is false when the match is not in Playing state, when there is no
    /// input, or when this slot is holding a serve.
    /// </summary>
    public bool ShouldApplyInputContinuation(NetworkPlayerSlot playerSlot, float moveInput)
    {
        if (!ixleTorManager || !ixleTorManager.IsMatchActive || ixleTorManager.CurrentState != GameState.Playing || Mathf.Abs(moveInput) <= 0f)
        {
            return false;
        }

        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        if (!paddle || HasPendingServe(playerSlot))
        {
            return false;
        }

        if (!TryGetClosestInboundBall(playerSlot, out Ball ball, out float timeToIntercept) || !ball.Body)
        {
            return false;
        }

        // The ball's x is extrapolated to the intercept time and the paddle's x is subtracted.
        // Example: ball x=1 and vx=2 with t=1.5 gives 4; with the paddle at x=1 the offset is 3,
        // and a moveInput of 0.5 has the same sign, so the result is true.
        float projectedBallOffset = ball.transform.position.x + ball.Body.linearVelocity.x * timeToIntercept - paddle.transform.position.x;
        return !Mathf.Approximately(projectedBallOffset, 0f) && Mathf.Approximately(Mathf.Sign(projectedBallOffset), Mathf.Sign(moveInput));
    }

    public bool TryGetPaddleNetworkState(NetworkPlayerSlot playerSlot, out Vector2 position, out Vector2 velocity)
    {
        position = Vector2.zero;
        velocity = Vector2.zero;

        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        if (!paddle)
        {
            return false;
        }

        position = paddle.transform.position;
        if (paddle.Body)
        {
            velocity = paddle.Body.linearVelocity;
        }

        return true;
    }

    /// <summary>
    /// Predicts one tick of purely horizontal motion. Example: moveInput -1, MoveSpeed 8 and a tick
    /// of 0.05 give a velocity of (-8,0) and a position shifted by -0.4 in x.
    /// </summary>
    public bool TryBuildPaddleNetworkProposal(
        NetworkPlayerSlot playerSlot,
        float moveInput,
        float tickInterval,
        out Vector2 position,
        out Vector2 velocity)
    {
        position = Vector2.zero;
        velocity = Vector2.zero;

        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        if (!paddle)
        {
            return false;
        }

        velocity = new Vector2(moveInput * paddle.MoveSpeed, 0f);
        position = (Vector2)paddle.transform.position + velocity * tickInterval;
        return true;
    }

    public void AttachBallToServePaddle(Ball ball, Paddle paddle)
    {
        if (!ball || !paddle || !paddle.BallResetTransform)
        {
            return;
        }

        // Reattaching to the same paddle only refreshes the charge state. The ball's transform and
        // physics are left alone.
        if (pendingServeBalls.TryGetValue(ball, out Paddle attachedPaddle) && attachedPaddle == paddle)
        {
            paddle.SetServeChargeState(true);
            return;
        }

        // A frozen ball must keep its stored position through the clear below, because the next
        // branch reads that position.
        bool preserveFrozenServeState = frozenServeBallPositions.ContainsKey(ball);
        // The clear turns physics and the collider back on, so the following lines turn them off
        // again.
        ClearPendingServeBall(ball, preserveFrozenServeState);
        ball.StopMovement();
        if (ball.Body)
        {
            ball.Body.simulated = false;
        }

        if (frozenServeBallPositions.TryGetValue(ball, out Vector3 frozenServePosition))
        {
            Transform frozenBallTransform = ball.transform;
            // A frozen ball stays under this component at its saved world spot instead of snapping
            // onto the paddle.
            frozenBallTransform.SetParent(transform, true);
            frozenBallTransform.position = frozenServePosition;
        }
        else
        {
            Transform ballTransform = ball.transform;
            Quaternion previousRotation = ballTransform.rotation;
            Vector3 previousScale = ballTransform.lossyScale;
            // The ball is centered on the reset point, and its world rotation and apparent size
            // are restored. Example: a ball with scale 1 under a reset transform of lossy scale 2
            // gets a local scale of 0.5. A zero axis keeps the old value.
            ballTransform.SetParent(paddle.BallResetTransform, false);
            ballTransform.localPosition = Vector3.zero;
            ballTransform.rotation = previousRotation;
            Vector3 paddleLossyScale = paddle.BallResetTransform.lossyScale;
            ballTransform.localScale = new Vector3(
                paddleLossyScale.x != 0f ? previousScale.x / paddleLossyScale.x : previousScale.x,
                paddleLossyScale.y != 0f ? previousScale.y / paddleLossyScale.y : previousScale.y,
                paddleLossyScale.z != 0f ? previousScale.z / paddleLossyScale.z : previousScale.z);
        }

        if (ball.BallCollider)
        {
            ball.BallCollider.enabled = false;
        }

        // The ball is recorded only after all the transform work is done.
        pendingServeBalls[ball] = paddle;
        paddle.SetServeChargeState(true);
    }

    public void ClearPendingServeBalls()
    {
        // The keys are copied because each clear removes an entry from the map being iterated.
        List<Ball> pendingBalls = new List<Ball>(pendingServeBalls.Keys);
        foreach (Ball ball in pendingBalls)
        {
            ClearPendingServeBall(ball);
        }
    }

    public void ClearPendingServeBall(Ball ball)
    {
        ClearPendingServeBall(ball, preserveFrozenServeState: false);
    }

    private void ClearPendingServeBall(Ball ball, bool preserveFrozenServeState)
    {
        // A ball that is not pending returns here, so its frozen position, if any, is left
        // untouched.
        if (!ball || !pendingServeBalls.Remove(ball, out Paddle servingPaddle))
        {
            return;
        }

        if (!preserveFrozenServeState)
        {
            frozenServeBallPositions.Remove(ball);
        }

        // Passing true keeps the ball's world pose while it leaves the paddle.
        ball.transform.SetParent(transform, true);
        if (ball.Body)
        {
            ball.Body.simulated = true;
        }

        if (ball.BallCollider)
        {
            ball.BallCollider.enabled = true;
        }

        if (servingPaddle)
        {
            // The charge state stays on only if this paddle still holds another ball.
            bool serverStillHoldsBall = TryGetHeldBallForPaddle(servingPaddle, out _);
            servingPaddle.SetServeChargeState(serverStillHoldsBall);
        }
    }

    /// <summary>
    /// Keeps the ball in the pending map and only detaches it and stores its position. The network
    /// hold state later releases it or reattaches it.
    /// </summary>
    private void FreezeHeldServeBall(Ball ball)
    {
        if (!ball)
        {
            return;
        }

        Transform ballTransform = ball.transform;
        Vector3 frozenPosition = ballTransform.position;
        frozenServeBallPositions[ball] = frozenPosition;
        ballTransform.SetParent(transform, true);
        ballTransform.position = frozenPosition;
        if (ball.Body)
        {
            ball.Body.simulated = false;
        }

        if (ball.BallCollider)
        {
            ball.BallCollider.enabled = false;
        }
    }

    /// <summary>
    /// Applies the same input tests as a launch without launching. A completed swipe decides the
    /// result on its own, a launch trigger always freezes, and stick aim must be strictly above the
    /// threshold and point forward.
    /// </summary>
    private bool ShouldFreezeHeldServeBall(Paddle paddle, PlayerInputContext inputContext)
    {
        if (inputContext.SwipeCompletedThisFrame)
        {
            float minimumSwipeDistance = ixleTorManager.TouchSwipeLaunchThresholdPixels;
            return inputContext.LastCompletedSwipeVector.sqrMagnitude >= minimumSwipeDistance * minimumSwipeDistance
                && TryGetLegalLaunchDirection(inputContext.LastCompletedSwipeVector, paddle.Faction, out _);
        }

        if (inputContext.LaunchTriggeredThisFrame)
        {
            return true;
        }

        float minimumAimSqrMagnitude = ixleTorManager.GamepadLaunchAimThreshold * ixleTorManager.GamepadLaunchAimThreshold;
        if (inputContext.AimInput.sqrMagnitude <= minimumAimSqrMagnitude)
        {
            return false;
        }

        return TryGetLegalLaunchDirection(inputContext.AimInput, paddle.Faction, out _);
    }

    /// <summary>
    /// Any failed check leaves the ball held. On success the ball is released first, which turns
    /// its physics back on, and only then launched. The match state, presentation refresh and
    /// events follow in that order.
    /// </summary>
    private bool TryLaunchHeldBall(Ball ball, Paddle paddle, Vector2 rawDirection)
    {
        if (!ixleTorManager || !ixleTorManager.IsMatchActive || !ball || !paddle)
        {
            return false;
        }

        if (ShouldBlockServeInput)
        {
            return false;
        }

        if (!TryGetLegalLaunchDirection(rawDirection, paddle.Faction, out Vector2 launchDirection))
        {
            return false;
        }

        if (!pendingServeBalls.ContainsKey(ball))
        {
            return false;
        }

        // Only the two human paddles map to edge flags, so a launch from the AI paddle resets
        // neither flag.
        if (paddle == ixleTorManager.BottomPlayerPaddle)
        {
            wasBottomGamepadAimAboveThreshold = false;
        }
        else if (paddle == ixleTorManager.TopPlayerPaddle)
        {
            wasTopGamepadAimAboveThreshold = false;
        }

        paddle.PlayServeLaunchFeedback();
        ClearPendingServeBall(ball);
        ixleTorManager.SetMatchState(GameState.Playing);
        ball.LaunchInDirection(launchDirection);
        ixleTorManager.RefreshPresentationState();
        BallServed?.Invoke(ball, paddle);
        NotifyBallLaunched(ball);
        return true;
    }

    /// <summary>
    /// The launch sources are tried in this order: the rising edge of gamepad aim, then a completed
    /// swipe past the pixel threshold, then an explicit launch trigger resolved by ServeResolver,
    /// with a straight-forward fallback.
    /// </summary>
    private void ProcessPendingPlayerServe(PlayerPaddle paddle, PlayerInputContext inputContext, ref bool wasGamepadAimAboveThreshold)
    {
        if (!ixleTorManager || !paddle || inputContext == null)
        {
            wasGamepadAimAboveThreshold = false;
            return;
        }

        if (!TryGetHeldBallForPaddle(paddle, out Ball ball))
        {
            wasGamepadAimAboveThreshold = false;
            return;
        }

        float launchThreshold = ixleTorManager.GamepadLaunchAimThreshold;
        bool aimAboveThreshold = inputContext.AimInput.sqrMagnitude >= launchThreshold * launchThreshold;
        // Example with a threshold of 0.5: aim (0.3,0.4) has sqrMagnitude 0.25 >= 0.25, so it
        // counts as above.
        if (aimAboveThreshold && !wasGamepadAimAboveThreshold)
        {
            if (TryLaunchHeldBall(ball, paddle, inputContext.AimInput))
            {
                wasGamepadAimAboveThreshold = false;
                return;
            }
        }

        // When an edge launch fails, the flag still takes the current aim, so a stick that is held
        // down does not retry on the next frame.
        wasGamepadAimAboveThreshold = aimAboveThreshold;

        float minimumSwipeDistance = ixleTorManager.TouchSwipeLaunchThresholdPixels;
        if (inputContext.SwipeCompletedThisFrame
            && inputContext.LastCompletedSwipeVector.sqrMagnitude >= minimumSwipeDistance * minimumSwipeDistance
            && TryLaunchHeldBall(ball, paddle, inputContext.LastCompletedSwipeVector))
        {
            return;
        }

        if (!inputContext.LaunchTriggeredThisFrame)
        {
            return;
        }

        if (ServeResolver.TryGetLaunchDirection(
            inputContext,
            inputContext.PlayerSlot,
            ball.transform.position,
            ixleTorManager.MainCameraRef,
            ixleTorManager.TouchSwipeLaunchThresholdPixels,
            ixleTorManager.GamepadLaunchAimThreshold,
            out Vector2 launchDirection))
        {
            TryLaunchHeldBall(ball, paddle, launchDirection);
            return;
        }

        // Straight forward is always legal, because y times the forward sign is 1.
        Vector2 defaultDirection = Vector2.up * GetForwardSign(paddle.Faction);
        TryLaunchHeldBall(ball, paddle, defaultDirection);
    }

    public void ProcessPendingServes(
        PlayerPaddle bottomPaddle,
        PlayerInputContext bottomInput,
        PlayerPaddle topPaddle,
        PlayerInputContext topInput,
        bool usesLocalTopHumanInput)
    {
        if (!ixleTorManager || ixleTorManager.CurrentState != GameState.Playing || !ixleTorManager.IsMatchActive)
        {
            // Clearing both flags here makes a stick held when play resumes count as a fresh
            // crossing.
            ResetLaunchThresholdState();
            return;
        }

        ProcessPendingPlayerServe(bottomPaddle, bottomInput, ref wasBottomGamepadAimAboveThreshold);
        if (usesLocalTopHumanInput)
        {
            ProcessPendingPlayerServe(topPaddle, topInput, ref wasTopGamepadAimAboveThreshold);
        }
        else
        {
            // When the top side has no local human input, its flag is kept cleared.
            wasTopGamepadAimAboveThreshold = false;
        }
    }

    /// <summary>
    /// Handles a received input sample. A completed swipe ends processing even when it is too
    /// short. Next, any nonzero aim launches with no threshold and no edge check. Otherwise pointer
    /// and launch data are fed to ServeResolver as keyboard and mouse input. If that yields
    /// nothing, the ball goes straight forward whatever launchPressed was.
    /// </summary>
    public void TryLaunchPlayerServe(NetworkInputSample sample)
    {
        if (!ixleTorManager || ixleTorManager.CurrentState != GameState.Playing || !ixleTorManager.IsMatchActive)
        {
            return;
        }

        // Top maps to the top human paddle here, never to the AI paddle.
        PlayerPaddle paddle = sample.playerSlot switch
        {
            NetworkPlayerSlot.Bottom => ixleTorManager.BottomPlayerPaddle,
            NetworkPlayerSlot.Top => ixleTorManager.TopPlayerPaddle,
            _ => null
        };
        if (!paddle || !TryGetHeldBallForPaddle(paddle, out Ball ball))
        {
            return;
        }

        float minimumSwipeDistance = ixleTorManager.TouchSwipeLaunchThresholdPixels;
        float minimumSwipeDistanceSqr = minimumSwipeDistance * minimumSwipeDistance;
        if (sample.swipeCompleted)
        {
            if (sample.swipeVector.sqrMagnitude >= minimumSwipeDistanceSqr)
            {
                TryLaunchHeldBall(ball, paddle, sample.swipeVector);
            }

            return;
        }

        if (sample.aimInput.sqrMagnitude > 0f)
        {
            TryLaunchHeldBall(ball, paddle, sample.aimInput);
            return;
        }

        PlayerInputContext playerInputContext = sample.playerSlot == NetworkPlayerSlot.Top
            ? new PlayerInputContext(PlayerSlot.Top)
            : new PlayerInputContext(PlayerSlot.Bottom);
        playerInputContext.PointerPosition = sample.pointerPosition;
        playerInputContext.PointerPressed = sample.pointerPressed;
        playerInputContext.LaunchTriggeredThisFrame = sample.launchPressed;
        playerInputContext.InputSourceType = InputSourceType.KeyboardMouse;

        if (ServeResolver.TryGetLaunchDirection(
            playerInputContext,
            playerInputContext.PlayerSlot,
            ball.transform.position,
            ixleTorManager.MainCameraRef,
            ixleTorManager.TouchSwipeLaunchThresholdPixels,
            ixleTorManager.GamepadLaunchAimThreshold,
            out Vector2 launchDirection))
        {
            TryLaunchHeldBall(ball, paddle, launchDirection);
            return;
        }

        Vector2 defaultDirection = Vector2.up * GetForwardSign(paddle.Faction);
        TryLaunchHeldBall(ball, paddle, defaultDirection);
    }

    /// <summary>
    /// Uses the slot lookup, so on the top side this can launch from the AI paddle.
    /// </summary>
    public bool TryLaunchPlayerServe(NetworkPlayerSlot playerSlot, Vector2 launchDirection)
    {
        if (!ixleTorManager || ixleTorManager.CurrentState != GameState.Playing || !ixleTorManager.IsMatchActive)
        {
            return false;
        }

        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        return paddle && TryGetHeldBallForPaddle(paddle, out Ball ball) && TryLaunchHeldBall(ball, paddle, launchDirection);
    }

    public bool TryLaunchHeldBallForPaddle(Paddle paddle, Vector2 launchDirection)
    {
        if (!paddle || !TryGetHeldBallForPaddle(paddle, out Ball ball))
        {
            return false;
        }

        return TryLaunchHeldBall(ball, paddle, launchDirection);
    }

    /// <summary>
    /// Only computes a direction for the slot's held ball. It does not launch the ball or check
    /// that the direction is legal.
    /// </summary>
    public bool TryResolveLocalLaunchVector(NetworkPlayerSlot playerSlot, PlayerInputContext inputContext, out Vector2 launchDirection)
    {
        launchDirection = Vector2.zero;
        if (!ixleTorManager || inputContext == null)
        {
            return false;
        }

        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        if (!paddle || !TryGetHeldBallForPaddle(paddle, out Ball ball))
        {
            return false;
        }

        PlayerSlot mappedSlot = playerSlot == NetworkPlayerSlot.Top ? PlayerSlot.Top : PlayerSlot.Bottom;
        return ServeResolver.TryGetLaunchDirection(
            inputContext,
            mappedSlot,
            ball.transform.position,
            ixleTorManager.MainCameraRef,
            ixleTorManager.TouchSwipeLaunchThresholdPixels,
            ixleTorManager.GamepadLaunchAimThreshold,
            out launchDirection);
    }

    /// <summary>
    /// Applies only to slots that use predicted online input. The ball is frozen, not released, and
    /// stays pending until ApplyNetworkServeHoldState clears it or reattaches it.
    /// </summary>
    public bool TryBeginLocalPredictedServeFreeze(NetworkPlayerSlot playerSlot, PlayerInputContext inputContext)
    {
        if (!ixleTorManager || inputContext == null || !ixleTorManager.ShouldUsePredictedOnlineInputForSlot(playerSlot))
        {
            return false;
        }

        Paddle paddle = GetPaddleForPlayerSlot(playerSlot);
        if (!paddle || !TryGetHeldBallForPaddle(paddle, out Ball ball))
        {
            return false;
        }

        if (!ShouldFreezeHeldServeBall(paddle, inputContext))
        {
            return false;
        }

        FreezeHeldServeBall(ball);
        return true;
    }

    public void ApplyNetworkServeHoldState(Ball ball, bool isHeldForServe, NetworkPlayerSlot servingPlayerSlot)
    {
        if (!ball)
        {
            return;
        }

        if (!isHeldForServe)
        {
            // The serving paddle is read before the clear removes its entry. Feedback and events
            // fire only when this side had the ball pending.
            bool wasPending = pendingServeBalls.TryGetValue(ball, out Paddle servingPaddle);
            if (wasPending && servingPaddle)
            {
                servingPaddle.PlayServeLaunchFeedback();
            }

            ClearPendingServeBall(ball);
            if (wasPending)
            {
                BallServed?.Invoke(ball, servingPaddle);
                NotifyBallLaunched(ball);
            }

            return;
        }

        Paddle attachWithPaddle = GetPaddleForPlayerSlot(servingPlayerSlot);
        if (!attachWithPaddle)
        {
            return;
        }

        // If the ball was frozen, attaching puts it back at its frozen position rather than on the
        // paddle.
        AttachBallToServePaddle(ball, attachWithPaddle);
    }

    public void ResetLaunchThresholdState()
    {
        wasBottomGamepadAimAboveThreshold = false;
        wasTopGamepadAimAboveThreshold = false;
    }

    /// <summary>
    /// A null ball raises no event.
    /// </summary>
    public void NotifyBallLaunched(Ball ball)
    {
        if (!ball)
        {
            return;
        }

        BallLaunched?.Invoke(ball);
    }
}
